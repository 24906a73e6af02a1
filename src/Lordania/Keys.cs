/*
 * Converts Input System keyboard state to and from chord strings: Capture builds one from a key
 * pressed this frame, Pressed tests a stored chord each frame, and Validate and Conflict vet a
 * chord before a ModBinding keeps it. The chord's key name is parsed case-insensitively into a
 * Key, so a name that is not a Key member never validates or fires.
 */
using System;
using System.Collections.Generic;
using BeetleballMenus;
using UnityEngine.InputSystem;

namespace Lordania;

/// <summary>Chord capture and matching for Input System keys with modifiers.</summary>
internal static class Keys
{
    public static bool Validate(string value, out Chord chord)
    {
        if (!Chord.TryParse(value, out chord))
        {
            return false;
        }
        // A chord whose main key is None or a Shift, Ctrl or Alt key is refused, matching the keys
        // Capture skips.
        return Enum.TryParse(chord.Key, true, out Key key) && key != Key.None &&
            key != Key.LeftShift && key != Key.RightShift && key != Key.LeftCtrl &&
            key != Key.RightCtrl && key != Key.LeftAlt && key != Key.RightAlt;
    }
    public static bool Pressed(Chord chord)
    {
        var keyboard = Keyboard.current;
        // Modifiers must match exactly, either side counting: Ctrl+S does not fire while Shift is
        // also held, and plain S does not fire while Ctrl is held.
        return keyboard is not null && Enum.TryParse(chord.Key, true, out Key key) && keyboard[key].wasPressedThisFrame &&
            chord.Ctrl == (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed) &&
            chord.Alt == (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed) &&
            chord.Shift == (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
    }
    /// <summary>A pressed non-modifier key plus current modifiers, for bind capture.</summary>
    public static string Capture()
    {
        var keyboard = Keyboard.current;
        if (keyboard is null)
        {
            return null;
        }
        // Keys are tried in enum order, so when two are pressed in one frame the earlier member
        // wins; null comes back when none is.
        foreach (Key key in Enum.GetValues(typeof(Key)))
        {
            if (key is Key.None or Key.LeftShift or Key.RightShift or Key.LeftCtrl or
                Key.RightCtrl or Key.LeftAlt or Key.RightAlt)
            {
                continue;
            }
            if (keyboard[key].wasPressedThisFrame)
            {
                return new Chord(key.ToString(),
                    keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed,
                    keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed,
                    keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed).ToString();
            }
        }
        return null;
    }
    /// <summary>Reason a wanted key is unsafe, or null when it can be kept.</summary>
    public static string Conflict(ModBinding target, string value, IEnumerable<ModBinding> bindings)
    {
        // None or an empty string leaves the key unbound and never conflicts.
        if (value == "None" || value.Length == 0)
        {
            return null;
        }
        if (!Validate(value, out var wanted))
        {
            return "Choose a keyboard key, optionally with Ctrl, Alt or Shift.";
        }
        // Plain F5 is always refused; when the target ignores modifiers, F5 with any modifiers is
        // refused too.
        if (wanted.Key.Equals("F5", StringComparison.OrdinalIgnoreCase) &&
            (!wanted.Ctrl && !wanted.Alt && !wanted.Shift || target.ModifierInsensitive))
        {
            return "F5 opens Lordania.";
        }
        if (target.PlainKeyOnly && (wanted.Ctrl || wanted.Alt || wanted.Shift))
        {
            return "This mod supports a single key only.";
        }
        foreach (var other in bindings)
        {
            if (other == target)
            {
                continue;
            }
            string existing;
            // A binding whose getter throws is skipped instead of failing the whole check.
            try
            { existing = other.Get(); }
            catch { continue; }
            // Modifiers are ignored in the comparison when either binding is modifier-insensitive;
            // the first clash found is reported.
            if (Validate(existing, out var used) && wanted.Clashes(used, target.ModifierInsensitive || other.ModifierInsensitive))
            {
                return $"Also used by {other.Owner}: {other.Label}. Choose another key.";
            }
        }
        return null;
    }
}
