// The start: does the host's part for the plug-in and no more. It plays the mod loader (loads the
// plug-in, and the offscreen optimizer stand-in first with --voo) and the game (a 1920x1080 screen, a
// camera, or two eye cameras with --vr, or one camera for both eyes with --vr-both, and one mirror),
// then runs frames on typed commands.
// The game folder is the current directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static readonly GameObject s_manager = new GameObject();
        // Each eye that a camera draws in a frame, by the name that the report gives it.
        private static readonly List<(string name, Camera camera, Camera.MonoOrStereoscopicEye eye)> s_cameras = new List<(string, Camera, Camera.MonoOrStereoscopicEye)>();
        private static readonly List<MirrorReflection> s_mirrors = new List<MirrorReflection>();
        private static double s_clock;
        private static int s_click = -1;

        private static void Main(string[] args)
        {
            Paths.BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            Screen.width = 1920;
            Screen.height = 1080;
            if (args.Contains("--voo")) Chainloader.LoadPlugin(typeof(OffscreenOptimizer.OptimizerPlugin), s_manager);
            Chainloader.LoadPlugin(typeof(LiteMirrors.Plugin), s_manager);

            if (args.Contains("--vr"))
            {
                s_cameras.Add(("left", NewCamera(true, StereoTargetEyeMask.Left), Camera.MonoOrStereoscopicEye.Left));
                s_cameras.Add(("right", NewCamera(true, StereoTargetEyeMask.Right), Camera.MonoOrStereoscopicEye.Right));
            }
            else if (args.Contains("--vr-both"))
            {
                // A headset's camera draws the left eye, then the right one, in each frame.
                Camera both = NewCamera(true, StereoTargetEyeMask.Both);
                s_cameras.Add(("left", both, Camera.MonoOrStereoscopicEye.Left));
                s_cameras.Add(("right", both, Camera.MonoOrStereoscopicEye.Right));
            }
            else s_cameras.Add(("main", NewCamera(false, StereoTargetEyeMask.Both), Camera.MonoOrStereoscopicEye.Mono));
            PlaceCameras(new Vector3(0f, 1.6f, 0f), 0f);
            AddMirror(new Vector3(0f, 1.6f, 2f), 2f);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                if (w[0] == "quit") break;
                try { Run(w); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    Console.WriteLine("bad command: " + line);
                }
            }
            s_manager.SendMessage("OnApplicationQuit");
        }

        private static void Run(string[] w)
        {
            switch (w[0])
            {
                case "frame": Frames(w.Length > 1 ? int.Parse(w[1]) : 1); break;
                case "camera": PlaceCameras(Vec(w, 1), w.Length > 4 ? Num(w[4]) : 0f); break;
                case "mirror": AddMirror(Vec(w, 1), Num(w[4])); break;
                case "key": Input.keysDown.Add((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); break;
                case "mouse":
                    if (w[3] != "down" && w[3] != "hold" && w[3] != "up") throw new FormatException();
                    // Screen pixels from the top left in, Unity's bottom-left origin out.
                    Input.mousePosition = new Vector3(Num(w[1]), Screen.height - Num(w[2]), 0f);
                    Input.mouseDown = w[3] == "down";
                    Input.mouseHeld = w[3] != "up";
                    break;
                case "gui": PrintGui(); break;
                case "click": s_click = int.Parse(w[1]); break;
                default: Console.WriteLine("unknown command: " + w[0]); break;
            }
        }

        // N frames at 60 per second: Update on every behaviour, each camera draws each mirror, then
        // the OnGUI pass. Key presses, a mouse press and a click last one frame.
        private static void Frames(int count)
        {
            int[] before = s_mirrors.Select(m => m.renders.Count).ToArray();
            for (int i = 0; i < count; i++)
            {
                s_clock += 1.0 / 60.0;
                Time.unscaledTime = (float)s_clock;
                Time.unscaledDeltaTime = 1f / 60f;
                s_manager.SendMessage("Update");
                foreach (var cam in s_cameras)
                    foreach (MirrorReflection mirror in s_mirrors)
                    {
                        Camera.current = cam.camera;
                        cam.camera.stereoActiveEye = cam.eye;
                        mirror.OnWillRenderObject();
                    }
                Camera.current = null;
                GUI.BeginPass(s_click);
                s_click = -1;
                s_manager.SendMessage("OnGUI");
                Input.keysDown.Clear();
                Input.mouseDown = false;
            }
            for (int m = 0; m < s_mirrors.Count; m++)
                foreach (var cam in s_cameras)
                {
                    List<MirrorReflection.Render> rs = s_mirrors[m].renders.Skip(before[m]).Where(r => r.camera == cam.camera && r.eye == cam.eye).ToList();
                    MirrorReflection.Render last = rs.LastOrDefault();
                    Console.WriteLine("mirror " + (m + 1) + " " + cam.name + ": " + rs.Count + " renders" +
                        (rs.Count > 0 ? ", last " + Quality(last.shadows, last.pixelLightCount, last.lodBias) + " msaa=" + last.antiAliasing : ""));
                }
            Console.WriteLine("main view: " + Quality(QualitySettings.shadows, QualitySettings.pixelLightCount, QualitySettings.lodBias));
        }

        private static string Quality(ShadowQuality shadows, int pixelLights, float lodBias)
        {
            return "shadows=" + shadows + " pixelLights=" + pixelLights + " lodBias=" + lodBias.ToString(CultureInfo.InvariantCulture);
        }

        private static void PrintGui()
        {
            for (int i = 0; i < GUI.drawn.Count; i++)
            {
                GUI.Control c = GUI.drawn[i];
                string text = c.text == null ? "" : " \"" + c.text.Replace("\n", "\\n") + "\"";
                string rect = c.rect.HasValue ? string.Format(CultureInfo.InvariantCulture, " at {0},{1} {2}x{3}", c.rect.Value.x, c.rect.Value.y, c.rect.Value.width, c.rect.Value.height) : "";
                Console.WriteLine(i + " " + c.kind + text + (c.value == null ? "" : " = " + c.value) + rect);
            }
        }

        private static Camera NewCamera(bool stereo, StereoTargetEyeMask target)
        {
            Camera cam = new GameObject().AddComponent<Camera>();
            cam.stereoEnabled = stereo;
            cam.stereoTargetEye = target;
            return cam;
        }

        // Every camera stands at the same place, turned by yaw degrees about the vertical axis.
        private static void PlaceCameras(Vector3 position, float yaw)
        {
            foreach (var cam in s_cameras)
            {
                cam.camera.transform.position = position;
                cam.camera.transform.rotation = Quaternion.AngleAxis(yaw, new Vector3(0f, 1f, 0f));
            }
        }

        // A square mirror of the given size, facing along z.
        private static void AddMirror(Vector3 position, float size)
        {
            var go = new GameObject();
            go.transform.position = position;
            go.AddComponent<Renderer>().bounds = new Bounds(position, new Vector3(size, size, 0f));
            s_mirrors.Add(go.AddComponent<MirrorReflection>());
        }

        private static Vector3 Vec(string[] w, int at) { return new Vector3(Num(w[at]), Num(w[at + 1]), Num(w[at + 2])); }

        private static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
    }
}
