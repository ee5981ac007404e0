/*
 * A BepInEx plugin that uses Harmony patches on MirrorReflection to make the host game's mirror
 * reflections cheaper. Awake binds every setting and then applies the patches. The
 * OnWillRenderObject prefix decides for each camera eye whether a mirror re-renders. It reads
 * per-mirror state from MirrorStateStore and applies a distance cull, a screen-size cull and a
 * time throttle that only acts while the camera holds still. The CreateMirrorObjects postfix caps
 * MSAA on newly created reflection textures, and a change to the cap makes Update destroy the
 * existing ones. Config writes are deferred and flushed after a UI debounce, on reset, on overlay
 * failure and on quit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LiteMirrors {

    /// <summary>
    /// Plugin entry point and owner of all shared settings and runtime flags. The Harmony patch
    /// classes below read its static fields directly, so Awake must bind the entries before any
    /// patch can run.
    /// </summary>
    [BepInPlugin(GUID, Name, Version)]
    public class Plugin : BaseUnityPlugin {

        /// <summary>
        /// Also used as the Harmony id in ApplyPatch, so UnpatchSelf removes only the patches
        /// registered under this id.
        /// </summary>
        public const string GUID = "com.vam.litemirrors";
        public const string Name = "Lite Mirrors";
        public const string Version = "1.0.1";

        /// <summary>
        /// Static so the patch prefix and postfix can read settings without a plugin instance. They
        /// stay null until Awake binds them.
        /// </summary>
        internal static ConfigEntry<bool> cfgEnabled;
        internal static ConfigEntry<bool> cfgThrottleEnabled;
        internal static ConfigEntry<float> cfgMinUpdateIntervalMs;
        internal static ConfigEntry<float> cfgMovePosThreshold;
        internal static ConfigEntry<float> cfgMoveRotThresholdDeg;
        internal static ConfigEntry<int> cfgReflMaxAA;
        internal static ConfigEntry<bool> cfgCostEnabled;
        internal static ConfigEntry<bool> cfgCostShadows;
        internal static ConfigEntry<int> cfgCostPixelLights;
        internal static ConfigEntry<float> cfgCostLodBias;
        internal static ConfigEntry<bool> cfgDistanceCullEnabled;
        internal static ConfigEntry<float> cfgMaxDistance;
        internal static ConfigEntry<bool> cfgScreenCullEnabled;
        internal static ConfigEntry<float> cfgMinScreenFraction;

        /// <summary>
        /// Null until Awake runs, which is why most logging calls in this file test it first.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        // In-game settings overlay (runtime only, NOT saved to config). Drawn in OnGUI.
        internal static bool uiVisible;
        /// <summary>
        /// Zero means no unsaved UI change. Otherwise it holds the unscaled time of the last
        /// MarkUiDirty, and Update saves once 0.5 s have passed since then.
        /// </summary>
        internal static float uiDirtyAt;
        /// <summary>
        /// Smoothed frames-per-second value exposed for the overlay, updated every Update.
        /// </summary>
        internal static float fps;

        // Rebuilds reflection RenderTextures when the MSAA cap changes (per-RT antiAliasing is immutable).
        internal static bool aaRebuildPending;
        /// <summary>
        /// Key settings are stored as KeyCode names and turned into KeyCode values by ParseKey in
        /// ParseHotkeys.
        /// </summary>
        internal static ConfigEntry<string> cfgToggleKey;
        internal static ConfigEntry<string> cfgPanelKey;
        internal static ConfigEntry<bool> cfgShowPanel;
        internal static ConfigEntry<string> cfgUiPosition;
        internal static ConfigEntry<float> cfgUiOffsetX;
        internal static ConfigEntry<float> cfgUiOffsetY;
        internal static ConfigEntry<float> cfgUiWidth;
        internal static ConfigEntry<float> cfgUiHeight;
        internal static ConfigEntry<float> cfgUiScale;
        internal static ConfigEntry<float> cfgUiOpacity;
        internal static ConfigEntry<string> cfgUiLang;

        /// <summary>
        /// Non-null exactly while patches are applied: ApplyPatch sets it, and the config-disable
        /// handler and a failed ApplyPatch clear it.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// One-shot flag so a repeating failure in Update logs a single warning instead of one per
        /// frame.
        /// </summary>
        private static bool _updateWarned;
        private static bool _uiWarned;
        /// <summary>
        /// Hard-coded defaults that ParseHotkeys replaces from config in Awake and ResetToDefaults.
        /// </summary>
        private KeyCode _hotToggle = KeyCode.F6;
        private KeyCode _hotPanel = KeyCode.F8;

        // Hotkey toggle (runtime only, config untouched). Disable never unpatches, it just
        // routes to vanilla behavior.
        internal static bool runtimeEnabled = true;
        /// <summary>
        /// Both the saved master switch and the hotkey flag must be true. The patches check this on
        /// every call, so toggling takes effect on the next mirror render without re-patching.
        /// </summary>
        internal static bool EffectiveEnabled => cfgEnabled.Value && runtimeEnabled;

        /// <summary>
        /// Binds settings, decides initial panel visibility and patches. Log and Instance are set
        /// first because the later steps and the SettingChanged handlers use them.
        /// </summary>
        private void Awake() {
            Log = Logger;
            Instance = this;
            // Turns off BepInEx's write-on-every-change behaviour. Overlay edits are batched
            // through MarkUiDirty and FlushConfig instead of touching disk on each slider step.
            Config.SaveOnConfigSet = false;

            cfgEnabled = Config.Bind("General", "Enabled", true,
                "Master switch. When false the plugin does nothing and VaM mirrors behave exactly as vanilla.");
            cfgThrottleEnabled = Config.Bind("Throttle", "Enabled", true,
                "Limit how often each mirror re-renders its reflection (per eye, stereo-safe). The mirror keeps its last reflection between updates.");
            cfgMinUpdateIntervalMs = Config.Bind("Throttle", "MinUpdateIntervalMs", 33f,
                new ConfigDescription("Minimum milliseconds between reflection updates for one eye, and ONLY while the camera is stationary. 33 ~ 30 updates/sec. 0 = update every frame (no throttle).",
                    new AcceptableValueRange<float>(0f, 500f)));
            // The prefix compares squared distances, so this bound is squared there. The default
            // 0.0005 becomes 2.5e-7.
            cfgMovePosThreshold = Config.Bind("Throttle", "CameraMovePositionThreshold", 0.0005f,
                new ConfigDescription("Camera must move LESS than this distance (VaM units) since the last reflection render for the throttle to be allowed to skip. Flicker-free default (sub-pixel at normal mirror distance) - the throttle effectively engages only while the camera is still. Raising this enables throttling during slow movement but the screen-space reflection visibly shifts/oscillates while moving once the bound exceeds ~1px on screen; 0.01 was visibly flickery.",
                    new AcceptableValueRange<float>(0.00001f, 1f)));
            cfgMoveRotThresholdDeg = Config.Bind("Throttle", "CameraMoveRotationThresholdDeg", 0.05f,
                new ConfigDescription("Camera must rotate LESS than this many degrees since the last reflection render for the throttle to be allowed to skip. Flicker-free default (~1px at 40 deg FOV). Raising this enables throttling during slow turning but the reflection visibly oscillates while turning once the bound exceeds ~1px on screen; 0.5 was visibly flickery.",
                    new AcceptableValueRange<float>(0.001f, 45f)));

            cfgReflMaxAA = Config.Bind("ReflectionQuality", "MaxAntiAliasing", 1,
                new ConfigDescription("Cap on MSAA samples for the reflection render texture. VaM default is 8. Reflections are usually soft, so 2 is a big GPU saving with little visible difference and 1 (no MSAA) is faster still. 0 = leave VaM's setting untouched. This does NOT change reflection resolution.",
                    new AcceptableValueRange<int>(0, 8)));
            // Only raises a flag. The actual texture rebuild happens in Update, on the main loop,
            // and only while the plugin is effectively enabled.
            cfgReflMaxAA.SettingChanged += delegate { aaRebuildPending = true; };
            cfgCostEnabled = Config.Bind("ReflectionCost", "Enabled", true,
                "Master switch for the reflection-only quality lever. When false, the reflection renders with full quality (but MSAA cap still applies).");
            cfgCostShadows = Config.Bind("ReflectionCost", "DisableShadows", false,
                "Render the reflection WITHOUT shadows. Big GPU win; contact shadows are rarely noticed in a mirror. The main view keeps its shadows.");
            cfgCostPixelLights = Config.Bind("ReflectionCost", "PixelLightCount", 1,
                new ConfigDescription("Max per-pixel lights used during the reflection render (0 = vertex/ambient only). Lower = faster but flatter lighting in the mirror. Main view is unaffected.",
                    new AcceptableValueRange<int>(0, 8)));
            cfgCostLodBias = Config.Bind("ReflectionCost", "LodBias", 0.6f,
                new ConfigDescription("LOD bias used during the reflection render (1.0 = unchanged). Lower picks simpler/cheaper LODs for the reflection only; geometry in the mirror becomes slightly less detailed up close. Main view unaffected.",
                    new AcceptableValueRange<float>(0.1f, 2f)));

            cfgDistanceCullEnabled = Config.Bind("DistanceCull", "Enabled", true,
                "Skip the reflection re-render when the camera is too far from the mirror to see any detail.");
            cfgMaxDistance = Config.Bind("DistanceCull", "MaxDistance", 100f,
                new ConfigDescription("Camera-to-mirror distance beyond which the reflection is not re-rendered. In VaM units (roughly metres). Raise if a distant mirror looks stale.",
                    new AcceptableValueRange<float>(1f, 10000f)));

            cfgScreenCullEnabled = Config.Bind("ScreenCull", "Enabled", true,
                "Skip the reflection re-render when the mirror occupies a tiny part of the screen.");
            // Measured against the projected size computed in the prefix, not the on-screen pixel
            // area.
            cfgMinScreenFraction = Config.Bind("ScreenCull", "MinScreenFraction", 0.01f,
                new ConfigDescription("Minimum fraction of the screen HEIGHT the mirror must cover to keep updating (0.01 = 1%). Raise for more speed, lower if small mirrors look stale.",
                    new AcceptableValueRange<float>(0f, 1f)));


            cfgToggleKey = Config.Bind("Overlay", "ToggleKey", "F6",
                "Hotkey that enables/disables the plugin at runtime (KeyCode name). Config untouched. VOO uses the same F6 for its culling toggle.");
            cfgPanelKey = Config.Bind("Overlay", "PanelKey", "F8",
                "Hotkey that shows/hides the settings panel (KeyCode name). F8 matches VOO's panel key, so one key opens the merged window when VOO is installed.");
            cfgShowPanel = Config.Bind("Overlay", "ShowOnStart", false,
                "Show the settings panel when VaM starts (never opens by default).");
            cfgUiPosition = Config.Bind("Overlay", "Position", "BottomLeft",
                new ConfigDescription("Panel anchor: TopLeft, TopRight, BottomLeft, BottomRight or Custom (free position after dragging).",
                    new AcceptableValueList<string>("TopLeft", "TopRight", "BottomLeft", "BottomRight", "Custom")));
            cfgUiOffsetX = Config.Bind("Overlay", "OffsetX", 10f,
                new ConfigDescription("Distance from the anchored side in pixels. For Custom this is the absolute X position.",
                    new AcceptableValueRange<float>(0f, 4000f)));
            cfgUiOffsetY = Config.Bind("Overlay", "OffsetY", 10f,
                new ConfigDescription("Distance from the anchored side in pixels. For Custom this is the absolute Y position.",
                    new AcceptableValueRange<float>(0f, 4000f)));
            cfgUiWidth = Config.Bind("Overlay", "Width", 660f,
                new ConfigDescription("Panel width in pixels before scaling.", new AcceptableValueRange<float>(400f, 1400f)));
            cfgUiHeight = Config.Bind("Overlay", "Height", 560f,
                new ConfigDescription("Panel height in pixels before scaling.", new AcceptableValueRange<float>(320f, 1000f)));
            cfgUiScale = Config.Bind("Overlay", "Scale", 1.0f,
                new ConfigDescription("Overall panel scale. Text and controls scale together.", new AcceptableValueRange<float>(0.8f, 1.8f)));
            cfgUiOpacity = Config.Bind("Overlay", "Opacity", 0.94f,
                new ConfigDescription("Panel background opacity.", new AcceptableValueRange<float>(0.4f, 1f)));
            cfgUiLang = Config.Bind("Overlay", "Language", "en",
                new ConfigDescription("Panel language: en (English, default) or ru (Russian). Can also be switched with the EN/RU button in the panel header.",
                    new AcceptableValueList<string>("en", "ru")));

            // Panel starts hidden; VOO detection is retried from Update until done.
            uiVisible = false;
            // Detection runs before ShowOnStart is read, because a merged panel is routed through
            // VooIntegration and this plugin's own panel stays hidden.
            VooIntegration.Detect();
            if (VooIntegration.MergedActive) {
                if (cfgShowPanel.Value) VooIntegration.SetTheirPanelVisible(true);
            } else {
                uiVisible = cfgShowPanel.Value;
            }

            // Must follow the Bind calls above, since it reads cfgToggleKey and cfgPanelKey.
            ParseHotkeys();

            // Unlike the hotkey, changing the saved master switch really patches or unpatches.
            // Exceptions are logged so a failing toggle cannot escape into BepInEx's event
            // dispatch.
            cfgEnabled.SettingChanged += (s, a) => {
                try {
                    if (cfgEnabled.Value) ApplyPatch();
                    else if (_harmony != null) {
                        _harmony.UnpatchSelf();
                        _harmony = null;
                        Log.LogInfo("Lite Mirrors: disabled by config, patches removed.");
                    }
                } catch (Exception ex) {
                    if (Log != null) Log.LogError("Lite Mirrors: Enabled change failed: " + ex);
                }
            };

            // Initial patch. When disabled at startup, _harmony stays null until the config is
            // switched on.
            if (cfgEnabled.Value) ApplyPatch();
            else Log.LogInfo("Lite Mirrors " + Version + ": disabled by config, no patch applied.");
        }

        /// <summary>
        /// True only after a successful ApplyPatch on the live instance.
        /// </summary>
        internal static bool PatchApplied => Instance != null && Instance._harmony != null;

        /// <summary>
        /// The FPS value is an exponential moving average that moves 8% toward the current rate
        /// each frame. At a steady 0.0167 s delta it converges on about 60. The 0.00001 floor
        /// avoids division by zero on a zero delta.
        /// </summary>
        private void Update() {
            try {
                // FPS counter for the overlay
                fps = Mathf.Lerp(fps, 1f / Mathf.Max(Time.unscaledDeltaTime, 0.00001f), 0.08f);
                HandleHotkeys();
                if (!VooIntegration.Done) VooIntegration.MaybeRetry();
                // When the plugin is disabled the flag is left set, so the rebuild runs once the
                // plugin is enabled again.
                if (aaRebuildPending && EffectiveEnabled) {
                    aaRebuildPending = false;
                    RebuildReflectionTextures();
                }
                // Debounce: e.g. a change marked at t = 12.0 saves on the first Update after t =
                // 12.5. A new change before then moves the deadline.
                if (uiDirtyAt > 0f && Time.unscaledTime - uiDirtyAt > 0.5f) FlushConfig();
            } catch (Exception e) {
                if (!_updateWarned) {
                    _updateWarned = true;
                    if (Log != null) Log.LogWarning("Update failed: " + e);
                }
            }
        }

        /// <summary>
        /// Edge-triggered via GetKeyDown, so holding a key toggles once.
        /// </summary>
        private void HandleHotkeys() {
            if (UnityEngine.Input.GetKeyDown(_hotToggle)) ToggleRuntime();
            if (UnityEngine.Input.GetKeyDown(_hotPanel)) {
                // When merged, the panel key is passed on and this plugin's own overlay flag is
                // not touched.
                if (VooIntegration.MergedActive) VooIntegration.OnOurPanelKey(_hotPanel);
                else SetPanelVisible(!uiVisible);
            }
        }

        private void ParseHotkeys() {
            _hotToggle = ParseKey(cfgToggleKey.Value, KeyCode.F6);
            _hotPanel = ParseKey(cfgPanelKey.Value, KeyCode.F8);
        }

        /// <summary>
        /// Flips only the runtime flag. Patches stay in place, and the prefix and postfix fall back
        /// to vanilla behaviour through EffectiveEnabled.
        /// </summary>
        internal static void ToggleRuntime() {
            runtimeEnabled = !runtimeEnabled;
            if (Log == null) return;
            // An instance whose _harmony is null means no patches were applied, so only this
            // message is logged.
            if (Instance != null && Instance._harmony == null) {
                Log.LogInfo("Lite Mirrors: hotkey ignored - plugin not loaded (General.Enabled = false at startup).");
                return;
            }
            Log.LogInfo("Lite Mirrors: optimizer " + (runtimeEnabled ? "enabled" : "disabled") + " by hotkey (config untouched).");
        }

        /// <summary>
        /// Merged mode forces the local overlay off whatever value is requested.
        /// </summary>
        internal static void SetPanelVisible(bool show) {
            // Merged with VOO: this plugin never shows its own panel.
            if (VooIntegration.MergedActive) {
                uiVisible = false;
                return;
            }
            if (uiVisible == show) return;
            uiVisible = show;
        }

        /// <summary>
        /// Called by the overlay after edits. The actual save is deferred to Update's 0.5 s
        /// debounce.
        /// </summary>
        internal static void MarkUiDirty() {
            uiDirtyAt = Time.unscaledTime;
        }

        /// <summary>
        /// Clears the pending mark before saving, so a failed save is not retried every frame.
        /// </summary>
        internal static void FlushConfig() {
            uiDirtyAt = 0f;
            if (Instance != null) Instance.SaveConfig();
        }

        /// <summary>
        /// The values match the Bind defaults in Awake. Assigning them fires SettingChanged
        /// handlers, so an Enabled change re-patches and an MSAA change queues a texture rebuild.
        /// </summary>
        internal static void ResetToDefaults() {
            cfgEnabled.Value = true;
            cfgThrottleEnabled.Value = true;
            cfgMinUpdateIntervalMs.Value = 33f;
            cfgMovePosThreshold.Value = 0.0005f;
            cfgMoveRotThresholdDeg.Value = 0.05f;
            cfgReflMaxAA.Value = 1;
            cfgCostEnabled.Value = true;
            cfgCostShadows.Value = false;
            cfgCostPixelLights.Value = 1;
            cfgCostLodBias.Value = 0.6f;
            cfgDistanceCullEnabled.Value = true;
            cfgMaxDistance.Value = 100f;
            cfgScreenCullEnabled.Value = true;
            cfgMinScreenFraction.Value = 0.01f;
            cfgToggleKey.Value = "F6";
            cfgPanelKey.Value = "F8";
            cfgShowPanel.Value = false;
            cfgUiPosition.Value = "BottomLeft";
            cfgUiOffsetX.Value = 10f;
            cfgUiOffsetY.Value = 10f;
            cfgUiWidth.Value = 660f;
            cfgUiHeight.Value = 560f;
            cfgUiScale.Value = 1f;
            cfgUiOpacity.Value = 0.94f;
            cfgUiLang.Value = "en";
            // Also clears the hotkey-disable state. Hotkeys are re-parsed because their strings
            // changed.
            runtimeEnabled = true;
            if (Instance != null) Instance.ParseHotkeys();
            // Saved immediately rather than through the debounce.
            FlushConfig();
            if (Log != null) Log.LogInfo("Lite Mirrors: settings reset to defaults.");
        }

        // MSAA lives on the render texture, so recreate the reflection textures with the new cap.
        // MirrorReflection lazily regenerates them on the next render.
        internal static void RebuildReflectionTextures() {
            try {
                // Searches the loaded scene objects of type MirrorReflection and drops each
                // mirror's left and right reflection textures. The count feeds the log line.
                var mirrors = FindObjectsOfType<MirrorReflection>();
                int dropped = 0;
                for (int i = 0; i < mirrors.Length; i++) {
                    var m = mirrors[i];
                    if (m == null) continue;
                    var t = Traverse.Create(m);
                    // Private fields are reached through Harmony's Traverse by name. Each call
                    // adds 1 for a texture actually destroyed.
                    dropped += DestroyRtField(t.Field("m_ReflectionTextureLeft"));
                    dropped += DestroyRtField(t.Field("m_ReflectionTextureRight"));
                }
                if (Log != null && dropped > 0) Log.LogInfo("Lite Mirrors: reflection textures recreated for MSAA cap " + cfgReflMaxAA.Value + "x (" + dropped + " RT, mirrors " + mirrors.Length + ")");
            } catch (Exception e) {
                if (Log != null) Log.LogWarning("Reflection texture rebuild failed: " + e);
            }
        }

        /// <summary>
        /// Returns 1 when a texture was found and released, 0 when the field was empty.
        /// </summary>
        private static int DestroyRtField(Traverse field) {
            if (field == null) return 0;
            var rt = field.GetValue<RenderTexture>();
            if (rt == null) return 0;
            // The field is cleared before Destroy so the mirror sees no texture and creates a
            // fresh one, which then passes through the MSAA postfix.
            field.SetValue(null);
            UnityEngine.Object.Destroy(rt);
            return 1;
        }

        /// <summary>
        /// Save failures are logged and swallowed so a locked config file cannot break the caller.
        /// </summary>
        internal void SaveConfig() {
            try { Config.Save(); } catch (Exception e) { if (Log != null) Log.LogWarning("Config save failed: " + e.Message); }
        }

        /// <summary>
        /// Case-insensitive KeyCode name lookup with surrounding spaces trimmed. Empty, unknown
        /// names and "None" all return the fallback, e.g. " f8 " gives KeyCode.F8 and "xyz" gives
        /// the fallback.
        /// </summary>
        internal static KeyCode ParseKey(string value, KeyCode fallback) {
            if (string.IsNullOrEmpty(value)) return fallback;
            try {
                var k = (KeyCode)Enum.Parse(typeof(KeyCode), value.Trim(), true);
                // KeyCode.None would make the hotkey unreachable, so it also maps to the fallback.
                return k == KeyCode.None ? fallback : k;
            } catch {
                return fallback;
            }
        }

        // ------------------------------ in-game overlay
        private void OnGUI() {
            // Returns early so nothing is drawn and GUI state is not touched while hidden.
            if (!uiVisible) return;
            // The matrix and colour are saved and restored in finally, so the panel's changes do
            // not leak into other IMGUI drawing.
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            try {
                GUI.matrix = Matrix4x4.identity; // pixel coordinates for the panel
                MirrorUi.Draw();
            } catch (Exception e) {
                if (!_uiWarned) {
                    _uiWarned = true;
                    if (Log != null) Log.LogError("Settings panel failed, closing: " + e);
                }
                // A drawing exception closes the panel so it is not retried every GUI event.
                // Pending edits are saved right away.
                uiVisible = false;
                FlushConfig();
            } finally {
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
            }
        }

        /// <summary>
        /// Writes any edit still waiting for the debounce before the game exits.
        /// </summary>
        private void OnApplicationQuit() {
            FlushConfig();
        }

        /// <summary>
        /// Idempotent: returns early when already patched. PatchAll registers every
        /// HarmonyPatch-attributed class in this assembly, which are the two patch classes below.
        /// </summary>
        private void ApplyPatch() {
            if (_harmony != null) return;
            try {
                _harmony = new Harmony(GUID);
                _harmony.PatchAll(Assembly.GetExecutingAssembly());
                Log.LogInfo("Lite Mirrors " + Version + ": mirror optimizer active." +
                    " throttle=" + cfgThrottleEnabled.Value + "@" + cfgMinUpdateIntervalMs.Value + "ms" +
                    ", distanceCull=" + cfgDistanceCullEnabled.Value + "@" + cfgMaxDistance.Value +
                    ", screenCull=" + cfgScreenCullEnabled.Value + "@" + cfgMinScreenFraction.Value);
            } catch (Exception e) {
                Log.LogError("Lite Mirrors: failed to apply patch, vanilla mirrors remain: " + e);
                // Rolls back any patches applied before the failure, leaving the game fully
                // vanilla and _harmony null so a later enable can retry.
                if (_harmony != null) { _harmony.UnpatchSelf(); _harmony = null; }
            }
        }
    }

    // Per-mirror throttle/cull state. One entry per mirror object, pruned when its renderer is gone.
    internal sealed class MirrorState {
        /// <summary>
        /// Cached renderer used for the bounds in the screen cull and as the liveness check in
        /// pruning.
        /// </summary>
        public Renderer renderer;
        /// <summary>
        /// Captured once when the state is created, so a renderer added later is not picked up.
        /// </summary>
        public bool hasRenderer;
        /// <summary>
        /// Hysteresis flags: once set they persist across frames until the exit condition in the
        /// prefix clears them.
        /// </summary>
        public bool culledDistance;
        public bool culledScreen;
        // Per eye: 0 = mono / default camera, 1 = left, 2 = right
        public readonly float[] lastRenderTime = new float[3];
        /// <summary>
        /// Marks whether a slot has ever rendered. An unrendered slot always renders, which
        /// bypasses every cull and the throttle.
        /// </summary>
        public readonly bool[] rendered = new bool[3];
        public readonly Vector3[] lastCamPos = new Vector3[3];
        public readonly Quaternion[] lastCamRot = new Quaternion[3];
        /// <summary>
        /// Set with each allowed render. It guards the motion test against comparing with an unset
        /// pose.
        /// </summary>
        public readonly bool[] poseValid = new bool[3];
    }

    /// <summary>
    /// Global map from mirror instance id to its state. It is touched only from the render prefix.
    /// </summary>
    internal static class MirrorStateStore {
        private static readonly Dictionary<int, MirrorState> _states = new Dictionary<int, MirrorState>();
        private static int _checksSincePrune;

        /// <summary>
        /// Creates the state on first sight of a mirror and caches its Renderer then.
        /// </summary>
        public static MirrorState Get(MirrorReflection m) {
            // Unity instance ids are unique per live object, so two mirrors never share state.
            int id = m.GetInstanceID();
            MirrorState s;
            if (!_states.TryGetValue(id, out s)) {
                s = new MirrorState();
                s.renderer = m.GetComponent<Renderer>();
                s.hasRenderer = s.renderer != null;
                _states[id] = s;
            }
            return s;
        }

        // Called occasionally so destroyed mirrors do not leak state.
        public static void MaybePrune() {
            // Prune scan runs on every 256th allowed render, which bounds the cost of iterating
            // the dictionary.
            if (++_checksSincePrune < 256) return;
            _checksSincePrune = 0;
            List<int> dead = null;
            foreach (var kv in _states) {
                // A destroyed Unity renderer compares equal to null, so its entry is collected.
                // Removal happens after the loop because a Dictionary cannot change while it is
                // being enumerated.
                if (kv.Value.renderer == null) {
                    if (dead == null) dead = new List<int>();
                    dead.Add(kv.Key);
                }
            }
            if (dead != null) for (int i = 0; i < dead.Count; i++) _states.Remove(dead[i]);
        }
    }

    // Throttles mirror reflection updates: skip the whole camera render when the mirror is far,
    // small on screen, or the camera barely moved. A skipped frame keeps the previous reflection.
    [HarmonyPatch(typeof(MirrorReflection), "OnWillRenderObject")]
    public class MirrorReflection_OnWillRenderObject_Patch {
        /// <summary>
        /// One-shot flag so a repeating exception in the prefix logs once.
        /// </summary>
        private static bool _warned;

        // Returns false to skip MirrorReflection.RenderMirror for this camera.
        private static bool Prefix(MirrorReflection __instance) {
            // Per-camera gate. Any exception leaves the original method running, so a failure
            // degrades to vanilla rendering.
            try {
                // Patches stay installed when disabled at runtime. This check is what makes them
                // behave as vanilla.
                if (!Plugin.EffectiveEnabled) return true;

                Camera cam = Camera.current;
                // Camera.current can be null outside a camera render. In that case nothing is
                // decided and vanilla runs.
                if (cam == null) return true;
                // Never throttle our own reflection render.
                if (ReferenceEquals(cam, RenderMirror_Quality_Patch.renderingCamera)) return true;

                // Fetched only after the early exits, so states are created only for mirrors seen
                // by real camera renders.
                MirrorState st = MirrorStateStore.Get(__instance);

                // Stereo slot: mono / left / right track independent update and motion state.
                int slot = 0;
                // stereoTargetEye None falls into slot 0 together with mono cameras. A camera that
                // targets both eyes draws them one after the other, so the eye being drawn decides.
                if (cam.stereoEnabled) {
                    // Example: a Both-eye camera drawing the right eye uses slot 2, so each eye
                    // keeps its own timer and baseline pose and one eye's update cannot suppress
                    // the other's.
                    var eye = cam.stereoTargetEye;
                    if (eye == StereoTargetEyeMask.Left) slot = 1;
                    else if (eye == StereoTargetEyeMask.Right) slot = 2;
                    else if (eye == StereoTargetEyeMask.Both) slot = cam.stereoActiveEye == Camera.MonoOrStereoscopicEye.Right ? 2 : 1;
                }
                // Read before the slot is marked rendered further down, so it reflects only
                // earlier frames.
                bool firstOfEye = !st.rendered[slot];

                Vector3 camPos = cam.transform.position;
                Quaternion camRot = cam.transform.rotation;

                // The first render for an eye is never skipped. After that, the comparison
                // baseline is the camera pose recorded at the last reflection render. It is
                // never updated on a skipped frame, so slow camera motion accumulates against
                // a stable baseline and eventually triggers a refresh. If the baseline is
                // missing, the camera counts as moving and the time throttle does not apply.
                bool camStationary = false;
                if (!firstOfEye) {
                    if (!st.poseValid[slot]) {
                        camStationary = false;
                    } else {
                        // Position is compared squared to avoid a square root. Rotation uses the
                        // angle between the current rotation and the baseline rotation.
                        float posMoved2 = (camPos - st.lastCamPos[slot]).sqrMagnitude;
                        float posThr = Plugin.cfgMovePosThreshold.Value;
                        float angMoved = Quaternion.Angle(camRot, st.lastCamRot[slot]);
                        float rotThr = Plugin.cfgMoveRotThresholdDeg.Value;
                        // Stationary needs both bounds. With the defaults, moving 0.0004 units and
                        // turning 0.03 degrees is stationary. Moving 0.001 units is not, so the
                        // throttle step is skipped.
                        camStationary = (posMoved2 <= posThr * posThr) && (angMoved <= rotThr);
                    }

                    // Decision 1 - distance cull.
                    if (Plugin.cfgDistanceCullEnabled.Value && st.hasRenderer) {
                        float maxDist = Plugin.cfgMaxDistance.Value;
                        float dist = Vector3.Distance(camPos, __instance.transform.position);
                        // Hysteresis: with MaxDistance 100 a mirror is culled above 100 and
                        // resumes only at 90 or less. A camera hovering around 100 therefore does
                        // not flip the cull every frame.
                        if (!st.culledDistance) { if (dist > maxDist) st.culledDistance = true; }
                        else { if (dist <= maxDist * 0.9f) st.culledDistance = false; }
                        // A culled render keeps the texture from the last allowed render. The
                        // baseline pose and time are left unchanged.
                        if (st.culledDistance) return false;
                    } else st.culledDistance = false;

                    // Decision 2 - screen coverage cull.
                    if (Plugin.cfgScreenCullEnabled.Value && st.hasRenderer && !cam.orthographic) {
                        float minFrac = Plugin.cfgMinScreenFraction.Value;
                        if (minFrac > 0f) {
                            // The bounding sphere of the world-space renderer bounds stands in for
                            // the mirror's extent.
                            var b = st.renderer.bounds;
                            float radius = b.extents.magnitude;
                            float dist = Vector3.Distance(camPos, b.center);
                            float frac = 1f;
                            // A camera inside that sphere keeps frac = 1, so a mirror the camera
                            // is within is never screen-culled.
                            if (dist > radius) {
                                float half = cam.fieldOfView * Mathf.Deg2Rad * 0.5f;
                                float tanHalf = Mathf.Tan(half);
                                // Projected sphere diameter over screen height, 2r /
                                // (2·d·tan(fov/2)). Example: radius 0.5, distance 10, 60° FOV
                                // gives 0.05 / 0.577 ≈ 0.087, about 8.7% of the height.
                                if (tanHalf > 0.0001f) frac = (radius / dist) / tanHalf; // screen height fraction
                            }
                            // Enter below minFrac, leave only at 1.5× it. With the default 0.01 a
                            // mirror is culled under 1% and resumes at 1.5% or more.
                            if (!st.culledScreen) { if (frac < minFrac) st.culledScreen = true; }
                            else { if (frac >= minFrac * 1.5f) st.culledScreen = false; }
                            if (st.culledScreen) return false;
                        }
                    } else st.culledScreen = false;

                    // Decision 3 - time throttle, only while the camera is stationary.
                    if (camStationary && Plugin.cfgThrottleEnabled.Value) {
                        float intervalMs = Plugin.cfgMinUpdateIntervalMs.Value;
                        // An interval of 0 disables the time throttle, so every stationary frame
                        // renders.
                        if (intervalMs > 0f) {
                            float intervalSec = intervalMs * 0.001f;
                            // Unscaled time, so a paused or slowed timescale does not stretch the
                            // real interval between updates.
                            if (Time.unscaledTime - st.lastRenderTime[slot] < intervalSec) return false;
                        }
                    }
                }

                // Allow this render and record the new baseline pose. Motion is always
                // measured against the last render's recorded pose, not the last measured
                // pose, so a slow continuous motion cannot slip through unnoticed.
                st.rendered[slot] = true;
                // Example: last render at 10.000 s with a 33 ms interval. A stationary frame at
                // 10.020 s is skipped, and one at 10.040 s renders and becomes the new baseline.
                st.lastRenderTime[slot] = Time.unscaledTime;
                st.lastCamPos[slot] = camPos;
                st.lastCamRot[slot] = camRot;
                st.poseValid[slot] = true;

                // Pruning is counted only on allowed renders, so skipped frames do not advance the
                // prune cadence.
                MirrorStateStore.MaybePrune();
                return true;
            } catch (Exception e) {
                if (Plugin.Log != null && !_warned) {
                    _warned = true;
                    Plugin.Log.LogWarning("MirrorReflection.OnWillRenderObject Prefix threw (leaving vanilla): " + e);
                }
                // Returning true runs the original method.
                return true;
            }
        }
    }

    // Caps MSAA on the reflection render textures right after VaM creates them
    // (MirrorReflection.CreateMirrorObjects). Lowering the cap on an existing texture is not
    // allowed by Unity, so cap at creation. Reflection resolution is untouched.
    // Existing textures can be rebuilt via Plugin.RebuildReflectionTextures() for live changes.
    [HarmonyPatch(typeof(MirrorReflection), "CreateMirrorObjects")]
    public class CreateMirrorObjects_MSAA_Patch {
        /// <summary>
        /// One-shot flag for the postfix's warning.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Runs after the original CreateMirrorObjects, so the left and right texture fields
        /// already hold whatever that call left there.
        /// </summary>
        private static void Postfix(MirrorReflection __instance) {
            try {
                if (!Plugin.EffectiveEnabled) return;
                int cap = Plugin.cfgReflMaxAA.Value;
                // A cap of 0 means the reflection MSAA setting is left as is.
                if (cap <= 0) return;
                var t = Traverse.Create(__instance);
                // Both eye textures are capped. An absent one is ignored by CapAA.
                CapAA(t.Field("m_ReflectionTextureLeft").GetValue<RenderTexture>(), cap);
                CapAA(t.Field("m_ReflectionTextureRight").GetValue<RenderTexture>(), cap);
            } catch (Exception e) {
                if (Plugin.Log != null && !_warned) {
                    _warned = true;
                    Plugin.Log.LogWarning("CreateMirrorObjects MSAA Postfix threw (leaving vanilla): " + e);
                }
            }
        }

        private static void CapAA(RenderTexture rt, int cap) {
            if (rt == null) return;
            // Only lowers, never raises. Example: 8 samples with cap 2 becomes 2, and a texture at
            // 1 stays 1.
            if (rt.antiAliasing > cap) rt.antiAliasing = cap;
        }
    }
}
