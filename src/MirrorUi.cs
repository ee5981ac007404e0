/*
 * Renders the plugin's settings panel with Unity's immediate-mode GUI, and every control writes
 * straight into the plugin's ConfigEntry values, calling Plugin.MarkUiDirty when a value changes.
 * Draw builds a scaled, draggable, semi-transparent window with a header (title, language switch,
 * FPS, close) and a scrolling body. DrawTabBody draws only the scrolling body into a rectangle the
 * caller gives, with no header, dragging or scrollbar swap. Styles and textures are built lazily
 * by EnsureStyles and rebuilt when the scale changes. Draw swaps the shared skin's scrollbar
 * styles for flat ones and restores them in a finally block. The scroll position and drag state
 * are static and shared by both entry points.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace LiteMirrors
{
    /// <summary>
    /// All state is static, so there is only one panel. Every method here issues GUI or GUILayout
    /// calls and so must run from an OnGUI pass.
    /// </summary>
    internal static class MirrorUi
    {
        /// <summary>
        /// Used by both Draw and DrawTabBody, so the scroll position carries over between the full
        /// window and the tab body.
        /// </summary>
        private static Vector2 _scroll = Vector2.zero;
        /// <summary>
        /// True from a left-button press on the header until the button is released. While it is
        /// set, ComputeUiRect uses _dragPos in place of the configured anchor.
        /// </summary>
        private static bool _dragging = false;
        /// <summary>
        /// The panel's top-left corner in GUI coordinates (origin at top-left) while a drag is in
        /// progress.
        /// </summary>
        private static Vector2 _dragPos = Vector2.zero;
        /// <summary>
        /// The offset from the panel corner to the mouse at the moment of the press, kept so the
        /// panel does not jump to put its corner under the cursor.
        /// </summary>
        private static Vector2 _dragDelta = Vector2.zero;

        // Dark flat theme: every control uses the same border/fill/selection language.
        private static GUIStyle _titleStyle;
        private static GUIStyle _textStyle;
        private static GUIStyle _smallStyle;
        private static GUIStyle _sectionStyle;
        private static GUIStyle _rightStyle;
        private static GUIStyle _tabStyle;
        private static GUIStyle _buttonStyle;
        private static GUIStyle _smallButtonStyle;
        private static GUIStyle _stepStyle;
        private static GUIStyle _sliderStyle;
        private static GUIStyle _thumbStyle;

        // Flat toggle style: draws the same flat field + blue ON state as the buttons.
        private static GUIStyle _toggleStyle;

        // Flat scrollbars, replacing the skin's stock light arrow buttons that clash with the dark UI.
        private static GUIStyle _scrollVTrack;
        private static GUIStyle _scrollVThumb;
        private static GUIStyle _scrollVUp;
        private static GUIStyle _scrollVDown;
        private static GUIStyle _scrollHTrack;
        private static GUIStyle _scrollHThumb;
        private static GUIStyle _scrollHLeft;
        private static GUIStyle _scrollHRight;

        /// <summary>
        /// The skin's own scrollbar styles, held only between PatchScrollbars and UnpatchScrollbars
        /// and null the rest of the time.
        /// </summary>
        private static GUIStyle _savedScrollVTrack;
        private static GUIStyle _savedScrollVThumb;
        private static GUIStyle _savedScrollVUp;
        private static GUIStyle _savedScrollVDown;
        private static GUIStyle _savedScrollHTrack;
        private static GUIStyle _savedScrollHThumb;
        private static GUIStyle _savedScrollHLeft;
        private static GUIStyle _savedScrollHRight;
        /// <summary>
        /// Stops a second PatchScrollbars call from overwriting the saved originals with the flat
        /// styles already installed.
        /// </summary>
        private static bool _scrollPatched = false;

        private static bool _stylesReady = false;
        /// <summary>
        /// Multiplier used by S and F. Draw loads it from the config each frame as is, while
        /// PrepareExternalScale clamps it to 0.8–2.0.
        /// </summary>
        private static float _scale = 1.0f;
        /// <summary>
        /// The scale the current styles were built at. When it differs from _scale by 0.001 or
        /// more, EnsureStyles rebuilds every style.
        /// </summary>
        private static float _styleScale = -1.0f;
        /// <summary>
        /// Textures are created once and reused across scale changes, because the 1px style borders
        /// let them stretch to any size.
        /// </summary>
        private static Texture2D _btnNormalTex;
        private static Texture2D _btnHoverTex;
        private static Texture2D _btnActiveTex;
        private static Texture2D _fieldNormalTex;
        private static Texture2D _fieldHoverTex;
        private static Texture2D _trackTex;
        private static Texture2D _thumbTex;
        private static Texture2D _scrollTrackTex;
        private static Texture2D _scrollThumbTex;

        /// <summary>
        /// Lets other code draw with the same look. Each read first makes sure the styles match the
        /// current _scale.
        /// </summary>
        internal static GUIStyle TitleStyle { get { EnsureStyles(); return _titleStyle; } }
        internal static GUIStyle TabStyle { get { EnsureStyles(); return _tabStyle; } }
        internal static GUIStyle SmallButtonStyle { get { EnsureStyles(); return _smallButtonStyle; } }
        internal static GUIStyle RightStyle { get { EnsureStyles(); return _rightStyle; } }

        /// <summary>
        /// Scales a layout size, e.g. S(30) at scale 1.5 gives 45 px for the header height.
        /// </summary>
        private static float S(float px) { return px * _scale; }
        /// <summary>
        /// Font sizes are rounded and then clamped to 9–44, e.g. F(11) at scale 0.8 gives 8.8,
        /// which rounds to 9, and F(14) at scale 2 gives 28.
        /// </summary>
        private static int F(int px) { return Mathf.Clamp(Mathf.RoundToInt(px * _scale), 9, 44); }

        /// <summary>
        /// Falls back to English when the config entry is null or holds any value other than "ru".
        /// Because it reads the config on each call, a language switch shows on the next repaint.
        /// </summary>
        internal static string Tr(string en, string ru)
        {
            return (Plugin.cfgUiLang != null && Plugin.cfgUiLang.Value == "ru") ? ru : en;
        }

        /// <summary>
        /// Sets the scale for a host that calls DrawTabBody without Draw, e.g. 2.5 becomes 2.0.
        /// Draw overwrites this value from the config on every call.
        /// </summary>
        internal static void PrepareExternalScale(float scale)
        {
            _scale = Mathf.Clamp(scale, 0.8f, 2.0f);
        }

        /// <summary>
        /// The order matters: the scale comes first, then the styles are built from the
        /// still-unpatched skin, then the scrollbars are patched. The finally block puts the shared
        /// skin back even if drawing throws, so other GUI code never sees the flat scrollbars.
        /// </summary>
        internal static void Draw()
        {
            _scale = Plugin.cfgUiScale.Value;
            EnsureStyles();
            PatchScrollbars();
            try
            {
                Rect rect = ComputeUiRect();

                Color prev = GUI.color;
                // The background alpha comes from the opacity setting. The header below is drawn
                // 0.04 more opaque, capped at 1.
                GUI.color = new Color(0.055f, 0.062f, 0.075f, Plugin.cfgUiOpacity.Value);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);

                Rect header = new Rect(rect.x, rect.y, rect.width, S(30));
                GUI.color = new Color(0.085f, 0.095f, 0.112f, Mathf.Min(1f, Plugin.cfgUiOpacity.Value + 0.04f));
                GUI.DrawTexture(header, Texture2D.whiteTexture);
                GUI.color = new Color(0.22f, 0.25f, 0.29f, 0.90f);
                // Draws a 1px separator along the bottom edge of the header.
                GUI.DrawTexture(new Rect(rect.x, header.yMax - 1, rect.width, 1), Texture2D.whiteTexture);
                // Puts back the caller's tint so the controls drawn afterwards are not coloured.
                GUI.color = prev;

                // Header items are placed from the right edge: the language button at 186, the FPS
                // label at 136 and the close button at 28 scaled px. The title width leaves 240 px
                // for them.
                Rect langRect = new Rect(header.xMax - S(186), header.y + S(4), S(40), S(22));
                Rect closeRect = new Rect(header.xMax - S(28), header.y + S(4), S(22), S(22));

                GUI.Label(new Rect(header.x + S(10), header.y + S(5), header.width - S(240), S(20)), Plugin.Name + " " + Plugin.Version, _titleStyle);
            bool isRu = Plugin.cfgUiLang.Value == "ru";
            // Flips between en and ru and marks the settings dirty. Labels switch language on the
            // next repaint, since Tr reads the config each time.
            if (GUI.Button(langRect, isRu ? "RU" : "EN", _smallButtonStyle))
            {
                Plugin.cfgUiLang.Value = isRu ? "en" : "ru";
                Plugin.MarkUiDirty();
            }
            // A rate at or below 1 shows "-- FPS". Invariant culture keeps the digits the same in
            // every locale.
            string fpsText = Plugin.fps > 1f ? Plugin.fps.ToString("0", CultureInfo.InvariantCulture) + " FPS" : "-- FPS";
            GUI.Label(new Rect(header.xMax - S(136), header.y + S(5), S(92), S(20)), fpsText, _rightStyle);
            if (GUI.Button(closeRect, "×", _smallButtonStyle)) Plugin.SetPanelVisible(false);

                // The body is inset 8 px on each side and starts 6 px below the header. The 20 px
                // taken from the height leaves 14 px free at the bottom.
                Rect area = new Rect(rect.x + S(8), header.yMax + S(6), rect.width - S(16), rect.yMax - header.yMax - S(20));
                GUILayout.BeginArea(area);
                // The second argument forces the vertical scrollbar to be shown at all times, so
                // the content width does not jump when the content grows.
                _scroll = GUILayout.BeginScrollView(_scroll, false, true);
                DrawContent();
                GUILayout.EndScrollView();
                GUILayout.EndArea();

                // Runs after the controls have been drawn. A new drag position takes effect
                // through ComputeUiRect on the next call.
                HandleDrag(rect, header, closeRect);
            }
            finally
            {
                UnpatchScrollbars();
            }
        }

        /// <summary>
        /// Draws the same content and shares _scroll with Draw, but does not patch the scrollbars,
        /// draw a header or handle dragging.
        /// </summary>
        internal static void DrawTabBody(Rect body)
        {
            EnsureStyles();
            GUILayout.BeginArea(body);
            _scroll = GUILayout.BeginScrollView(_scroll, false, true);
            DrawContent();
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// The status word follows a fixed priority: config switch off, then hotkey off, then patch
        /// not applied, and only after those ON. Rich-text colour tags rely on _textStyle having
        /// richText set.
        /// </summary>
        private static void DrawContent()
        {
            string live;
            if (!Plugin.cfgEnabled.Value) live = "<color=#FF6B6B>" + Tr("OFF (config)", "ВЫКЛ (конфиг)") + "</color>";
            else if (!Plugin.runtimeEnabled) live = "<color=#FFC864>" + Tr("OFF (hotkey)", "ВЫКЛ (клавиша)") + "</color>";
            else if (!Plugin.PatchApplied) live = "<color=#FF6B6B>" + Tr("NO PATCH", "НЕТ ПАТЧА") + "</color>";
            else live = "<color=#7CD37C>" + Tr("ON", "ВКЛ") + "</color>";
            GUILayout.Label(Tr("Lite Mirrors: ", "Lite Mirrors: ") + live, _textStyle);
            GUILayout.Space(S(6));

            // The label names the action the button will take, not the current state.
            string runtimeLabel = Plugin.runtimeEnabled ? Tr("Disable plugin", "Выключить плагин") : Tr("Enable plugin", "Включить плагин");
            if (GUILayout.Button(runtimeLabel, _buttonStyle, GUILayout.Height(S(24)))) Plugin.ToggleRuntime();

            Section(Tr("General", "Общие"));
            FlatToggle(Tr("Enabled (master switch)", "Включен (главный)"), Plugin.cfgEnabled, S(260));

            Section(Tr("Reflection", "Отражение"));
            // An integer stepper from 0 to 8. Per the hint below, 0 means no cap.
            IntStepperRow("MaxAntiAliasing", Plugin.cfgReflMaxAA, 0, 8);
            Hint(Tr("0 = keep VaM's 8x (no cap); reflection textures are re-created on change.", "0 = оставить 8x VaM (без ограничения); текстуры пересоздаются при смене."));

            Section(Tr("Reflection cost", "Стоимость отражения"));
            GUILayout.BeginHorizontal();
            FlatToggle(Tr("Enabled", "Включено"), Plugin.cfgCostEnabled, S(140));
            FlatToggle(Tr("Disable shadows", "Без теней"), Plugin.cfgCostShadows, S(170));
            GUILayout.EndHorizontal();
            IntStepperRow("PixelLightCount", Plugin.cfgCostPixelLights, 0, 8);
            // Linear mode snaps to a 0.01 grid. The decimals argument is used only in log mode.
            FloatStepperRow("LodBias", Plugin.cfgCostLodBias, 0.1f, 2.0f, 0.01f, "0.00", false, 2);

            Section(Tr("Throttle", "Ограничение частоты"));
            FlatToggle(Tr("Enabled", "Включено"), Plugin.cfgThrottleEnabled, S(140));
            // The quoted part of the custom format is a literal suffix, e.g. 33 shows as "33 ms".
            FloatStepperRow("MinUpdateIntervalMs", Plugin.cfgMinUpdateIntervalMs, 0f, 150f, 1f, "0\" ms\"", false, 0);
            // Log mode, because the range covers five orders of magnitude. A linear slider would
            // give the small values almost no travel.
            FloatStepperRow("MovePosThreshold", Plugin.cfgMovePosThreshold, 0.00001f, 1f, 0.00001f, "0.#####", true, 5);
            FloatStepperRow("MoveRotThresholdDeg", Plugin.cfgMoveRotThresholdDeg, 0.001f, 45f, 0.001f, "0.###", true, 3);
            Hint(Tr("Flicker limit is ~1px on screen: keep thresholds at or below the\n0.0005 / 0.05 defaults. Above that the moving reflection oscillates.", "Предел мерцания ~1px: держите пороги не выше значений\n0.0005 / 0.05. Иначе отражение дрожит при движении."));

            Section(Tr("Distance cull", "Отсечение по расстоянию"));
            FlatToggle(Tr("Enabled", "Включено"), Plugin.cfgDistanceCullEnabled, S(140));
            FloatStepperRow("MaxDistance", Plugin.cfgMaxDistance, 1f, 10000f, 10f, "0", true, 0);

            Section(Tr("Screen cull", "Отсечение по экрану"));
            FlatToggle(Tr("Enabled", "Включено"), Plugin.cfgScreenCullEnabled, S(140));
            // The % in the format multiplies by 100 for display, e.g. 0.005 shows as "0.5%". The
            // stored value stays a fraction.
            FloatStepperRow("MinScreenFraction", Plugin.cfgMinScreenFraction, 0f, 0.2f, 0.001f, "0.##%", false, 4);

            GUILayout.Space(S(8));
            GUILayout.Label(Tr("Hotkeys: ", "Клавиши: ") + Plugin.cfgPanelKey.Value +
                Tr(" — panel, ", " — панель, ") + Plugin.cfgToggleKey.Value +
                Tr(" — enable/disable plugin.", " — вкл/выкл плагина."), _smallStyle);
            GUILayout.Label(Tr("Edits apply instantly and are saved shortly after you stop.", "Изменения применяются сразу и сохраняются вскоре после остановки."), _smallStyle);
            GUILayout.Space(S(8));
            // The reset happens at once on click, with no confirmation step.
            if (GUILayout.Button(Tr("Reset all settings to defaults", "Сбросить все настройки по умолчанию"), _buttonStyle, GUILayout.Height(S(24)))) Plugin.ResetToDefaults();
            GUILayout.Space(S(4));
        }

        private static void Section(string name)
        {
            // A 10 px gap sets each section apart from the rows above it.
            GUILayout.Space(S(10));
            GUILayout.Label(name, _sectionStyle);
        }

        private static void Hint(string text)
        {
            GUILayout.Label(text, _smallStyle);
            GUILayout.Space(S(2));
        }

        private static void FlatToggle(string label, ConfigEntry<bool> entry, float width)
        {
            // The style has no check mark: the ON state shows as the blue selected fill. The
            // leading space keeps the text off the left border.
            bool result = GUILayout.Toggle(entry.Value, " " + label, _toggleStyle, GUILayout.Width(width));
            // Writes only when the state changed, so the dirty flag is not raised on every
            // repaint.
            if (result != entry.Value) { entry.Value = result; Plugin.MarkUiDirty(); }
        }

        /// <summary>
        /// Reuses the float stepper with step 1 and a 150 px slider, then rounds and clamps, e.g. a
        /// slider at 3.4 stores 3.
        /// </summary>
        private static void IntStepperRow(string label, ConfigEntry<int> entry, int min, int max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _textStyle, GUILayout.Width(S(146)));
            float slider = StepperSlider(entry.Value, min, max, 1f, 150f, "0", false, 0);
            GUILayout.EndHorizontal();
            // The clamp keeps the stored value inside min..max even if rounding lands outside it.
            int newVal = Mathf.Clamp(Mathf.RoundToInt(slider), min, max);
            if (newVal != entry.Value) { entry.Value = newVal; Plugin.MarkUiDirty(); }
        }

        private static void FloatStepperRow(string label, ConfigEntry<float> entry, float min, float max, float step, string fmt, bool logMode, int decimals)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _textStyle, GUILayout.Width(S(146)));
            float slider = StepperSlider(entry.Value, min, max, step, 150f, fmt, logMode, decimals);
            GUILayout.EndHorizontal();
            // A small tolerance keeps float noise from raising the dirty flag. A stored value that
            // is off the step grid is snapped and written back on the first draw, e.g. LodBias
            // 0.123 becomes 0.12.
            if (Mathf.Abs(slider - entry.Value) > 1e-7f) { entry.Value = slider; Plugin.MarkUiDirty(); }
        }

        /// <summary>
        /// Returns the new value for this frame. Log mode works on a 0..1 position t that is spread
        /// logarithmically between min and max, and linear mode works on the value itself.
        /// </summary>
        private static float StepperSlider(float value, float min, float max, float step, float sliderWidth, string fmt, bool logMode, int decimals)
        {
            if (logMode)
            {
                // Example for MovePosThreshold (1e-5..1): 0.0005 maps to t ≈ (ln 0.0005 − ln 1e-5)
                // / ln 1e5 ≈ 3.91 / 11.51 ≈ 0.34.
                float t = ValueToLogT(value, min, max);
                // Each button moves t by 0.05, one twentieth of the log range. Going on from the
                // example, "+" gives t ≈ 0.39, and that maps back to ≈ 0.00089.
                if (GUILayout.Button("−", _stepStyle, GUILayout.Width(S(18)), GUILayout.Height(S(18)))) t = Mathf.Clamp01(t - 0.05f);
                float t2 = GUILayout.HorizontalSlider(t, 0f, 1f, _sliderStyle, _thumbStyle, GUILayout.Width(S(sliderWidth)), GUILayout.Height(S(18)));
                if (GUILayout.Button("+", _stepStyle, GUILayout.Width(S(18)), GUILayout.Height(S(18)))) t2 = Mathf.Clamp01(t2 + 0.05f);
                // Rounding to the row's decimals can land just outside the range, so the value is
                // clamped again below.
                float result = RoundTo(LogTToValue(t2, min, max), decimals);
                if (result < min) result = min;
                if (result > max) result = max;
                GUILayout.Label(result.ToString(fmt, CultureInfo.InvariantCulture), _smallStyle, GUILayout.Width(S(44)));
                return result;
            }

            // "−" changes the value before the slider is drawn and "+" changes the slider's output
            // after it, so a button click still ends up in the returned value.
            if (GUILayout.Button("−", _stepStyle, GUILayout.Width(S(18)), GUILayout.Height(S(18)))) value = Mathf.Clamp(value - step, min, max);
            float slider = GUILayout.HorizontalSlider(value, min, max, _sliderStyle, _thumbStyle, GUILayout.Width(S(sliderWidth)), GUILayout.Height(S(18)));
            if (GUILayout.Button("+", _stepStyle, GUILayout.Width(S(18)), GUILayout.Height(S(18)))) slider = Mathf.Clamp(slider + step, min, max);
            // Snaps to the step grid, e.g. step 0.01 turns 0.1234 into 0.12. A step of 0 or less
            // skips snapping.
            if (step > 0f) slider = Mathf.Round(slider / step) * step;
            slider = Mathf.Clamp(slider, min, max);
            GUILayout.Label(slider.ToString(fmt, CultureInfo.InvariantCulture), _smallStyle, GUILayout.Width(S(44)));
            return slider;
        }

        /// <summary>
        /// Needs min &gt; 0, because the log of 0 is not finite, and only the log-mode rows (which
        /// have positive minimums) call it. Values below min are treated as min and the result is
        /// clamped to 0..1.
        /// </summary>
        private static float ValueToLogT(float v, float min, float max)
        {
            float lo = Mathf.Log(min), hi = Mathf.Log(max);
            float lv = Mathf.Log(Mathf.Max(v, min));
            return Mathf.Clamp01((lv - lo) / (hi - lo));
        }

        /// <summary>
        /// The inverse of ValueToLogT: it interpolates in log space and exponentiates, so t=0 gives
        /// min and t=1 gives max.
        /// </summary>
        private static float LogTToValue(float t, float min, float max)
        {
            float lo = Mathf.Log(min), hi = Mathf.Log(max);
            return Mathf.Exp(Mathf.Lerp(lo, hi, Mathf.Clamp01(t)));
        }

        /// <summary>
        /// Rounds to the given number of decimal places, e.g. (0.000889, 5) gives 0.00089. Zero or
        /// negative decimals round to a whole number.
        /// </summary>
        private static float RoundTo(float v, int decimals)
        {
            if (decimals <= 0) return Mathf.Round(v);
            float m = Mathf.Pow(10f, decimals);
            return Mathf.Round(v * m) / m;
        }

        /// <summary>
        /// Width is at least S(400). Height is kept between S(320) and 96% of the screen height.
        /// The configured size is scaled, but the offsets are not.
        /// </summary>
        private static Rect ComputeUiRect()
        {
            float width = Mathf.Max(S(400), Plugin.cfgUiWidth.Value * _scale);
            float height = Mathf.Clamp(Plugin.cfgUiHeight.Value * _scale, S(320), Screen.height * 0.96f);
            string pos = Plugin.cfgUiPosition.Value;
            float ox = Plugin.cfgUiOffsetX.Value;
            float oy = Plugin.cfgUiOffsetY.Value;
            float x;
            float y;
            // Offsets are measured inward from the chosen corner, e.g. TopRight on a 1920 px
            // screen with width 450 and offset 20 gives x = 1450. Any other value, including
            // "Custom", is treated as top-left.
            if (pos == "TopRight") { x = Screen.width - width - ox; y = oy; }
            else if (pos == "BottomLeft") { x = ox; y = Screen.height - height - oy; }
            else if (pos == "BottomRight") { x = Screen.width - width - ox; y = Screen.height - height - oy; }
            else { x = ox; y = oy; }
            // Keeps the panel on screen. When the panel is wider or taller than the screen, Max(0,
            // …) pins it to 0.
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - width));
            y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - height));
            // While dragging, the live drag position replaces the anchored one, clamped the same
            // way.
            if (_dragging) { x = Mathf.Clamp(_dragPos.x, 0f, Mathf.Max(0f, Screen.width - width)); y = Mathf.Clamp(_dragPos.y, 0f, Mathf.Max(0f, Screen.height - height)); }
            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// Polls Input instead of GUI events. Input.mousePosition has its origin at the
        /// bottom-left, so y is flipped to match GUI coordinates.
        /// </summary>
        private static void HandleDrag(Rect panel, Rect header, Rect closeRect)
        {
            Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (!_dragging)
            {
                // A press counts only on the header and outside the close button. The offset to
                // the corner is recorded so the grab point stays under the cursor.
                if (Input.GetMouseButtonDown(0) && header.Contains(m) && !closeRect.Contains(m))
                {
                    _dragging = true;
                    _dragDelta = m - new Vector2(panel.x, panel.y);
                    _dragPos = new Vector2(panel.x, panel.y);
                }
                return;
            }
            // While the button is held, the panel follows the mouse, clamped to the screen.
            if (Input.GetMouseButton(0))
            {
                _dragPos.x = Mathf.Clamp(m.x - _dragDelta.x, 0f, Mathf.Max(0f, Screen.width - panel.width));
                _dragPos.y = Mathf.Clamp(m.y - _dragDelta.y, 0f, Mathf.Max(0f, Screen.height - panel.height));
            }
            else
            {
                // On release the spot is saved as "Custom" with unscaled pixel offsets.
                // ComputeUiRect's default branch reads these back as x = ox, y = oy.
                _dragging = false;
                Plugin.cfgUiPosition.Value = "Custom";
                Plugin.cfgUiOffsetX.Value = _dragPos.x;
                Plugin.cfgUiOffsetY.Value = _dragPos.y;
                Plugin.MarkUiDirty();
            }
        }

        /// <summary>
        /// Every style is rebuilt from scratch because sizes are baked in at the current scale. It
        /// reads GUI.skin, so it must run inside OnGUI and, in Draw, before the scrollbars are
        /// patched.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_stylesReady && Mathf.Abs(_styleScale - _scale) < 0.001f) return;
            _stylesReady = true;
            _styleScale = _scale;
            // Textures are created only the first time, or if Unity has destroyed them.
            if (_btnNormalTex == null || _trackTex == null) CreateTextures();

            Color text = new Color(0.89f, 0.905f, 0.925f);
            Color subtle = new Color(0.63f, 0.67f, 0.72f);
            Color section = new Color(0.57f, 0.70f, 0.82f);

            // Copies of the skin label keep its font and only change size, colour and alignment.
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = F(14), fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.94f, 0.95f, 0.97f) }, alignment = TextAnchor.MiddleLeft };
            _titleStyle.padding = new RectOffset(0, 0, 0, 0);
            _textStyle = new GUIStyle(GUI.skin.label) { fontSize = F(12), richText = true, normal = { textColor = text } };
            _textStyle.padding = new RectOffset(0, 0, 0, 0);
            // Derived from _textStyle, so it inherits rich text and zero padding.
            _smallStyle = new GUIStyle(_textStyle) { fontSize = F(11), normal = { textColor = subtle } };
            _sectionStyle = new GUIStyle(_textStyle) { fontStyle = FontStyle.Bold, normal = { textColor = section } };
            _rightStyle = new GUIStyle(_smallStyle) { alignment = TextAnchor.MiddleRight };

            // The buttons share one set of textures and differ in font size, margins and padding.
            // The tab style also gets a fixed height.
            _tabStyle = FlatButtonStyle(_btnNormalTex, _btnHoverTex, _btnActiveTex, F(12));
            _tabStyle.margin = new RectOffset(0, 0, 0, 0);
            _tabStyle.fixedHeight = S(24);
            _buttonStyle = FlatButtonStyle(_btnNormalTex, _btnHoverTex, _btnActiveTex, F(12));
            _smallButtonStyle = FlatButtonStyle(_btnNormalTex, _btnHoverTex, _btnActiveTex, F(11));
            _stepStyle = FlatButtonStyle(_btnNormalTex, _btnHoverTex, _btnActiveTex, F(12));
            _stepStyle.fontStyle = FontStyle.Bold;
            _stepStyle.margin = new RectOffset(0, 0, 0, 0);
            _stepStyle.padding = new RectOffset(0, 0, 0, 0);

            // A fresh style with no skin defaults. The track texture's clear rows leave a thin
            // line across the middle of the slider's height.
            _sliderStyle = new GUIStyle();
            _sliderStyle.normal.background = _trackTex;
            _sliderStyle.fixedHeight = S(18);
            _sliderStyle.margin = new RectOffset(0, 0, 0, 0);
            _thumbStyle = new GUIStyle();
            _thumbStyle.normal.background = _thumbTex;
            _thumbStyle.hover.background = _thumbTex;
            _thumbStyle.active.background = _thumbTex;
            _thumbStyle.fixedWidth = S(9);
            _thumbStyle.fixedHeight = S(16);
            _thumbStyle.margin = new RectOffset(0, 0, 0, 0);

            // The OFF states use the dark field textures and the ON states use the blue selected
            // texture, so the whole field shows the state.
            _toggleStyle = new GUIStyle();
            _toggleStyle.normal.background = _fieldNormalTex;
            _toggleStyle.hover.background = _fieldHoverTex;
            _toggleStyle.focused.background = _fieldHoverTex;
            _toggleStyle.active.background = _fieldHoverTex;
            _toggleStyle.onNormal.background = _btnActiveTex;
            _toggleStyle.onHover.background = _btnActiveTex;
            _toggleStyle.onFocused.background = _btnActiveTex;
            _toggleStyle.onActive.background = _btnActiveTex;
            _toggleStyle.border = new RectOffset(1, 1, 1, 1);
            _toggleStyle.margin = new RectOffset(1, 1, 1, 1);
            _toggleStyle.padding = new RectOffset(8, 8, 3, 3);
            _toggleStyle.fontSize = F(12);
            _toggleStyle.alignment = TextAnchor.MiddleLeft;
            _toggleStyle.normal.textColor = text;
            _toggleStyle.hover.textColor = new Color(0.97f, 0.98f, 1f);
            _toggleStyle.onNormal.textColor = Color.white;
            _toggleStyle.onHover.textColor = Color.white;
            _toggleStyle.onActive.textColor = Color.white;
            _toggleStyle.onFocused.textColor = Color.white;

            // The skin's scrollbar styles are copied so they keep their sizes and margins, and
            // only the backgrounds are replaced. The arrow buttons get the track texture so they
            // blend into the track.
            _scrollVTrack = new GUIStyle(GUI.skin.verticalScrollbar);
            _scrollVTrack.normal.background = _scrollTrackTex; _scrollVTrack.hover.background = _scrollTrackTex;
            _scrollVTrack.active.background = _scrollTrackTex; _scrollVTrack.focused.background = _scrollTrackTex;
            _scrollVThumb = new GUIStyle(GUI.skin.verticalScrollbarThumb);
            _scrollVThumb.normal.background = _scrollThumbTex; _scrollVThumb.hover.background = _scrollThumbTex;
            _scrollVThumb.active.background = _scrollThumbTex; _scrollVThumb.focused.background = _scrollThumbTex;
            _scrollVUp = new GUIStyle(GUI.skin.verticalScrollbarUpButton);
            _scrollVUp.normal.background = _scrollTrackTex; _scrollVUp.hover.background = _scrollTrackTex;
            _scrollVUp.active.background = _scrollTrackTex; _scrollVUp.focused.background = _scrollTrackTex;
            _scrollVDown = new GUIStyle(GUI.skin.verticalScrollbarDownButton);
            _scrollVDown.normal.background = _scrollTrackTex; _scrollVDown.hover.background = _scrollTrackTex;
            _scrollVDown.active.background = _scrollTrackTex; _scrollVDown.focused.background = _scrollTrackTex;
            _scrollHTrack = new GUIStyle(GUI.skin.horizontalScrollbar);
            _scrollHTrack.normal.background = _scrollTrackTex; _scrollHTrack.hover.background = _scrollTrackTex;
            _scrollHTrack.active.background = _scrollTrackTex; _scrollHTrack.focused.background = _scrollTrackTex;
            _scrollHThumb = new GUIStyle(GUI.skin.horizontalScrollbarThumb);
            _scrollHThumb.normal.background = _scrollThumbTex; _scrollHThumb.hover.background = _scrollThumbTex;
            _scrollHThumb.active.background = _scrollThumbTex; _scrollHThumb.focused.background = _scrollThumbTex;
            _scrollHLeft = new GUIStyle(GUI.skin.horizontalScrollbarLeftButton);
            _scrollHLeft.normal.background = _scrollTrackTex; _scrollHLeft.hover.background = _scrollTrackTex;
            _scrollHLeft.active.background = _scrollTrackTex; _scrollHLeft.focused.background = _scrollTrackTex;
            _scrollHRight = new GUIStyle(GUI.skin.horizontalScrollbarRightButton);
            _scrollHRight.normal.background = _scrollTrackTex; _scrollHRight.hover.background = _scrollTrackTex;
            _scrollHRight.active.background = _scrollTrackTex; _scrollHRight.focused.background = _scrollTrackTex;
        }

        /// <summary>
        /// Saves whatever styles the skin holds now and installs the flat ones. Draw always pairs
        /// this with UnpatchScrollbars in its finally block.
        /// </summary>
        private static void PatchScrollbars()
        {
            if (_scrollPatched) return;
            _scrollPatched = true;
            GUISkin skin = GUI.skin;
            _savedScrollVTrack = skin.verticalScrollbar;
            _savedScrollVThumb = skin.verticalScrollbarThumb;
            _savedScrollVUp = skin.verticalScrollbarUpButton;
            _savedScrollVDown = skin.verticalScrollbarDownButton;
            _savedScrollHTrack = skin.horizontalScrollbar;
            _savedScrollHThumb = skin.horizontalScrollbarThumb;
            _savedScrollHLeft = skin.horizontalScrollbarLeftButton;
            _savedScrollHRight = skin.horizontalScrollbarRightButton;
            skin.verticalScrollbar = _scrollVTrack;
            skin.verticalScrollbarThumb = _scrollVThumb;
            skin.verticalScrollbarUpButton = _scrollVUp;
            skin.verticalScrollbarDownButton = _scrollVDown;
            skin.horizontalScrollbar = _scrollHTrack;
            skin.horizontalScrollbarThumb = _scrollHThumb;
            skin.horizontalScrollbarLeftButton = _scrollHLeft;
            skin.horizontalScrollbarRightButton = _scrollHRight;
        }

        private static void UnpatchScrollbars()
        {
            // Does nothing unless a patch is in place, so extra calls cannot write nulls into the
            // skin.
            if (!_scrollPatched) return;
            _scrollPatched = false;
            GUISkin skin = GUI.skin;
            skin.verticalScrollbar = _savedScrollVTrack;
            skin.verticalScrollbarThumb = _savedScrollVThumb;
            skin.verticalScrollbarUpButton = _savedScrollVUp;
            skin.verticalScrollbarDownButton = _savedScrollVDown;
            skin.horizontalScrollbar = _savedScrollHTrack;
            skin.horizontalScrollbarThumb = _savedScrollHThumb;
            skin.horizontalScrollbarLeftButton = _savedScrollHLeft;
            skin.horizontalScrollbarRightButton = _savedScrollHRight;
            // Clears the saved styles so only the patched window holds these references.
            _savedScrollVTrack = null;
            _savedScrollVThumb = null;
            _savedScrollVUp = null;
            _savedScrollVDown = null;
            _savedScrollHTrack = null;
            _savedScrollHThumb = null;
            _savedScrollHLeft = null;
            _savedScrollHRight = null;
        }

        /// <summary>
        /// The 1px border makes GUI stretch only the centre pixel of each 3x3 texture, keeping a
        /// crisp edge at any size. The on* states give the selected look to buttons used as tabs or
        /// toggles.
        /// </summary>
        private static GUIStyle FlatButtonStyle(Texture2D normal, Texture2D hover, Texture2D active, int fontSize)
        {
            GUIStyle s = new GUIStyle();
            s.normal.background = normal;
            s.hover.background = hover;
            s.active.background = active;
            s.focused.background = hover;
            s.onNormal.background = active;
            s.onHover.background = active;
            s.onActive.background = active;
            s.border = new RectOffset(1, 1, 1, 1);
            s.margin = new RectOffset(1, 1, 1, 1);
            s.padding = new RectOffset(8, 8, 3, 3);
            s.fontSize = fontSize;
            s.alignment = TextAnchor.MiddleCenter;
            Color off = new Color(0.82f, 0.85f, 0.89f);
            Color on = Color.white;
            s.normal.textColor = off;
            s.hover.textColor = new Color(0.97f, 0.98f, 1f);
            s.active.textColor = on;
            s.focused.textColor = on;
            s.onNormal.textColor = on;
            s.onHover.textColor = on;
            s.onActive.textColor = on;
            return s;
        }

        /// <summary>
        /// Flags keep these textures out of scene saving and unloading. Point filtering keeps the
        /// 1px edges sharp when stretched.
        /// </summary>
        private static void CreateTextures()
        {
            Color bg = new Color(0.115f, 0.130f, 0.150f, 1f);
            Color bgHover = new Color(0.170f, 0.190f, 0.220f, 1f);
            Color selected = new Color(0.200f, 0.340f, 0.500f, 1f);
            Color border = new Color(0.235f, 0.265f, 0.305f, 1f);
            Color borderHover = new Color(0.360f, 0.400f, 0.460f, 1f);
            Color borderSelected = new Color(0.360f, 0.550f, 0.750f, 1f);
            _btnNormalTex = MakeBoxTexture(bg, border);
            _btnHoverTex = MakeBoxTexture(bgHover, borderHover);
            _btnActiveTex = MakeBoxTexture(selected, borderSelected);
            _fieldNormalTex = MakeBoxTexture(new Color(0.075f, 0.085f, 0.100f, 1f), border);
            _fieldHoverTex = MakeBoxTexture(new Color(0.105f, 0.120f, 0.140f, 1f), borderHover);
            // A 1x16 texture where rows 6–9 are opaque and the rest are clear: a 4-pixel line
            // centred in 16, stretched to the slider height.
            _trackTex = new Texture2D(1, 16, TextureFormat.ARGB32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Color clear = new Color(0, 0, 0, 0);
            Color track = new Color(0.44f, 0.475f, 0.52f, 0.95f);
            for (int y = 0; y < 16; y++) _trackTex.SetPixel(0, y, (y >= 6 && y <= 9) ? track : clear);
            _trackTex.Apply();
            // A single solid pixel, stretched to the thumb's fixed 9x16 scaled size.
            _thumbTex = new Texture2D(1, 1, TextureFormat.ARGB32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };
            _thumbTex.SetPixel(0, 0, new Color(0.64f, 0.71f, 0.80f, 1f));
            _thumbTex.Apply();

            // Fill the whole 3x3 pixel map so arrow, thumb and track button states share the flat look.
            _scrollTrackTex = new Texture2D(3, 3, TextureFormat.ARGB32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Color trackBg = new Color(0.075f, 0.085f, 0.100f, 1f), trackB = new Color(0.170f, 0.190f, 0.220f, 1f);
            // Edge pixels take the border colour and only the centre pixel takes the fill.
            for (int y = 0; y < 3; y++) for (int x = 0; x < 3; x++)
                _scrollTrackTex.SetPixel(x, y, (x == 0 || y == 0 || x == 2 || y == 2) ? trackB : trackBg);
            _scrollTrackTex.Apply();
            _scrollThumbTex = new Texture2D(3, 3, TextureFormat.ARGB32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Color thumbBg = new Color(0.360f, 0.400f, 0.460f, 1f), thumbB = new Color(0.470f, 0.520f, 0.590f, 1f);
            for (int y = 0; y < 3; y++) for (int x = 0; x < 3; x++)
                _scrollThumbTex.SetPixel(x, y, (x == 0 || y == 0 || x == 2 || y == 2) ? thumbB : thumbBg);
            _scrollThumbTex.Apply();
        }

        /// <summary>
        /// Builds a 3x3 texture with a one-pixel frame around one fill pixel. With a 1px style
        /// border, that centre stretches as the fill colour.
        /// </summary>
        private static Texture2D MakeBoxTexture(Color fill, Color border)
        {
            Texture2D tex = new Texture2D(3, 3, TextureFormat.ARGB32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 3; y++) for (int x = 0; x < 3; x++) { bool edge = x == 0 || y == 0 || x == 2 || y == 2; tex.SetPixel(x, y, edge ? border : fill); }
            tex.Apply();
            return tex;
        }
    }
}
