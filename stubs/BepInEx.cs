// Stand-in for the game's mod loader (BepInEx): the plug-in attribute and base class, config files,
// log sources, paths and the list of loaded plug-ins, with the one loader step that the host needs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new System.Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        // The game folder's BepInEx directory; the host points it at its game folder.
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads a plug-in as the loader does: its PluginInfo is listed first, then the plug-in is
        // created on the loader's GameObject (its Awake runs there), and only then is Instance set.
        public static void LoadPlugin(Type pluginType, GameObject manager)
        {
            var info = new PluginInfo { Metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin)) };
            PluginInfos[info.Metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)manager.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data) { Console.WriteLine("[" + level + ":" + _source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    // A plug-in's settings file: [Section] headers, "## description" lines and "Key = value" lines,
    // values in the invariant culture.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // The entry starts with the value saved in the file, if it has one that reads as a T.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            string text;
            if (_saved.TryGetValue(section + "." + key, out text))
            {
                // Only a FormatException falls back to the default: an int setting saved as
                // 99999999999 throws OverflowException out of Bind, where BepInEx logs a warning
                // for any value it cannot read and keeps the default.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, value, configDescription);
            // Binding a section and key a second time adds another entry, which Save then writes
            // twice; BepInEx hands back the entry it already has, and throws if the type differs.
            _entries.Add(entry);
            // Bind never writes the file here; BepInEx saves after each Bind while SaveOnConfigSet
            // is true.
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so keys read from the file but never bound are lost;
        /// BepInEx keeps such orphaned values and also writes type and default-value lines.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase e in section)
                    sb.Append("\n## ").Append(e.Description.Description).Append('\n').Append(e.Key).Append(" = ").Append(e.SerializedValue).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        internal abstract string SerializedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
            : base(file, section, key, description)
        {
            _value = Clamp(value);
        }

        public event EventHandler SettingChanged;

        // A set is held to the acceptable values; only a real change is announced and saved.
        public T Value
        {
            get { return _value; }
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal override string SerializedValue { get { return Convert.ToString(_value, CultureInfo.InvariantCulture); } }

        private T Clamp(T value)
        {
            return Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        /// <summary>
        /// Nothing checks that min is below max; BepInEx throws an ArgumentException then.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }
    }

    // A value not in the list becomes the list's first.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues) { _values = acceptableValues; }

        public override object Clamp(object value)
        {
            return _values.Contains((T)value) ? value : _values[0];
        }
    }
}
