/*
 * Drives the standalone panel: opens it with F8, clicks controls found by their text in the gui
 * dump, and checks both the live effect in frame reports and what lands in the settings file.
 * Edits apply at once but are saved after a delay, on quit or, for reset, right away. Steppers
 * clamp at their ends or scale by a factor, and the panel is held on screen when placed or
 * dragged.
 */
using Xunit;

namespace Tests
{
    public class PanelTests
    {
        /// <summary>
        /// With no settings, an empty file is still written, so Cfg reads "" until the plug-in
        /// saves.
        /// </summary>
        private static Game Open(params string[] settings)
        {
            var g = new Game(Game.Settings(settings));
            g.Send("key F8\nframe");
            return g;
        }

        [Fact]
        public void Panel_key_opens_and_closes_the_panel_with_the_status_and_fps()
        {
            var g = new Game();
            // Sixty frames are drawn before the dump, and the panel then shows 60 FPS.
            string shown = g.Send("frame 59\nkey F8\nframe\ngui");
            Assert.Contains("Label \"Lite Mirrors 1.0.1\"", shown);
            Assert.Contains(">ON<", shown);
            Assert.Contains("\"60 FPS\"", shown);
            // The status turns to OFF (hotkey) after F6.
            Assert.Contains(">OFF (hotkey)<", g.Send("key F6\nframe\ngui"));
            Assert.DoesNotContain("Lite Mirrors 1.0.1", g.Send("key F8\nframe\ngui"));
            Assert.Contains("Lite Mirrors 1.0.1", new Game(Game.Settings("Overlay.ShowOnStart = true")).Send("frame\ngui"));
        }

        [Fact]
        public void An_edit_applies_at_once_and_is_saved_half_a_second_after_the_last_one()
        {
            var g = Open();
            g.Click("Disable shadows");
            Assert.Contains("last shadows=Disable", g.Send("frame 2"));
            // The second plus raises the reflection's pixel light count to 2.
            g.Click("+", 1);
            Assert.Contains("pixelLights=2", g.Send("frame 2"));
            // After these 20 frames the save delay has not run out, so the file is still the empty
            // one Open wrote; after 20 more it is saved.
            g.Send("frame 20");
            Assert.Equal("", g.Cfg);
            g.Send("frame 20");
            Assert.Contains("DisableShadows = True", g.Cfg);
            Assert.Contains("PixelLightCount = 2", g.Cfg);
            // An edit made just before quit is still saved by the quit, so PixelLightCount reaches
            // 3.
            g.Click("+", 1);
            g.Quit();
            Assert.Contains("PixelLightCount = 3", g.Cfg);
        }

        [Fact]
        public void Changing_max_antialiasing_recreates_the_reflection_textures()
        {
            var g = Open();
            // The first plus is the MSAA cap; changing it rebuilds the existing textures, not just
            // new ones.
            g.Click("+", 0);
            string report = g.Send("frame 2");
            Assert.Contains("reflection textures recreated for MSAA cap 2x (2 RT, mirrors 1)", report);
            Assert.Contains("msaa=2", report);
        }

        [Fact]
        public void Language_button_switches_the_labels_to_russian_and_back_and_is_saved()
        {
            var g = Open();
            g.Click("EN");
            string ru = g.Send("frame\ngui");
            Assert.Contains("Button \"RU\"", ru);
            Assert.Contains("\"Общие\"", ru);
            // 40 frames are past the save delay, so the language is in the file.
            g.Send("frame 40");
            Assert.Contains("Language = ru", g.Cfg);
            g.Click("RU");
            Assert.Contains("\"General\"", g.Send("frame\ngui"));
        }

        [Fact]
        public void Close_button_closes_the_panel()
        {
            var g = Open();
            g.Click("×");
            Assert.DoesNotContain("Lite Mirrors 1.0.1", g.Send("frame\ngui"));
        }

        [Fact]
        public void Dragging_the_header_moves_the_panel_and_saves_custom_offsets()
        {
            // The panel starts at 10,510 (bottom left); its header is 30 px tall.
            var g = Open();
            // The press at 100,520 falls inside the 30 px header. The drag of +300,-220 moves the
            // panel to 310,290, and its title sits 10,5 further in, at 320,295.
            g.Send("mouse 100 520 down\nframe\nmouse 400 300 hold\nframe\nmouse 400 300 up\nframe");
            Assert.Contains("Label \"Lite Mirrors 1.0.1\" at 320,295", g.Send("frame\ngui"));
            g.Send("frame 40");
            Assert.Contains("Position = Custom", g.Cfg);
            Assert.Contains("OffsetX = 310", g.Cfg);
            Assert.Contains("OffsetY = 290", g.Cfg);
        }

