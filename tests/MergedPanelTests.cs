/*
 * Runs the example with the offscreen optimizer present (--voo) and checks that the panel key
 * opens one combined window, with the mirror settings on its own tab. Language and close buttons
 * in that window act on both plug-ins. The mirror plug-in falls back to its own panel when the
 * optimizer's overlay is off, or when the optimizer is absent or never becomes ready. Controls are
 * found by their text in the gui dump and clicked through Game.Click.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class MergedPanelTests
    {
        [Fact]
        public void Panel_key_opens_one_merged_window_whose_third_tab_edits_the_mirror_settings()
        {
            var g = new Game(args: "--voo");
            Assert.Contains("UI merged into VaM Offscreen Optimizer 1.4.0", g.Log);
            string window = g.Send("key F8\nframe\ngui");
            Assert.Contains("Label \"VaM Optimizer 1.4.0\"", window);
            // The dump lists controls as index, kind and text, so this pins the order: the mirror
            // tab sits at index 6, right after the optimizer's two.
            Assert.Contains("Tab \"Offscreen\" = selected\n5 Tab \"Interface\"\n6 Tab \"Lite Mirrors\"\n", window);
            Assert.DoesNotContain("Lite Mirrors 1.0.1", window);
            // Switches to the mirror tab first; its checkbox is only in the dump while that tab is
            // shown.
            g.Click("Lite Mirrors");
            g.Click("Disable shadows");
            Assert.Contains("last shadows=Disable", g.Send("frame 2"));
            // The same key closes the combined window.
            Assert.DoesNotContain("VaM Optimizer", g.Send("key F8\nframe\ngui"));

            // The combined window follows the mirror plug-in's own panel key, here F7 instead of
            // F8.
            var ownKey = new Game(Game.Settings("Overlay.PanelKey = F7"), args: "--voo");
            Assert.Contains("Label \"VaM Optimizer 1.4.0\"", ownKey.Send("key F7\nframe\ngui"));
            Assert.DoesNotContain("VaM Optimizer", ownKey.Send("key F7\nframe\ngui"));
        }

        [Fact]
        public void Merged_language_button_switches_both_plugins_and_close_asks_the_optimizer_to_persist()
        {
            var g = new Game(args: "--voo");
            g.Send("key F8\nframe");
            g.Click("EN");
            string ru = g.Send("frame\ngui");
            Assert.Contains("Tab \"Вне экрана\"", ru);
            Assert.Contains("Tab \"Лайт Зеркала\"", ru);
            g.Click("×");
            Assert.DoesNotContain("VaM Optimizer", g.Send("frame\ngui"));
            // Closing writes the language into the optimizer's settings file at once; the mirror
            // plug-in's own file shows it only after quit.
            Assert.Contains("Language = ru", File.ReadAllText(Path.Combine(g.Folder, "BepInEx", "config", "org.vam.offscreenoptimizer.cfg")));
            g.Quit();
            Assert.Contains("Language = ru", g.Cfg);
        }

        [Fact]
        public void Without_the_optimizers_overlay_or_the_optimizer_the_own_panel_stays()
        {
            // With the optimizer's overlay turned off in its own settings, F8 shows the standalone
            // panel.
            var overlayOff = new Game(vooCfg: Game.Settings("UI.ShowOverlay = false"), args: "--voo");
            Assert.Contains("Label \"Lite Mirrors 1.0.1\"", overlayOff.Send("key F8\nframe\ngui"));
            Assert.Contains("VOO is not installed - standalone panel on F8", new Game().Log);

            // The optimizer's file is on disk, but without --voo it never loads, so the plug-in
            // waits for it.
            var notLoaded = new Game(pluginFile: "VaM.OffscreenOptimizer.dll");
            Assert.Contains("Offscreen Optimizer found on disk (unknown version) but not loaded", notLoaded.Log);
            // 3500 frames stay short of the 60 s wait and 200 more pass it, so the deadline falls
            // between the two counts.
            Assert.DoesNotContain("within 60 s", notLoaded.Send("frame 3500"));
            Assert.Contains("VOO did not become ready within 60 s - standalone panel on F8", notLoaded.Send("frame 200"));
            Assert.Contains("Label \"Lite Mirrors 1.0.1\"", notLoaded.Send("key F8\nframe\ngui"));
        }

        // Rules the merge rests on.

        [Fact]
        public void Show_on_start_opens_the_merged_window_instead_of_the_own_panel()
        {
            // ShowOnStart opens the combined window in the first frame, not the standalone panel.
            string first = new Game(Game.Settings("Overlay.ShowOnStart = true"), args: "--voo").Send("frame\ngui");
            Assert.Contains("Label \"VaM Optimizer 1.4.0\"", first);
            Assert.DoesNotContain("Lite Mirrors 1.0.1", first);
        }
    }
}
