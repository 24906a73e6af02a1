/*
 * Lets the player remap and block keyboard shortcuts that other mods read from their own code.
 * ShortcutGate.Install scans each assembly's method bodies for calls to Unity's legacy Input key
 * reads, input-system button presses or the ChatCommands.PlusInput helpers. It rewrites each such
 * call through Harmony so that it calls a static method here, passing the calling assembly's name
 * as an extra owner argument. It also registers each hard-coded key it can read from the IL as a
 * binding whose remapped value is kept in the shared remaps table. The static replacement methods
 * answer false while a menu is open or WaitForRelease is set, and otherwise look up the owner's
 * remap before reading input. Chord, OpacityPolicy and TimingTotals are small value helpers
 * alongside it.
 */
using BeetleballMenus;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Lordania;

public readonly record struct Chord(string Key, bool Ctrl, bool Alt, bool Shift)
{
    /// <summary>
    /// Splits on '+' with each part trimmed; modifier names match in any case and may repeat, and
    /// exactly one non-empty key part must remain. For example, "ctrl + Shift+K" gives K with Ctrl
    /// and Shift, while "Ctrl+K+J", "Ctrl+" (an empty part) and "Alt" (no key) all return false
    /// with chord left at default.
    /// </summary>
    public static bool TryParse(string text, out Chord chord)
    {
        chord = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        bool ctrl = false, alt = false, shift = false;
        string key = null;
        foreach (string part in text.Split('+', StringSplitOptions.TrimEntries))
            if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)) ctrl = true;
            else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase)) alt = true;
            else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase)) shift = true;
            else if (key == null && part.Length > 0) key = part; else return false;
        if (key == null) return false;
        chord = new Chord(key, ctrl, alt, shift);
        return true;
    }

    public override string ToString()
    {
        // Modifiers are always written in the order Ctrl, Alt, Shift, so a parsed "Shift+Ctrl+K"
        // prints as "Ctrl+Shift+K".
        return (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + Key;
    }

    public bool Clashes(Chord other, bool insensitive)
    {
        // Keys are compared ignoring case; with insensitive set, chords on the same key clash
        // whatever their modifiers, so Ctrl+K clashes with K.
        return Key.Equals(other.Key, StringComparison.OrdinalIgnoreCase) && (insensitive || (Ctrl == other.Ctrl && Alt == other.Alt && Shift == other.Shift));
    }
}

public readonly record struct OpacityPolicy(float Background, float Buttons, float Text, float Outlines)
{
    public static OpacityPolicy For(string mode, float opacity)
    {
        // NaN or infinite opacity falls back to 1, and finite values are clamped to 0..1, so 1.7
        // becomes 1.
        opacity = float.IsFinite(opacity) ? Math.Clamp(opacity, 0f, 1f) : 1f;
        // Unknown modes are fully opaque; for example "See-through" with 0.4 gives background and
        // buttons 0.4 and text and outlines 1.
        return mode switch
        {
            "See-through" => new OpacityPolicy(opacity, opacity, 1f, 1f),
            "Solid buttons + outlined text" => new OpacityPolicy(opacity, 1f, 1f, 1f),
            // Backgrounds and buttons vanish; text and outlines stay solid.
            "Outlines only" => new OpacityPolicy(0f, 0f, 1f, 1f),
            _ => new OpacityPolicy(1f, 1f, 1f, 1f),
        };
    }
}

public sealed class TimingTotals
{
    /// <summary>
    /// Running sums per owner name, kept until the next Drain.
    /// </summary>
    readonly Dictionary<string, (long ticks, long calls)> totals = new();

    public void Add(string owner, long ticks)
    {
        var previous = totals.GetValueOrDefault(owner);
        // Negative tick counts add nothing to the total but still count as a call.
        totals[owner] = (previous.ticks + Math.Max(0, ticks), previous.calls + 1);
    }

    public IReadOnlyDictionary<string, (double milliseconds, long calls)> Drain(double frequency)
    {
        // Converts ticks to milliseconds using the tick frequency per second: 20,000 ticks at
        // 10,000,000 gives 2 ms. The totals are then cleared, so each Drain reports only what was
        // added since the last one.
        var result = totals.ToDictionary(x => x.Key, x => (x.Value.ticks * 1000.0 / frequency, x.Value.calls));
        totals.Clear();
        return result;
    }
}

sealed class ShortcutGate : IDisposable
{
    /// <summary>
    /// Static and shared by every instance; Blocked stays true while it is set, and Dispose resets
    /// it.
    /// </summary>
    public static bool WaitForRelease;
    public static bool Blocked => MenuHub.IsOpen || WaitForRelease;
    public int PatchedMethods { get; private set; }

    readonly Harmony harmony = new("landavan.lordania.shortcuts");
    readonly List<IDisposable> registrations = new();

