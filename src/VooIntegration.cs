/*
 * Finds a loaded VOO plugin through the BepInEx chainloader and binds reflection handles and
 * delegates to its private UI fields and methods. It then replaces VOO's panel-drawing method with
 * a Harmony prefix that draws the same panel with a third tab for the mirror controls. Detect and
 * MaybeRetry both lead into TryDetect, which calls Bind at most once. All bound state lives in
 * static fields set by Bind, and the key handler, overlay properties and prefix use it only once
 * the patch is in place. If the prefix throws, Unpatch removes the patch and marks the integration
 * as given up, so the standalone panel takes over.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LiteMirrors
{
    // Integration with VaM Offscreen Optimizer 1.0.0-1.9.9: VOO's panel body is
    // patched (Harmony prefix) to draw its own panel with an extra Lite Mirrors
    // tab that hosts the mirror controls. Everything is found by reflection,
    // and every failure falls back to the standalone panel.
    internal static class VooIntegration
    {
        /// <summary>
        /// Value written into VOO's _uiTabKey while our tab is selected; DrawMergedPanel maps it to
        /// toolbar index 2.
        /// </summary>
        internal const string OurTabKey = "litemirrors";

        /// <summary>
        /// FindLoaded looks up this chainloader key first and falls back to matching plugin names
        /// only when it is absent.
        /// </summary>
        internal const string VooGuid = "org.vam.offscreenoptimizer";

        /// <summary>
        /// Set before Bind runs, so Bind is never called twice even when detection is retried.
        /// </summary>
        static bool _bindAttempted;
        static bool _patched;
        /// <summary>
        /// Terminal failure flag; together with _patched it makes Done true and stops all further
        /// detection.
        /// </summary>
        static bool _gaveUp;
        /// <summary>
        /// Limits LogFinal to a single log line per session.
        /// </summary>
        static bool _finalLogged;
        /// <summary>
        /// Counts MaybeRetry calls only; calls through Detect do not advance it.
        /// </summary>
        static int _attempts;
        static float _nextRetry;
        static bool _errLogged;

        static object _voo;
        static Type _vooType;
        /// <summary>
        /// _fFps and _fLang may stay null because Bind treats them as optional; every other field
        /// here is required.
        /// </summary>
        static FieldInfo _fTabKey, _fScale, _fOpacity, _fFps, _fLang, _fTyping, _fShowOverlay;
        static FieldInfo _fCfgShowOverlay, _fCfgOverlayKey;
        static PropertyInfo _pEntryValue, _pEntryValueKey;
        static Func<string, string> _tabLabel;
        static Action<Rect> _drawOffscreen, _drawInterface;
        static Action<Rect, Rect, Rect> _drag;
        static Action _persist;
        static Action<string> _setLang;
        /// <summary>
        /// Reused every frame by DrawMergedPanel; index order matches _tabKeys (VOO's two tabs,
        /// then ours).
        /// </summary>
        static readonly string[] _labels = new string[3];
        static readonly string[] _tabKeys = new string[3];
        static string _tabCulling, _tabInterface;
        /// <summary>
        /// Shown in the merged panel title; stays "?" until Bind stores the real version.
        /// </summary>
        static string _vooVersionText = "?";

        static Harmony _harmony;
        static MethodInfo _prefixMethod;

        internal static bool Merged { get { return _patched; } }

        internal static bool Done { get { return _patched || _gaveUp; } }
        /// <summary>
        /// Reads the Value of VOO's show-overlay config entry by reflection; any missing handle,
        /// null entry or exception reads as false.
        /// </summary>
        internal static bool TheirOverlayEnabled
        {
            get
            {
                if (!_patched || _fCfgShowOverlay == null || _pEntryValue == null) return false;
                try
                {
                    object entry = _fCfgShowOverlay.GetValue(_voo);
                    if (entry == null) return false;
                    return (bool)_pEntryValue.GetValue(entry, null);
                }
                catch { return false; }
            }
        }
        /// <summary>
        /// When false, OnOurPanelKey toggles the standalone panel instead of VOO's overlay.
        /// </summary>
        internal static bool MergedActive { get { return _patched && TheirOverlayEnabled; } }
        internal static void Detect() { if (!Done) TryDetect(); }

        internal static void MaybeRetry()
        {
            if (Done) return;
            // One try per second, for at most 60 attempts.
            if (Time.unscaledTime < _nextRetry) return;
            // Uses unscaled time so a paused or slowed game still retries; at unscaledTime 12.3
            // the next attempt waits until 13.3.
            _nextRetry = Time.unscaledTime + 1f;
            _attempts++;
            TryDetect();
            // Reached only while neither success nor give-up has happened, so the 60th failed
            // attempt ends detection.
            if (!Done && _attempts >= 60)
            {
                _gaveUp = true;
                LogFinal("VOO did not become ready within 60 s");
            }
        }

        static void TryDetect()
        {
            if (Done) return;
            try
            {
                PluginInfo info = FindLoaded();
                if (info == null)
                {
                    // The disk scan runs once; if a DLL was found, later calls just return and
                    // keep retrying in case VOO loads late.
                    if (!_diskScanned) ScanDisk();
                    if (!_diskFound) { _gaveUp = true; LogFinal("VOO is not installed"); }
                    return;
                }
                // Only major version 1 is integrated; anything else keeps the standalone panel.
                Version ver = info.Metadata != null ? info.Metadata.Version : null;
                // No version yet is not final: returning without giving up lets MaybeRetry try
                // again.
                if (ver == null) return;
                if (ver.Major != 1)
                {
                    _gaveUp = true;
                    _bindAttempted = true;
                    if (Plugin.Log != null)
                        Plugin.Log.LogInfo("Lite Mirrors: VaM Offscreen Optimizer " + ver + " detected - only 1.0.0-1.9.9 integrate; using the standalone panel.");
                    return;
                }
                object instance = info.Instance;
                // VOO's plugin object may not exist yet; returning early leaves Bind for a later
                // attempt.
                if (instance == null) return;
                if (_bindAttempted) return;
                _bindAttempted = true;
                if (!Bind(instance, ver))
                {
                    _gaveUp = true;
                    LogFinal("VOO " + ver + " found but its UI structure is not compatible");
                    return;
                }
                _gaveUp = false;
                // Merged and VOO's overlay setting on: our standalone panel is hidden, and VOO's
                // panel opens only if cfgShowPanel is set.
                if (MergedActive)
                {
                    Plugin.uiVisible = false;
                    if (Plugin.cfgShowPanel.Value) SetTheirPanelVisible(true);
                }
                if (Plugin.Log != null)
                    Plugin.Log.LogInfo("Lite Mirrors: UI merged into VaM Offscreen Optimizer " + ver +
                        " - panel hotkey opens the unified window with a \"" + MirrorUi.Tr("Lite Mirrors", "Лайт Зеркала") + "\" tab.");
            }
            catch (Exception e)
            {
                // Any exception during detection is final; both flags block every later attempt.
                _bindAttempted = true;
                _gaveUp = true;
                if (Plugin.Log != null) Plugin.Log.LogWarning("Lite Mirrors: VOO detection failed (standalone panel): " + e);
            }
        }

        static void LogFinal(string why)
        {
            if (_finalLogged) return;
            _finalLogged = true;
            if (Plugin.Log != null) Plugin.Log.LogInfo("Lite Mirrors: " + why + " - standalone panel on " + Plugin.cfgPanelKey.Value + ".");
        }

        static PluginInfo FindLoaded()
        {
            try
            {
                // PluginInfos is keyed by plugin GUID, so the exact lookup is a single dictionary
                // hit.
                Dictionary<string, PluginInfo> infos = BepInEx.Bootstrap.Chainloader.PluginInfos;
                PluginInfo exact;
                if (infos.TryGetValue(VooGuid, out exact)) return exact;
                foreach (KeyValuePair<string, PluginInfo> kv in infos)
                {
                    string name = kv.Value.Metadata != null ? kv.Value.Metadata.Name : null;
                    // Spaces are stripped and case ignored, so a name such as "Offscreen
                    // Optimizer" also matches.
                    if (name != null && name.Replace(" ", "").IndexOf("offscreenoptimizer", StringComparison.OrdinalIgnoreCase) >= 0)
                        return kv.Value;
                }
            }
            catch { }
            return null;
        }

        static bool _diskScanned;
        static bool _diskFound;

        // VOO not loaded: is it even installed? Run once per session.
        static void ScanDisk()
        {
            _diskScanned = true;
            try
            {
                string dir = Path.Combine(Paths.BepInExRootPath, "plugins");
                if (!Directory.Exists(dir)) return;
                // Searches every subfolder of plugins; the first DLL whose file name contains the
                // text decides the result.
                string[] files = Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    string name = Path.GetFileName(files[i]);
                    if (name.IndexOf("offscreenoptimizer", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _diskFound = true;
                        string ver = "unknown version";
                        try
                        {
                            // Loads the assembly into the current domain only to read its
                            // BepInPlugin attribute; any failure keeps "unknown version".
                            Assembly a = Assembly.LoadFrom(files[i]);
                            object[] attrs = a.GetCustomAttributes(typeof(BepInPlugin), false);
                            if (attrs.Length > 0) ver = ((BepInPlugin)attrs[0]).Version.ToString();
                        }
                        catch { }
                        if (Plugin.Log != null)
                            Plugin.Log.LogInfo("Lite Mirrors: VaM Offscreen Optimizer found on disk (" + ver +
                                ") but not loaded - standalone panel. Enable it in BepInEx to merge the UIs.");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("Lite Mirrors: VOO disk scan failed: " + e.Message);
            }
        }

        // Binds our delegates to VOO's UI members. False and
        // Lite Mirrors stays on its standalone panel path.
        static bool Bind(object instance, Version ver)
        {
            _voo = instance;
            _vooType = instance.GetType();
            _vooVersionText = ver.ToString();

            // VOO's own static tab keys; they fill _tabKeys so the tab field keeps holding values
            // VOO understands.
            _tabCulling = ReadConst("TabOffscreen");
            _tabInterface = ReadConst("TabInterface");
            if (_tabCulling == null || _tabInterface == null) return Missing("TabOffscreen/TabInterface");

            _fTabKey = Field("_uiTabKey"); if (_fTabKey == null) return Missing("_uiTabKey");
            _fScale = Field("_uiScale"); if (_fScale == null) return Missing("_uiScale");
            _fOpacity = Field("_uiOpacity"); if (_fOpacity == null) return Missing("_uiOpacity");
            _fTyping = Field("_uiTyping"); if (_fTyping == null) return Missing("_uiTyping");
            _fShowOverlay = Field("_showOverlay"); if (_fShowOverlay == null) return Missing("_showOverlay");
            _fCfgShowOverlay = Field("_cfgShowOverlay"); if (_fCfgShowOverlay == null) return Missing("_cfgShowOverlay");
            _fCfgOverlayKey = Field("_cfgOverlayKey"); if (_fCfgOverlayKey == null) return Missing("_cfgOverlayKey");
            // ConfigEntry's Value property is taken from each field's declared type, because the
            // entries are reached only through reflection.
            _pEntryValue = _fCfgShowOverlay.FieldType.GetProperty("Value");
            _pEntryValueKey = _fCfgOverlayKey.FieldType.GetProperty("Value");
            if (_pEntryValue == null) return Missing("ConfigEntry.Value");
            if (_pEntryValueKey == null) return Missing("ConfigEntry<string>.Value");
            // Optional: when missing, the header simply leaves out the FPS label or the language
            // button.
            _fFps = Field("_uiFps");
            _fLang = Field("_uiLang");

            MethodInfo mLabel = Method("TabLabel", typeof(string));
            MethodInfo mOff = Method("DrawOffscreenTab", typeof(Rect));
            MethodInfo mInt = Method("DrawInterfaceTab", typeof(Rect));
            MethodInfo mDrag = Method("HandleUiDrag", typeof(Rect), typeof(Rect), typeof(Rect));
            MethodInfo mPanel = Method("DrawUiPanel", typeof(Rect));
            // All five methods are required; DrawUiPanel is the patch target and the other four
            // are called from the merged panel.
            if (mLabel == null || mOff == null || mInt == null || mDrag == null || mPanel == null)
                return Missing("DrawUiPanel/TabLabel/Draw*Tab/HandleUiDrag");

            try
            {
                // Delegates are bound to the VOO instance; CreateDelegate throws on a signature or
                // return-type mismatch, which is reported as missing.
                _tabLabel = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), instance, mLabel);
                _drawOffscreen = (Action<Rect>)Delegate.CreateDelegate(typeof(Action<Rect>), instance, mOff);
                _drawInterface = (Action<Rect>)Delegate.CreateDelegate(typeof(Action<Rect>), instance, mInt);
                _drag = (Action<Rect, Rect, Rect>)Delegate.CreateDelegate(typeof(Action<Rect, Rect, Rect>), instance, mDrag);
            }
            catch (Exception e) { return Missing("delegate creation: " + e.Message); }

            // Optional hooks: a null result only skips saving on close or switching VOO's
            // language.
            _persist = TryAction("PersistUiNow");
            _setLang = TryAction<string>("SetUiLanguage");

            // This order must match _labels and the idx branches in DrawMergedPanel: 0 culling, 1
            // interface, 2 mirrors.
            _tabKeys[0] = _tabCulling;
            _tabKeys[1] = _tabInterface;
            _tabKeys[2] = OurTabKey;

            try
            {
                // The prefix is private static, so it needs NonPublic and Static flags to be
                // found.
                if (_prefixMethod == null) _prefixMethod = typeof(VooIntegration).GetMethod("DrawUiPanelPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                _harmony = new Harmony("com.vam.litemirrors.voo");
                // Harmony injects the original arguments by parameter name, so the prefix's panel
                // parameter must share the name DrawUiPanel uses.
                _harmony.Patch(mPanel, prefix: new HarmonyMethod(_prefixMethod));
                _patched = true;
                return true;
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("Lite Mirrors: failed to patch VOO's panel: " + e);
                return false;
            }
        }

        /// <summary>
        /// Always returns false so Bind can write return Missing(...) on any gap.
        /// </summary>
        static bool Missing(string what)
        {
            if (Plugin.Log != null) Plugin.Log.LogInfo("Lite Mirrors: VOO member not found (" + what + ")");
            return false;
        }

        /// <summary>
        /// Instance members only; ReadConst passes its own static flags.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        static FieldInfo Field(string name) { return _vooType.GetField(name, Any); }
        static MethodInfo Method(string name, params Type[] pars)
        {
            // Matches exact parameter types, so an overload with a different signature yields
            // null.
            return _vooType.GetMethod(name, Any, null, pars, null);
        }
        static string ReadConst(string name)
        {
            FieldInfo f = _vooType.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (f == null) return null;
            // A non-string constant gives null through as, which Bind treats as missing.
            return f.GetValue(null) as string;
        }

        static Action TryAction(string name)
        {
            MethodInfo m = _vooType.GetMethod(name, Any, null, Type.EmptyTypes, null);
            if (m == null) return null;
            try { return (Action)Delegate.CreateDelegate(typeof(Action), _voo, m); }
            catch { return null; }
        }
        static Action<T> TryAction<T>(string name)
        {
            MethodInfo m = _vooType.GetMethod(name, Any, null, new Type[] { typeof(T) }, null);
            if (m == null) return null;
            try { return (Action<T>)Delegate.CreateDelegate(typeof(Action<T>), _voo, m); }
            catch { return null; }
        }

        // Key handling from our Update. When VOO's OverlayKey equals the
        // panel key, VOO's own handler owns it - toggling here too would
        // cancel out.
        internal static void OnOurPanelKey(KeyCode ourKey)
        {
            if (!MergedActive) { Plugin.SetPanelVisible(!Plugin.uiVisible); return; }
            string vooKey = TheirOverlayKey;
            if (vooKey == null) { WarnKeyOnce(); return; }
            // An unparsable VOO key parses to KeyCode.None and so never matches a real panel key,
            // leaving the toggle to this code.
            if (Plugin.ParseKey(vooKey, KeyCode.None) == ourKey) return; // VOO handles it
            // Flips VOO's live overlay flag directly without touching its config entry.
            SetTheirPanelVisible(!(bool)_fShowOverlay.GetValue(_voo));
        }

        static bool _keyWarned;
        static void WarnKeyOnce()
        {
            if (_keyWarned) return;
            _keyWarned = true;
            if (Plugin.Log != null) Plugin.Log.LogWarning("Lite Mirrors: cannot read VOO's OverlayKey - the panel key is left to VOO's own handler.");
        }

        static string TheirOverlayKey
        {
            get
            {
                try
                {
                    object entry = _fCfgOverlayKey.GetValue(_voo);
                    if (entry == null) return null;
                    return (string)_pEntryValueKey.GetValue(entry, null);
                }
                catch { return null; }
            }
        }

        internal static void SetTheirPanelVisible(bool show)
        {
            if (!_patched) return;
            try { _fShowOverlay.SetValue(_voo, show); }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogWarning("Lite Mirrors: VOO panel toggle failed: " + e.Message); }
        }

        // Returns false (skip the original) once we have drawn the panel.
        static bool DrawUiPanelPrefix(object __instance, Rect panel)
        {
            try
            {
                // Returning false makes Harmony skip VOO's original DrawUiPanel.
                DrawMergedPanel(panel);
                return false;
            }
            catch (Exception e)
            {
                if (!_errLogged)
                {
                    _errLogged = true;
                    if (Plugin.Log != null) Plugin.Log.LogError("Lite Mirrors: VOO UI merge failed, reverting to two separate panels: " + e);
                }
                // Unpatch runs inside the failing call; returning true lets VOO's original body
                // draw this frame.
                Unpatch();
                return true;
            }
        }

        // Pull our prefix out so VOO draws its own panel and our Update
        // falls back to the standalone UI.
        static void Unpatch()
        {
            // Clearing _patched makes Merged and MergedActive false at once; _gaveUp keeps
            // detection from patching again.
            _patched = false;
            _gaveUp = true;
            // UnpatchSelf removes only patches made under this Harmony ID.
            try { if (_harmony != null) _harmony.UnpatchSelf(); }
            catch { }
            _harmony = null;
        }

        /// <summary>
        /// Scales a pixel size by VOO's UI scale; 30 px at scale 1.5 becomes 45.
        /// </summary>
        static float S(float px, float scale) { return px * scale; }

        // VOO's DrawUiPanel body, with VOO's geometry and a
        // third tab hosting Lite Mirrors.
        static void DrawMergedPanel(Rect panel)
        {
            // Unboxing assumes VOO stores these as float; any other type throws, which the prefix
            // catches before unpatching.
            float scale = (float)_fScale.GetValue(_voo);
            float opacity = (float)_fOpacity.GetValue(_voo);
            MirrorUi.PrepareExternalScale(scale);

            // The saved color is restored after the tinted fills so labels and buttons are not
            // tinted.
            Color prevColor = GUI.color;
            GUI.color = new Color(0.055f, 0.062f, 0.075f, opacity);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            Rect header = new Rect(panel.x, panel.y, panel.width, S(30f, scale));
            // The header is slightly more opaque, capped at 1: opacity 0.98 gives 1, not 1.02.
            GUI.color = new Color(0.085f, 0.095f, 0.112f, Mathf.Min(1f, opacity + 0.04f));
            GUI.DrawTexture(header, Texture2D.whiteTexture);
            GUI.color = new Color(0.22f, 0.25f, 0.29f, 0.9f);
            // One-pixel divider along the header's bottom edge.
            GUI.DrawTexture(new Rect(panel.x, header.yMax - 1f, panel.width, 1f), Texture2D.whiteTexture);
            GUI.color = prevColor;

            // The title width leaves 240 scaled pixels at the right for the language button, FPS
            // label and close button.
            GUI.Label(new Rect(header.x + S(10f, scale), header.y + S(5f, scale), header.width - S(240f, scale), S(20f, scale)),
                "VaM Optimizer " + _vooVersionText, MirrorUi.TitleStyle);

            if (_setLang != null && _fLang != null)
            {
                string cur = (string)_fLang.GetValue(_voo);
                Rect langRect = new Rect(header.xMax - S(186f, scale), header.y + S(4f, scale), S(40f, scale), S(22f, scale));
                // Any language other than "ru" shows EN, and clicking it switches to "ru".
                if (GUI.Button(langRect, cur == "ru" ? "RU" : "EN", MirrorUi.SmallButtonStyle))
                {
                    string next = cur == "ru" ? "en" : "ru";
                    _setLang(next);
                    // The choice is copied into our own config so both plugins show the same
                    // language.
                    if (Plugin.cfgUiLang != null) { Plugin.cfgUiLang.Value = next; Plugin.MarkUiDirty(); }
                }
            }
            if (_fFps != null)
            {
                float fps = (float)_fFps.GetValue(_voo);
                // Zero or negative FPS shows "-- FPS"; 59.6 rounds to "60 FPS" with invariant
                // formatting.
                string fpsText = fps > 0f ? fps.ToString("0", CultureInfo.InvariantCulture) + " FPS" : "-- FPS";
                GUI.Label(new Rect(header.xMax - S(136f, scale), header.y + S(5f, scale), S(92f, scale), S(20f, scale)),
                    fpsText, MirrorUi.RightStyle);
            }
            Rect close = new Rect(header.xMax - S(28f, scale), header.y + S(4f, scale), S(22f, scale), S(22f, scale));
            if (GUI.Button(close, "×", MirrorUi.SmallButtonStyle))
            {
                // Close hides VOO's overlay and, when available, saves VOO's UI state at once.
                _fShowOverlay.SetValue(_voo, false);
                if (_persist != null) _persist();
            }

            Rect tabs = new Rect(panel.x + S(8f, scale), header.yMax + S(6f, scale), panel.width - S(16f, scale), S(24f, scale));
            string key = (string)_fTabKey.GetValue(_voo);
            // An unknown key gives IndexOf -1, which Math.Max turns into tab 0.
            int idx = key == OurTabKey ? 2 : Math.Max(0, Array.IndexOf(_tabKeys, key));
            GUILayout.BeginArea(tabs);
            _labels[0] = _tabLabel(_tabCulling);
            _labels[1] = _tabLabel(_tabInterface);
            _labels[2] = MirrorUi.Tr("Lite Mirrors", "Лайт Зеркала");
            idx = GUILayout.Toolbar(idx, _labels, MirrorUi.TabStyle, GUILayout.Height(S(24f, scale)));
            GUILayout.EndArea();
            // Writing the key back each frame keeps VOO's tab field on one of the three known
            // keys.
            idx = Mathf.Clamp(idx, 0, 2);
            _fTabKey.SetValue(_voo, _tabKeys[idx]);

            // The tab strip ends 60 scaled pixels below the panel top, so content height is panel
            // height minus 74 scaled pixels.
            Rect content = new Rect(panel.x + S(8f, scale), tabs.yMax + S(6f, scale), panel.width - S(16f, scale), panel.yMax - tabs.yMax - S(14f, scale));
            // The body is drawn only if the panel is taller than 114 scaled pixels, for example
            // more than 114 px at scale 1.
            if (content.height > S(40f, scale))
            {
                // Cleared before the body draws, so it stays true only if the drawn tab sets it
                // again this frame.
                _fTyping.SetValue(_voo, false);
                if (idx == 0) _drawOffscreen(content);
                else if (idx == 1) _drawInterface(content);
                else
                {
                    MirrorUi.DrawTabBody(content);
                }
            }
            // Drag handling runs last every frame, using the same panel, header and close
            // rectangles the frame was drawn with.
            _drag(panel, header, close);
        }
    }
}