        [Fact]
        public void Reset_restores_every_setting_and_saves_at_once()
        {
            // The edits are a non-default LOD bias of 1.5, shadows off and Russian. Because the
            // language is now Russian, the reset button is found by its Russian text.
            var g = Open("ReflectionCost.LodBias = 1.5");
            g.Click("Disable shadows");
            g.Click("EN");
            string report = g.Click("Сбросить все настройки по умолчанию");
            Assert.Contains("settings reset to defaults", report);
            Assert.Contains("DisableShadows = False", g.Cfg);
            // The reset is saved without the usual delay, with LodBias at its default of 0.6 and
            // the language back to English.
            Assert.Contains("LodBias = 0.6", g.Cfg);
            Assert.Contains("Language = en", g.Cfg);
        }

        [Fact]
        public void Plugin_button_acts_as_the_hotkey_and_the_master_switch_removes_and_restores_the_patches()
        {
            var g = Open();
            // The panel button logs the same messages as the F6 hotkey.
            Assert.Contains("optimizer disabled by hotkey", g.Click("Disable plugin"));
            Assert.Contains("optimizer enabled by hotkey", g.Click("Enable plugin"));
            // Unticking the master switch removes the patches, so the mirror renders every frame
            // at full quality.
            Assert.Contains("disabled by config, patches removed", g.Click("Enabled (master switch)"));
            Assert.Contains(">OFF (config)<", g.Send("frame\ngui"));
            string vanilla = g.Send("frame 4");
            Assert.Equal(4, Game.Renders(vanilla));
            Assert.Contains("last shadows=All pixelLights=4 lodBias=1", vanilla);
            // Ticking it again reapplies the patches, and the throttle is back at 2 renders in 4
            // frames.
            Assert.Contains("mirror optimizer active", g.Click("Enabled (master switch)"));
            Assert.Equal(2, Game.Renders(g.Send("frame 4")));
        }

        // Rules the panel rests on.

        [Fact]
        public void Steppers_step_and_stop_at_their_ends()
        {
            var g = Open("ReflectionCost.PixelLightCount = 8");
            // Two minuses take the MSAA cap to 0 and stop there. Pixel lights start at the top
            // value of 8, so their plus does nothing. The LOD bias steps from 0.6 by 0.01.
            g.Click("−", 0);
            g.Click("−", 0);
            g.Click("+", 1);
            g.Click("+", 2);
            g.Quit();
            Assert.Contains("MaxAntiAliasing = 0", g.Cfg);
            Assert.Contains("PixelLightCount = 8", g.Cfg);
            Assert.Contains("LodBias = 0.61", g.Cfg);
        }

        [Fact]
        public void Log_scale_steppers_move_by_a_factor()
        {
            var g = Open();
            // These steppers scale instead of adding: one minus takes MaxDistance from 100 to 63,
            // about a factor of 1.59.
            g.Click("+", 4);
            g.Click("−", 6);
            g.Quit();
            Assert.Contains("CameraMovePositionThreshold = 0.00089", g.Cfg);
            Assert.Contains("MaxDistance = 63", g.Cfg);
        }

        [Fact]
        public void Panel_is_kept_on_screen()
        {
            // An offset of 4000 from the right edge is clamped, leaving the title at 10,15, i.e.
            // the panel at 0,10.
            Assert.Contains("Label \"Lite Mirrors 1.0.1\" at 10,15", Open("Overlay.Position = TopRight", "Overlay.OffsetX = 4000").Send("gui"));
            var g = Open();
            // A drag by +1800,+555 would put the panel at 1810,1065; it is clamped to 1260,520,
            // and that clamped spot is what gets saved.
            g.Send("mouse 100 520 down\nframe\nmouse 1900 1075 hold\nframe\nmouse 1900 1075 up\nframe");
            g.Quit();
            Assert.Contains("OffsetX = 1260", g.Cfg);
            Assert.Contains("OffsetY = 520", g.Cfg);
        }
    }
}
