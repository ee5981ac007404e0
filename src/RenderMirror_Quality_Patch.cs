using System;
using HarmonyLib;
using UnityEngine;

namespace LiteMirrors
{
    // COST patch. Brackets MirrorReflection.RenderMirror: the prefix lowers the global quality settings
    // (shadows -> Off when enabled, pixelLightCount and lodBias from config) for the duration of the call,
    // and the postfix restores the saved values.
    //
    // If the prefix throws, the failure is logged once and the reflection still renders normally.
    //
    // Restore discipline: the postfix restores whenever the prefix saved the settings.
    [HarmonyPatch(typeof(MirrorReflection), "RenderMirror")]
    public class RenderMirror_Quality_Patch
    {
        internal static Camera renderingCamera;

        // Per-call save state, carried Prefix -> Postfix.
        private struct QState
        {
            public bool lowered;
            public ShadowQuality savedShadows;
            public int savedPixelLights;
            public float savedLodBias;
        }

        private static bool _warnedLower;
        private static bool _warnedRestore;

        static void Prefix(Camera __0, ref QState __state)
        {
            // Recorded before the enable checks, so it tracks the current camera on every call,
            // even when lowering is disabled.
            renderingCamera = __0;
            // Harmony hands this same state to the postfix. It stays false on early return, so the
            // postfix leaves the settings untouched.
            __state.lowered = false;
            try
            {
                if (!Plugin.EffectiveEnabled || !Plugin.cfgCostEnabled.Value) return;
                // All three values are saved before anything is lowered. The postfix restores all
                // three even when the shadows option is off.
                __state.savedShadows = QualitySettings.shadows;
                __state.savedPixelLights = QualitySettings.pixelLightCount;
                __state.savedLodBias = QualitySettings.lodBias;
                // Set before any setting is changed, so if a later assignment throws, the postfix
                // still writes back all three saved values.
                __state.lowered = true;
                if (Plugin.cfgCostShadows.Value) QualitySettings.shadows = ShadowQuality.Disable;
                QualitySettings.pixelLightCount = Plugin.cfgCostPixelLights.Value;
                QualitySettings.lodBias = Plugin.cfgCostLodBias.Value;
            }
            catch (Exception ex)
            {
                // The flag limits this to one warning per session, however many frames fail.
                if (Plugin.Log != null && !_warnedLower) { _warnedLower = true; Plugin.Log.LogWarning("RenderMirror Prefix threw (will still restore): " + ex); }
            }
        }

        static void Postfix(QState __state)
        {
            if (!__state.lowered) return;
            try
            {
                QualitySettings.shadows = __state.savedShadows;
                QualitySettings.pixelLightCount = __state.savedPixelLights;
                QualitySettings.lodBias = __state.savedLodBias;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null && !_warnedRestore) { _warnedRestore = true; Plugin.Log.LogWarning("RenderMirror Postfix restore threw: " + ex); }
            }
        }
    }
}
