/*
 * Checks the plug-in two ways. The first test loads it into this test process through the BepInEx
 * chainloader and drives a hand-built mirror. The second starts the example game with the master
 * switch off and reads its log and frame reports.
 */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using LiteMirrors;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        // In this process, as the game loads it: the only test that does, so its static state is its own.
        [Fact]
        public void Loaded_plugin_caps_a_new_reflection_texture_to_the_default_msaa()
        {
            // Sets the loader's root to a folder under the shared temp test tree before the
            // plug-in is loaded.
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "litemirrors-tests", "load", "BepInEx");
            Chainloader.LoadPlugin(typeof(Plugin), new GameObject());
            var go = new GameObject();
            go.AddComponent<Renderer>();
            MirrorReflection mirror = go.AddComponent<MirrorReflection>();
            Camera.current = new GameObject().AddComponent<Camera>();
            // The mirror renders for the current camera, so one must be set before the render
            // callback runs.
            mirror.OnWillRenderObject();
            // With no settings file, the first reflection texture comes out at an antialiasing of
            // 1.
            Assert.Equal(1, mirror.renders[0].antiAliasing);
        }

        [Fact]
        public void Disabled_in_config_it_patches_nothing_and_ignores_the_hotkey()
        {
            var g = new Game(Game.Settings("General.Enabled = false"));
            Assert.Contains("disabled by config, no patch applied", g.Log);
            Assert.DoesNotContain("mirror optimizer active", g.Log);
            // Renders matches the first report, the one for the three frames: with no patch the
            // mirror renders on all three, at full MSAA.
            string report = g.Send("frame 3\nkey F6\nframe");
            Assert.Equal(3, Game.Renders(report));
            Assert.Contains("msaa=8", report);
            Assert.Contains("hotkey ignored - plugin not loaded", report);
        }
    }
}
