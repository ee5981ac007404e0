// Stand-in for Unity's engine (UnityEngine): only the types and members that the plug-in, the game's
// MirrorReflection and the example use. Nothing is rendered; whoever plays the game sets Time, Screen
// and Input for each frame, and sends the behaviours their messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        // Live objects, for FindObjectsOfType.
        private static readonly List<Object> s_live = new List<Object>();
        /// <summary>
        /// Ids count up from 1 here, while Unity gives objects made at run time negative instance
        /// ids.
        /// </summary>
        private readonly int _id = ++s_nextId;
        private bool _destroyed;

        public Object() { s_live.Add(this); }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return _id; }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // The object counts as destroyed at once; Unity destroys it only after the current
            // Update loop, so there it still compares unequal to null until then.
            obj._destroyed = true;
            s_live.Remove(obj);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return s_live.OfType<T>().ToArray();
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a._destroyed;
            bool bNull = (object)b == null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// A destroyed object is not Equals(null) here, though == calls it null; Unity's Equals
        /// follows the same fake-null rule as ==.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        public override int GetHashCode() { return _id; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject() { transform = AddComponent<Transform>(); }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            _components.Add(component);
            // As in Unity, a new behaviour's Awake runs inside AddComponent.
            Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in _components) if (c is T && c != null) return (T)c;
            return null;
        }

        // Calls the named message (Update, OnGUI, OnApplicationQuit, ...) on each component that has it.
        public void SendMessage(string methodName)
        {
            // A message that no component takes is skipped silently; Unity's SendMessage logs an
            // error for it unless no receiver is required.
            foreach (Component c in _components.ToArray()) Send(c, methodName);
        }

        private static void Send(Component component, string methodName)
        {
            MethodInfo m = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            // Unity logs an exception from a message and goes on with the next one.
            try { m.Invoke(component, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Unity] " + component.GetType().Name + "." + methodName + ": " + e.InnerException); }
        }
    }

    /// <summary>
    /// current and stereoActiveEye can be set here so the host can play the renderer; in Unity both
    /// are read-only.
    /// </summary>
    public class Camera : Behaviour
    {
        // The camera being drawn, set while Unity calls OnWillRenderObject (here: while the host does).
        public static Camera current { get; set; }

        public bool stereoEnabled { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        // The eye being drawn now (set by whoever draws): Left or Right for a stereo camera, else Mono.
        public MonoOrStereoscopicEye stereoActiveEye { get; set; } = MonoOrStereoscopicEye.Mono;
        public bool orthographic { get; set; }
        public float fieldOfView { get; set; } = 60f;

        public enum MonoOrStereoscopicEye { Left = 0, Right = 1, Mono = 2 }
    }

    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public class Renderer : Component
    {
        public Bounds bounds { get; set; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }

        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }

        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        // Rotation by angle degrees around a unit axis.
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double half = angle * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        // Angle in degrees between two rotations; in double, so a few hundredths of a degree still show.
        public static float Angle(Quaternion a, Quaternion b)
        {
            // There is no near-equal cut-off: a dot of 0.9999995 gives about 0.11 degrees here,
            // while Unity returns 0 for any dot above 1 minus 0.000001.
            double dot = Math.Min(Math.Abs((double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z + (double)a.w * b.w), 1.0);
            return (float)(Math.Acos(dot) * 2.0 * 180.0 / Math.PI);
        }
    }

    // Only the GUI's identity transform is used; nothing is drawn, so the matrix holds no numbers.
    public struct Matrix4x4
    {
        public static Matrix4x4 identity { get { return new Matrix4x4(); } }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1f, 1f, 1f); } }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }

        public bool Contains(Vector2 point) { return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax; }
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int left, right, top, bottom;
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);

        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Round(float f) { return (float)Math.Round(f); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Tan(float f) { return (float)Math.Tan(f); }
        public static float Log(float f) { return (float)Math.Log(f); }
        public static float Exp(float power) { return (float)Math.Exp(power); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; }
        public static int height { get; set; }
    }

    public static class Input
    {
        // Set by the host for one frame: the keys pressed in it and mouse button 0.
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool mouseDown;
        public static bool mouseHeld;

        // Screen pixels, origin at the bottom left.
        public static Vector3 mousePosition { get; set; }

        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
        public static bool GetMouseButtonDown(int button) { return button == 0 && mouseDown; }
        /// <summary>
        /// Only button 0 exists here; Unity also reports buttons 1 and 2.
        /// </summary>
        public static bool GetMouseButton(int button) { return button == 0 && mouseHeld; }
    }

    public enum KeyCode
    {
        /// <summary>
        /// Names match Unity's but numbers do not: these count up from 0, where Unity uses
        /// character codes (Backspace is 8, A is 97), so a key given as a number parses to another
        /// key.
        /// </summary>
        None, Backspace, Tab, Clear, Return, Pause, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow, Print, ScrollLock, CapsLock, Numlock,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Minus, Equals, LeftBracket, RightBracket, Backslash, Semicolon, Quote, BackQuote, Comma, Period, Slash
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    // Pixels would only be uploaded to the GPU, which is not here, so SetPixel and Apply keep nothing.
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.ARGB32, false);

        public void SetPixel(int x, int y, Color color) { }

        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { }

        public int antiAliasing { get; set; } = 1;
    }

    public enum TextureFormat { ARGB32 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    // The main view's quality settings; a render uses whatever they hold at that moment.
    public static class QualitySettings
    {
        /// <summary>
        /// Fixed start values; Unity takes them from the active quality level.
        /// </summary>
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int pixelLightCount { get; set; } = 4;
        public static float lodBias { get; set; } = 1f;
    }

    public enum ShadowQuality { Disable, HardOnly, All }
}
