// Stand-in for the engine's player loop as the mod loader joins it: each frame runs the registered
// melons' OnUpdate, then their OnGUI once per queued input event and once to repaint, and ends the
// input frame. The host feeds input through Press, Release, Type and Click.
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static readonly Queue<Event> events = new();
        private static readonly List<Key> held = new();

        public static void Frame()
        {
            GUI.Drawn.Clear();
            MelonMod[] melons = MelonTypeBase<MelonMod>.RegisteredMelons.ToArray();
            foreach (MelonMod melon in melons) melon.OnUpdate();
            while (events.Count > 0) OnGUI(melons, events.Dequeue());
            OnGUI(melons, new Event(EventType.Repaint));
            Event.current = null;
            Time.frameCount++;
            Keyboard.current.EndFrame();
        }

        private static void OnGUI(MelonMod[] melons, Event e)
        {
            Event.current = e;
            foreach (MelonMod melon in melons) melon.OnGUI();
        }

        /// <summary>Holds the keys down from the next frame, with one IMGUI key event for the last of them.</summary>
        public static void Press(params Key[] keys)
        {
            foreach (Key key in keys) { Keyboard.current.Set(key, true); held.Add(key); }
            events.Enqueue(new Event(EventType.KeyDown)
            {
                keyCode = KeyNames.ToKeyCode(keys[^1]),
                control = keys.Any(k => k is Key.LeftCtrl or Key.RightCtrl),
                alt = keys.Any(k => k is Key.LeftAlt or Key.RightAlt),
                shift = keys.Any(k => k is Key.LeftShift or Key.RightShift)
            });
        }

        /// <summary>Lets go of every key that Press holds.</summary>
        public static void Release()
        {
            foreach (Key key in held) Keyboard.current.Set(key, false);
            held.Clear();
        }

        /// <summary>One IMGUI key event for each character.</summary>
        public static void Type(string text)
        {
            foreach (char character in text) events.Enqueue(new Event(EventType.KeyDown) { character = character });
        }

        /// <summary>A mouse press and release at a point of the screen.</summary>
        public static void Click(Vector2 point)
        {
            events.Enqueue(new Event(EventType.MouseDown) { mousePosition = point });
            events.Enqueue(new Event(EventType.MouseUp) { mousePosition = point });
        }
    }
}
