using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    // The example, started in a fresh game folder as its own process, so that each test gets the
    // plug-in's static state new. Commands go in as typed; Send returns what they print.
    internal sealed class Game
    {
        private readonly Process _process;

        public Game(string cfg = null, string vooCfg = null, string args = "", string pluginFile = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "litemirrors-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            if (cfg != null) File.WriteAllText(CfgPath, cfg);
            if (vooCfg != null) File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "org.vam.offscreenoptimizer.cfg"), vooCfg);
            if (pluginFile != null)
            {
                Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "plugins"));
                File.WriteAllText(Path.Combine(Folder, "BepInEx", "plugins", pluginFile), "");
            }
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (string a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) start.ArgumentList.Add(a);
            _process = Process.Start(start);
            _process.StandardInput.AutoFlush = true;
            Log = Send("");
        }

        public string Folder { get; }
        public string CfgPath { get { return Path.Combine(Folder, "BepInEx", "config", "com.vam.litemirrors.cfg"); } }
        // What the plug-in printed while it loaded.
        public string Log { get; }

        // Runs the commands (one a line) and returns their output. A closing "frame 0" marks the end.
        public string Send(string commands)
        {
            _process.StandardInput.WriteLine(commands + "\nframe 0");
            int reports = commands.Split('\n').Count(l => l.Trim().StartsWith("frame")) + 1;
            var output = new StringBuilder();
            while (reports > 0)
            {
                string line = _process.StandardOutput.ReadLine();
                Assert.True(line != null, "the example ended early:\n" + output);
                if (line.StartsWith("main view:")) reports--;
                output.Append(line).Append('\n');
            }
            return output.ToString();
        }

        // Draws a frame, then clicks its control with this text (the n-th such) in the next one; returns that one's output.
        public string Click(string text, int n = 0)
        {
            Match m = Regex.Matches(Send("frame\ngui"), "^(\\d+) \\w+ \" ?" + Regex.Escape(text) + "\"", RegexOptions.Multiline)[n];
            return Send("click " + m.Groups[1].Value + "\nframe");
        }

        // Sends quit (OnApplicationQuit) and returns the rest of the output.
        public string Quit()
        {
            _process.StandardInput.WriteLine("quit");
            string rest = _process.StandardOutput.ReadToEnd();
            _process.WaitForExit();
            return rest;
        }

        public string Cfg { get { return File.Exists(CfgPath) ? File.ReadAllText(CfgPath) : ""; } }

        // Reflection renders per camera in one frame report ("main", "left", "right"), mirror 1 unless said.
        public static int Renders(string report, string camera = "main", int mirror = 1)
        {
            return int.Parse(Regex.Match(report, "mirror " + mirror + " " + camera + ": (\\d+) renders").Groups[1].Value);
        }

        // One settings file in the loader's format: "Section.Key = value" lines.
        public static string Settings(params string[] lines)
        {
            return string.Join("\n", lines.Select(l =>
            {
                int dot = l.IndexOf('.');
                return "[" + l.Substring(0, dot) + "]\n" + l.Substring(dot + 1);
            }));
        }
    }
}
