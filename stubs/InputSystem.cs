// Stand-in for Unity's Input System (UnityEngine.InputSystem): one keyboard whose per-key state the
// host sets, and no mouse device. PlayerLoop.cs clears the per-frame flags.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Backspace, Escape, Delete,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        NumpadEnter, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, ButtonControl> keys = new();
        public static Keyboard current { get; } = new();
        /// <summary>A digit key's control is named by its digit alone, such as "1" for Digit1.</summary>
        public ButtonControl this[Key key] => keys.TryGetValue(key, out ButtonControl control) ? control : keys[key] = new ButtonControl(key.ToString().Replace("Digit", ""));
        /// <summary>Held while any key is held.</summary>
        public ButtonControl anyKey { get; } = new("anyKey");
        public ButtonControl escapeKey => this[Key.Escape];
        public ButtonControl leftCtrlKey => this[Key.LeftCtrl];
        public ButtonControl rightCtrlKey => this[Key.RightCtrl];
        public ButtonControl leftAltKey => this[Key.LeftAlt];
        public ButtonControl rightAltKey => this[Key.RightAlt];
        public ButtonControl leftShiftKey => this[Key.LeftShift];
        public ButtonControl rightShiftKey => this[Key.RightShift];
        /// <summary>The key goes down, or comes up; PlayerLoop.Press and Release set it.</summary>
        internal void Set(Key key, bool down)
        {
            this[key].Set(down);
            anyKey.Set(keys.Values.Any(k => k.isPressed));
        }
        internal void EndFrame()
        {
            foreach (ButtonControl control in keys.Values.Append(anyKey)) control.EndFrame();
        }
    }

    /// <summary>No mouse device is attached here, so callers read the pointer from the IMGUI event.</summary>
    public sealed class Mouse
    {
        private Mouse() { }
        public static Mouse current => null;
        public Vector2Control position { get; } = new();
    }

    /// <summary>Legacy KeyCode names and Input System key names for the same keys.</summary>
    internal static class KeyNames
    {
        // Prefix pairs first, whole-name pairs after them.
        private static readonly string[,] names = { { "Alpha", "Digit" }, { "Keypad", "Numpad" }, { "Return", "Enter" }, { "BackQuote", "Backquote" }, { "LeftControl", "LeftCtrl" }, { "RightControl", "RightCtrl" } };
        public static Key ToKey(KeyCode code) => Enum.Parse<Key>(Rename(code.ToString(), 0));
        public static KeyCode ToKeyCode(Key key) => Enum.Parse<KeyCode>(Rename(key.ToString(), 1));
        private static string Rename(string name, int from)
        {
            for (int i = 0; i < names.GetLength(0); i++)
            {
                string source = names[i, from], target = names[i, 1 - from];
                if (name == source) return target;
                if (i < 2 && name.StartsWith(source)) return target + name[source.Length..];
            }
            return name;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        internal ButtonControl(string name) { this.name = name; }
        public string name { get; }
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        internal void Set(bool down)
        {
            if (down && !isPressed) wasPressedThisFrame = true;
            if (!down && isPressed) wasReleasedThisFrame = true;
            isPressed = down;
        }
        internal void EndFrame() { wasPressedThisFrame = wasReleasedThisFrame = false; }
    }

    public sealed class Vector2Control
    {
        public Vector2 ReadValue() => throw new NotSupportedException("No mouse device is attached.");
    }
}