    // Register only what is there to follow: cheaply recognisable literal keys
    // in mod methods — so an unrelated mod never shows up empty in the remapper.
    public void Install(IEnumerable<Assembly> assemblies)
    {
        // An assembly whose types cannot be loaded is skipped as a whole. A method that throws
        // anywhere in the steps below is skipped on its own.
        foreach (Assembly assembly in assemblies.Distinct())
        {
            Type[] types;
            try { types = assembly.GetTypes(); } catch { continue; }
            foreach (Type type in types)
            foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                try
                {
                    // Generic and bodiless methods are skipped because they have no IL to read or
                    // patch here.
                    if (method.IsGenericMethod || method.GetMethodBody() == null) continue;
                    List<CodeInstruction> code = PatchProcessor.GetOriginalInstructions(method).ToList();
                    if (!code.Any(i => i.operand is MethodInfo target && Replacement(target) != null)) continue;

                    harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ShortcutGate), nameof(Rewrite)));
                    PatchedMethods++;
                    // Runs after the patch succeeds, so the method is counted even if discovery
                    // then throws.
                    DiscoverFixed(assembly, code);
                }
                catch { }
            }
        }
    }

    // Route the input reads a mod's own code makes through the key map.
    static MethodInfo Replacement(MethodInfo method)
    {
        string name = null;
        if (method.DeclaringType == typeof(Input))
            name = method.Name switch { nameof(Input.GetKeyDown) => nameof(KeyDown), nameof(Input.GetKeyUp) => nameof(KeyUp), nameof(Input.GetKey) => nameof(KeyHeld), _ => null };
        // Only the single-KeyCode overloads are redirected; the string-name overloads of Input
        // keep their own behaviour.
        if (name != null && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(KeyCode))
            return typeof(ShortcutGate).GetMethod(name, BindingFlags.Public | BindingFlags.Static);
        if (method.DeclaringType == typeof(UnityEngine.InputSystem.Controls.ButtonControl) && method.Name == "get_wasPressedThisFrame")
            return typeof(ShortcutGate).GetMethod(nameof(Pressed));
        if (method.DeclaringType == typeof(UnityEngine.InputSystem.Controls.ButtonControl) && method.Name == "get_wasReleasedThisFrame")
            return typeof(ShortcutGate).GetMethod(nameof(Released));

        // Chat commands registers its triggers through its own helpers, so the
        // Input calls live there instead: every binding it reads is followed.
        if (method.DeclaringType?.FullName == "ChatCommands.PlusInput" && method.Name == nameof(Pressed))
            return typeof(ShortcutGate).GetMethod(nameof(PlusPressed));
        if (method.DeclaringType?.FullName == "ChatCommands.PlusInput" && method.Name == "EventPressed")
            return typeof(ShortcutGate).GetMethod(nameof(PlusEvent));
        return null;
    }

    void DiscoverFixed(Assembly assembly, List<CodeInstruction> code)
    {
        string owner = assembly.GetName().Name;
        // Starts at 1 because a key constant is looked for in the instruction just before each
        // call.
        for (int i = 1; i < code.Count; i++)
        {
            if (code[i].operand is not MethodInfo method) continue;
            string fixedKey = null;
            if (method.DeclaringType == typeof(Input) && method.Name == nameof(Input.GetKeyDown)
                && Constant(code[i - 1]) is int legacy) fixedKey = Name((KeyCode)legacy);
            else if (method.DeclaringType == typeof(UnityEngine.InputSystem.Keyboard))
            {
                // The generated property gate sits just before its own
                // wasPressedThisFrame read; those share a receiver too, and
                // stopping at that read keeps this off everything else.
                if (!code.Skip(i + 1).Take(6).Any(c => c.operand is MethodInfo m && m.Name == "get_wasPressedThisFrame")) continue;
                // An indexer read takes its Key from the constant before it, while a named
                // property takes it from its name: get_fKey gives "f".
                if (method.Name == "get_Item" && Constant(code[i - 1]) is int key) fixedKey = ((UnityEngine.InputSystem.Key)key).ToString();
                else if (method.Name.StartsWith("get_") && method.Name.EndsWith("Key")) fixedKey = method.Name[4..^3];
            }
            // Escape is never offered for remapping, and a key that does not pass Keys.Validate is
            // dropped.
            if (fixedKey == null || fixedKey.Equals("Escape", StringComparison.OrdinalIgnoreCase) || !Keys.Validate(fixedKey, out Chord chord)) continue;
            // Re-parses the chord key as an input-system Key ignoring case, so the stored name
            // uses the enum's own spelling.
            fixedKey = Enum.Parse<UnityEngine.InputSystem.Key>(chord.Key, true).ToString();
            if (!remaps.TryGetValue(owner, out var fixedKeys))
                remaps[owner] = fixedKeys = new(StringComparer.OrdinalIgnoreCase);
            string id = "fixed." + owner + "." + fixedKey;
            // A key the same assembly reads in several places is registered once.
            if (BindingHub.Bindings.Any(b => b.Id == id)) continue;

            string original = fixedKey;
            // The binding reads the remap or falls back to the unmapped key, and writes into the
            // owner's table that KeyDown and Pressed consult.
            registrations.Add(BindingHub.Register(new ModBinding(id, owner, original + " shortcut", () => fixedKeys.GetValueOrDefault(original, original), value => fixedKeys[original] = value)));
        }
    }

    /// <summary>
    /// Owner assembly name to original key name to chosen key, both matched ignoring case.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> remaps = new(StringComparer.OrdinalIgnoreCase);
    public static bool KeyDown(KeyCode key, string owner)
    {
        if (Blocked) return false;
        string custom = Remap(owner, Name(key));
        // Without a remap the original KeyCode is read; with one, the remapped chord must pass
        // Keys.Validate before Keys.Pressed is asked.
        return custom == null ? Input.GetKeyDown(key) : Keys.Validate(custom, out Chord chord) && Keys.Pressed(chord);
    }
    /// <summary>
    /// Key-up and held reads only honour Blocked; they do not look up remaps.
    /// </summary>
    public static bool KeyUp(KeyCode key, string owner) { return !Blocked && Input.GetKeyUp(key); }
    public static bool KeyHeld(KeyCode key, string owner) { return !Blocked && Input.GetKey(key); }
    public static bool Pressed(UnityEngine.InputSystem.Controls.ButtonControl key, string owner)
    {
        if (Blocked) return false;
        // A digit key's control is named by its digit alone, while its remap is kept under the key
        // name, such as Digit1.
        string custom = Remap(owner, key.name.Length == 1 && char.IsDigit(key.name[0]) ? "Digit" + key.name : key.name);
        return custom == null ? key.wasPressedThisFrame : Keys.Validate(custom, out Chord chord) && Keys.Pressed(chord);
    }
    public static bool Released(UnityEngine.InputSystem.Controls.ButtonControl key, string owner) { return !Blocked && key.wasReleasedThisFrame; }
    public static bool PlusPressed(string key, string owner) { return !Blocked && Keys.Validate(key, out Chord chord) && Keys.Pressed(chord); }
    public static bool PlusEvent(string key, string owner)
    {
        Event e = Event.current;
        if (Blocked || e.type != EventType.KeyDown || !Keys.Validate(key, out Chord chord)) return false;
        // Matches only during an IMGUI KeyDown event, and all three modifiers must equal the
        // chord's exactly.
        return Name(e.keyCode).Equals(chord.Key, StringComparison.OrdinalIgnoreCase) && chord.Ctrl == e.control && chord.Alt == e.alt && chord.Shift == e.shift;
    }
    static string Remap(string owner, string key)
    {
        return remaps.TryGetValue(owner, out var keys) && keys.TryGetValue(key, out string value) ? value : null;
    }
    static string Name(KeyCode key)
    {
        string text = key.ToString();
        // Turns Unity KeyCode names into the names used for remaps: Alpha1 becomes Digit1, Keypad5
        // becomes Numpad5, and Return becomes Enter.
        return text.StartsWith("Alpha") ? "Digit" + text[5..] : text.StartsWith("Keypad") ? "Numpad" + text[6..] : key == KeyCode.Return ? "Enter" : text;
    }

    static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.operand is MethodInfo method && Replacement(method) is MethodInfo replacement)
            {
                // Pushes the owner name as the replacement's last argument. An input-system
                // property's receiver is already on the stack, so it becomes the first argument of
                // the static Pressed or Released.
                CodeInstruction owner = new(OpCodes.Ldstr, __originalMethod.DeclaringType.Assembly.GetName().Name);
                // Branch labels and exception-block markers move to the pushed string so jumps and
                // try regions still begin before both of the call's arguments.
                owner.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                owner.blocks.AddRange(instruction.blocks);
                instruction.blocks.Clear();
                yield return owner;
                // Call replaces a virtual call because every replacement is static.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }
    static int? Constant(CodeInstruction code)
    {
        // Covers the integer-constant load forms from 0 to 8 and the two operand forms; any other
        // opcode gives null, so no key is found there.
        return code.opcode == OpCodes.Ldc_I4 || code.opcode == OpCodes.Ldc_I4_S ? Convert.ToInt32(code.operand) :
            code.opcode == OpCodes.Ldc_I4_0 ? 0 : code.opcode == OpCodes.Ldc_I4_1 ? 1 : code.opcode == OpCodes.Ldc_I4_2 ? 2 :
            code.opcode == OpCodes.Ldc_I4_3 ? 3 : code.opcode == OpCodes.Ldc_I4_4 ? 4 : code.opcode == OpCodes.Ldc_I4_5 ? 5 :
            code.opcode == OpCodes.Ldc_I4_6 ? 6 : code.opcode == OpCodes.Ldc_I4_7 ? 7 : code.opcode == OpCodes.Ldc_I4_8 ? 8 : null;
    }
    public void Dispose()
    {
        // Removes every patch under this Harmony id, then disposes every binding registered here.
        // The remap table is static, so clearing it drops the choices for every owner.
        harmony.UnpatchSelf();
        WaitForRelease = false;
        foreach (var registration in registrations) registration.Dispose();
        registrations.Clear();
        remaps.Clear();
    }
}
