// Stand-in for the Unity engine (UnityEngine): IMGUI records what is drawn instead of rendering it,
// the legacy Input reads the stand-in keyboard, and the scene's live objects are kept in one list.
// It renders nothing; PlayerLoop.cs runs the frames.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color clear => new(0, 0, 0, 0);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
    }

    /// <summary>Rotations are not rendered, so a quaternion carries no angle.</summary>
    public struct Quaternion
    {
        /// <summary>
        /// Identity here is the all-zero quaternion, unlike Unity, whose identity is (0, 0, 0, 1).
        /// </summary>
        public static Quaternion identity => default;
    }

    /// <summary>The GUI transform; nothing is rendered with it, so it keeps no numbers.</summary>
    public struct Matrix4x4
    {
        public static Matrix4x4 identity => default;
        /// <summary>
        /// TRS ignores its arguments and returns the all-zero matrix in this stub, unlike Unity,
        /// which builds the translation, rotation and scale matrix.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => default;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        public override string ToString() => $"({x:0.#}, {y:0.#}, {width:0.#}, {height:0.#})";
    }

    public sealed class RectOffset
    {
        private readonly int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum TextureFormat { RGBA32 }
    public enum HideFlags { None, HideAndDontSave }

    /// <summary>Every object created lives in the scene until it is destroyed.</summary>
    public class Object
    {
        private static readonly List<Object> live = new();
        public Object() { live.Add(this); }
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        /// <summary>
        /// The object leaves the list at once here, unlike Unity, which delays destruction until
        /// after the current frame's update.
        /// </summary>
        public static void Destroy(Object target) { live.Remove(target); }
        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();
    }

    public static class Resources
    {
        /// <summary>
        /// This gives the same list as FindObjectsOfType, unlike Unity, which also returns inactive
        /// objects and assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
    }

    public sealed class Font : Object { }

    public sealed class GameObject : Object
    {
        /// <summary>The stand-in's game objects carry no components.</summary>
        public T GetComponent<T>() => default;
    }

    public sealed class Texture2D : Object
    {
        private readonly int width;
        private readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        /// <summary>Uploads to the graphics card in the engine; there is none here.</summary>
        public void Apply() { }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public Font font { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public RectOffset border { get; set; }
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, ScrollWheel, Repaint, Used }

    /// <summary>One IMGUI event; OnGUI runs once for each.</summary>
    public sealed class Event
    {
        internal Event(EventType type) { this.type = rawType = type; }
        public static Event current { get; internal set; }
        public EventType type { get; private set; }
        public EventType rawType { get; }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public bool control { get; internal set; }
        public bool alt { get; internal set; }
        public bool shift { get; internal set; }
        public Vector2 mousePosition { get; internal set; }
        public void Use() { type = EventType.Used; }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        /// <summary>What the repaint pass of the current frame drew, in order.</summary>
        public static readonly List<(string Text, Rect Rect)> Drawn = new();
        public static void Box(Rect position, string text, GUIStyle style) { Draw(position, text); }
        public static void Label(Rect position, string text, GUIStyle style) { Draw(position, text); }
        /// <summary>True when the current event is a mouse press inside the button.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Draw(position, text);
            // The click counts on the press here, unlike Unity, whose GUI.Button reports a click
            // when the mouse is released over it.
            return enabled && Event.current.type == EventType.MouseDown && position.Contains(Event.current.mousePosition);
        }
        private static void Draw(Rect position, string text)
        {
            if (Event.current?.type == EventType.Repaint) Drawn.Add((text, position));
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Screen
    {
        public static int width { get; set; } = 1400;
        public static int height { get; set; } = 900;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    /// <summary>The legacy key reads, answered from the same keyboard as the Input System.</summary>
    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Keyboard.current[KeyNames.ToKey(key)].wasPressedThisFrame;
        public static bool GetKeyUp(KeyCode key) => Keyboard.current[KeyNames.ToKey(key)].wasReleasedThisFrame;
        public static bool GetKey(KeyCode key) => Keyboard.current[KeyNames.ToKey(key)].isPressed;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, BackQuote,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }
}
