// Stand-in for the offscreen optimizer plug-in (org.vam.offscreenoptimizer, 1.x) that the mirror
// plug-in merges its panel into: only the members that VooIntegration binds, its own overlay key and
// its own plain two-tab panel.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace OffscreenOptimizer
{
    [BepInPlugin("org.vam.offscreenoptimizer", "VaM Offscreen Optimizer", "1.4.0")]
    public class OptimizerPlugin : BaseUnityPlugin
    {
        public const string TabOffscreen = "offscreen";
        public const string TabInterface = "interface";

        private string _uiTabKey = TabOffscreen;
        private float _uiScale = 1f;
        private float _uiOpacity = 0.94f;
        // True while a text field has focus, so typed keys are not hotkeys.
        private bool _uiTyping = false;
        private bool _showOverlay;
        private ConfigEntry<bool> _cfgShowOverlay;
        private ConfigEntry<string> _cfgOverlayKey;
        private ConfigEntry<string> _cfgLang;
        private float _uiFps;
        private string _uiLang;

        private void Awake()
        {
            _cfgShowOverlay = Config.Bind("UI", "ShowOverlay", true, "Allow the settings overlay.");
            _cfgOverlayKey = Config.Bind("UI", "OverlayKey", "F8", "Key that shows or hides the overlay (KeyCode name).");
            _cfgLang = Config.Bind("UI", "Language", "en", "Overlay language: en or ru.");
            _uiLang = _cfgLang.Value;
        }

        private void Update()
        {
            _uiFps = 1f / Mathf.Max(Time.unscaledDeltaTime, 0.00001f);
            KeyCode key;
            if (_cfgShowOverlay.Value && !_uiTyping && Enum.TryParse(_cfgOverlayKey.Value, true, out key) && Input.GetKeyDown(key))
                _showOverlay = !_showOverlay;
        }

        private void OnGUI()
        {
            if (_showOverlay) DrawUiPanel(new Rect(20f, 20f, 660f * _uiScale, 560f * _uiScale));
        }

        private string TabLabel(string key)
        {
            if (key == TabOffscreen) return _uiLang == "ru" ? "Вне экрана" : "Offscreen";
            return _uiLang == "ru" ? "Интерфейс" : "Interface";
        }

        private void DrawOffscreenTab(Rect body)
        {
            GUILayout.BeginArea(body);
            GUILayout.Label(TabLabel(TabOffscreen) + ": culling settings", GUI.skin.label);
            GUILayout.EndArea();
        }

        private void DrawInterfaceTab(Rect body)
        {
            GUILayout.BeginArea(body);
            GUILayout.Label(TabLabel(TabInterface) + ": opacity " + _uiOpacity, GUI.skin.label);
            GUILayout.EndArea();
        }

        // The stand-in's panel stays where it is drawn.
        private void HandleUiDrag(Rect panel, Rect header, Rect close) { }

        // Its own body: title, close button and its two tabs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawUiPanel(Rect panel)
        {
            Rect header = new Rect(panel.x, panel.y, panel.width, 30f * _uiScale);
            Rect close = new Rect(header.xMax - 28f, header.y + 4f, 22f, 22f);
            GUI.Label(new Rect(header.x + 10f, header.y + 5f, header.width - 40f, 20f), "Offscreen Optimizer", GUI.skin.label);
            if (GUI.Button(close, "×", GUI.skin.label)) { _showOverlay = false; PersistUiNow(); }
            int tab = GUILayout.Toolbar(_uiTabKey == TabInterface ? 1 : 0, new[] { TabLabel(TabOffscreen), TabLabel(TabInterface) }, GUI.skin.label);
            _uiTabKey = tab == 1 ? TabInterface : TabOffscreen;
            Rect body = new Rect(panel.x + 8f, header.yMax + 36f, panel.width - 16f, panel.yMax - header.yMax - 44f);
            if (tab == 0) DrawOffscreenTab(body);
            else DrawInterfaceTab(body);
            HandleUiDrag(panel, header, close);
        }

        // Saves the overlay's language with its settings.
        private void PersistUiNow()
        {
            _cfgLang.Value = _uiLang;
            Config.Save();
        }

        private void SetUiLanguage(string lang) { _uiLang = lang; }
    }
}
