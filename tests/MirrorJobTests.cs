/*
 * Each test starts the example with settings or flags and reads per-camera reflection render
 * counts from its frame reports. The tests cover throttling while still, distance and screen-size
 * culling with their hysteresis, the quality swap around a reflection render, the MSAA cap on new
 * textures, the toggle key, and settings persistence. The last group pins finer rules: motion is
 * measured from the last render, each mirror is culled on its own, and key names are parsed
 * leniently.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class MirrorJobTests
    {
        [Theory]
        [InlineData("--vr")]
        [InlineData("--vr-both")]
        public void Throttle_renders_each_eye_every_33ms_while_still_and_every_frame_while_moving(string vr)
        {
            // Both VR flags give the mirror a left and a right eye camera, counted separately.
            var g = new Game(args: vr);
            string first = g.Send("frame");
            Assert.Equal(1, Game.Renders(first, "left"));
            Assert.Equal(1, Game.Renders(first, "right"));
            // 60 still frames yield 30 renders per eye, so the throttle lets one frame in two
            // through.
            string still = g.Send("frame 60");
            Assert.Equal(30, Game.Renders(still, "left"));
            Assert.Equal(30, Game.Renders(still, "right"));
            for (int i = 1; i <= 3; i++)
            {
                // The camera moves 0.1 each step, so every frame counts as moving and renders for
                // both eyes.
                string moving = g.Send("camera 0 1.6 " + i * 0.1f + "\nframe");
                Assert.Equal(1, Game.Renders(moving, "left"));
                Assert.Equal(1, Game.Renders(moving, "right"));
            }
        }

        [Fact]
        public void Distance_cull_stops_beyond_max_distance_and_resumes_within_90_percent()
        {
            var g = new Game();
            g.Send("frame");
            // MaxDistance defaults to 100, and this camera spot is past it, so rendering stops.
            Assert.Equal(0, Game.Renders(g.Send("camera 0 1.6 -99.5\nframe")));
            // -92 lies between 90 % of MaxDistance and MaxDistance, so the culled mirror stays
            // off; only -87, inside 90, brings it back.
            Assert.Equal(0, Game.Renders(g.Send("camera 0 1.6 -92\nframe")));
            Assert.Equal(1, Game.Renders(g.Send("camera 0 1.6 -87\nframe")));
        }

        [Fact]
        public void Screen_cull_stops_below_min_fraction_and_resumes_at_one_and_a_half_times_it()
        {
            // The 2 m mirror covers 0.2 of the screen height at about 12.2 m and 0.3 at about 8.2 m.
            var g = new Game(Game.Settings("ScreenCull.MinScreenFraction = 0.2"));
            g.Send("frame");
            Assert.Equal(0, Game.Renders(g.Send("camera 0 1.6 -13\nframe")));
            // Near the 0.3 resume mark but not past it, so the mirror stays culled; at -6 it is
            // well over.
            Assert.Equal(0, Game.Renders(g.Send("camera 0 1.6 -8\nframe")));
            Assert.Equal(1, Game.Renders(g.Send("camera 0 1.6 -6\nframe")));
        }

        [Fact]
        public void Reflection_renders_with_its_own_quality_and_the_main_view_gets_its_own_back()
        {
            // Each setting is applied only while the reflection renders.
            var g = new Game(Game.Settings("ReflectionCost.DisableShadows = true", "ReflectionCost.PixelLightCount = 2", "ReflectionCost.LodBias = 0.5"));
            string report = g.Send("frame");
            Assert.Contains("last shadows=Disable pixelLights=2 lodBias=0.5", report);
            // The main view is back at shadows All, 4 pixel lights and LOD bias 1 once the
            // reflection is done.
            Assert.Contains("main view: shadows=All pixelLights=4 lodBias=1", report);
        }

        [Fact]
        public void New_reflection_textures_are_capped_to_max_antialiasing_and_0_leaves_8()
        {
            Assert.Contains("msaa=2", new Game(Game.Settings("ReflectionQuality.MaxAntiAliasing = 2")).Send("frame"));
            // A cap of 0 leaves the texture at 8x.
            Assert.Contains("msaa=8", new Game(Game.Settings("ReflectionQuality.MaxAntiAliasing = 0")).Send("frame"));
        }

        [Fact]
        public void Toggle_key_turns_the_optimizer_off_to_full_quality_every_frame_and_back_on()
        {
            var g = new Game();
            g.Send("frame");
            // With the optimizer off, all 4 frames render at full quality.
            string off = g.Send("key F6\nframe 4");
            Assert.Contains("optimizer disabled by hotkey", off);
            Assert.Equal(4, Game.Renders(off));
            Assert.Contains("last shadows=All pixelLights=4 lodBias=1", off);
            string on = g.Send("key F6\nframe 4");
            Assert.Contains("optimizer enabled by hotkey", on);
            // Back on, the throttle again lets 2 of the 4 still frames through.
            Assert.Equal(2, Game.Renders(on));
        }

        [Fact]
        public void Settings_are_written_on_quit_and_edited_values_are_used_at_the_next_start()
        {
            var g = new Game();
            // Quitting writes the defaults, MaxDistance = 100 among them, to an empty settings
            // file.
            g.Quit();
            Assert.Contains("MaxDistance = 100", g.Cfg);
            // The edited file is passed as the next game's settings, and the log shows the
            // distance cull using 50.
            var next = new Game(g.Cfg.Replace("MaxDistance = 100", "MaxDistance = 50"));
            Assert.Contains("distanceCull=True@50", next.Log);
        }

        // Rules the jobs rest on.

        [Fact]
        public void Camera_motion_is_measured_from_the_pose_of_the_last_render()
        {
            // A 100 ms interval keeps timing from forcing a render within these single frames, so
            // only motion decides.
            var g = new Game(Game.Settings("Throttle.MinUpdateIntervalMs = 100"));
            g.Send("frame");
            // 0.0003 stays under the move threshold, so no render happens and the render pose
            // stays at 0.
            Assert.Equal(0, Game.Renders(g.Send("camera 0 1.6 0.0003\nframe")));
            // This is the same 0.0003 step from the last frame, but 0.0006 from the last render,
            // and it renders, so motion is measured against the render pose.
            Assert.Equal(1, Game.Renders(g.Send("camera 0 1.6 0.0006\nframe")));
            // The fourth camera value at 0.02 does not count as motion; at 0.1 it does.
            Assert.Equal(0, Game.Renders(g.Send("camera 0 1.6 0.0006 0.02\nframe")));
            Assert.Equal(1, Game.Renders(g.Send("camera 0 1.6 0.0006 0.1\nframe")));
        }

        [Fact]
        public void Each_mirror_is_culled_on_its_own_after_its_first_render()
        {
            // Throttle off, so the near mirror renders every frame and only culling can stop one.
            var g = new Game(Game.Settings("Throttle.Enabled = false"));
            // Adds a second mirror 150 m away: it renders once, then drops out, while mirror 1
            // keeps rendering.
            string first = g.Send("mirror 0 1.6 150 1\nframe");
            Assert.Equal(1, Game.Renders(first, mirror: 2));
            string later = g.Send("frame 3");
            Assert.Equal(3, Game.Renders(later));
            Assert.Equal(0, Game.Renders(later, mirror: 2));
        }

        [Fact]
        public void Toggle_key_names_ignore_case_and_an_unknown_name_falls_back_to_F6()
        {
            // Lowercase f9 still binds F9, and an unknown name leaves the toggle on F6.
            Assert.Contains("disabled by hotkey", new Game(Game.Settings("Overlay.ToggleKey = f9")).Send("key F9\nframe"));
            Assert.Contains("disabled by hotkey", new Game(Game.Settings("Overlay.ToggleKey = Nope")).Send("key F6\nframe"));
        }
    }
}
