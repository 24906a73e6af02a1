// The start: does the mod loader's and the game's part on the stand-ins in stubs/, and runs
// Lordania frame by frame from typed commands. Everything printed is what the mods drew or logged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

// The loader: Lordania and every mod of the given folder, found by its MelonInfo.
List<Assembly> assemblies = new() { typeof(Lordania.Mod).Assembly };
if (args.Length > 0) assemblies.AddRange(Directory.GetFiles(args[0], "*.dll").Select(Assembly.LoadFrom));
foreach (Assembly assembly in assemblies)
{
    if (assembly.GetCustomAttribute<MelonInfoAttribute>() is not { } info) continue;
    MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
    mod.Info = info;
    MelonTypeBase<MelonMod>.RegisteredMelons.Add(mod);
}
List<MelonMod> melons = MelonTypeBase<MelonMod>.RegisteredMelons.ToList();
foreach (MelonMod mod in melons) mod.OnInitializeMelon();
// The game's scene: its chat box and its font.
ChatPanel chat = new() { chatInput = new TMP_InputField() };
new TMP_FontAsset { name = "Fredoka SDF", sourceFontFile = new Font { name = "Fredoka" } };
PlayerLoop.Frame();
Print();

for (string? line; (line = Console.ReadLine()) != null;)
{
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1] : "";
    switch (words[0])
    {
        case "press":
            Key?[] keys = rest.Split('+').Select(ParseKey).ToArray();
            if (keys.Contains(null)) { Console.WriteLine($"No key named {rest}."); continue; }
            PlayerLoop.Press(keys.Select(key => key!.Value).ToArray());
            PlayerLoop.Frame();
            PlayerLoop.Release();
            break;
        case "type": PlayerLoop.Type(rest); PlayerLoop.Frame(); break;
        case "click":
            if (Point(rest) is not { } point) { Console.WriteLine($"No label \"{rest}\" was drawn."); continue; }
            PlayerLoop.Click(point); PlayerLoop.Frame(); break;
        case "frames": for (int i = 1; i < int.Parse(rest); i++) PlayerLoop.Frame(); break;
        case "scene": foreach (MelonMod mod in melons) mod.OnSceneWasLoaded(0, rest); break;
        case "focus": Application.isFocused = rest == "on"; break;
        case "cursor": Cursor.visible = rest == "on"; break;
        case "chat": chat.chatInput.isFocused = rest == "on"; break;
        case "quit": foreach (MelonMod mod in melons) mod.OnDeinitializeMelon(); return;
        default: Console.WriteLine("Commands: press KEYS, type TEXT, click TEXT, click X Y, frames N, scene NAME, focus on|off, cursor on|off, chat on|off, quit"); continue;
    }
    PlayerLoop.Frame();
    Print();
}

static Key? ParseKey(string name) => name switch { "Ctrl" => Key.LeftCtrl, "Alt" => Key.LeftAlt, "Shift" => Key.LeftShift, _ => Enum.TryParse(name, true, out Key key) ? key : null };

// "X Y", or the middle of the first label of the last frame with exactly that text; null if none.
static Vector2? Point(string text)
{
    string[] xy = text.Split(' ');
    if (xy.Length == 2 && float.TryParse(xy[0], out float x) && float.TryParse(xy[1], out float y)) return new Vector2(x, y);
    foreach ((string label, Rect rect) in GUI.Drawn)
        if (label == text) return new Vector2(rect.x + rect.width / 2, rect.y + rect.height / 2);
    return null;
}

// Each label of the frame once, with its rect.
static void Print()
{
    foreach (IGrouping<string, (string Text, Rect Rect)> label in GUI.Drawn.Where(d => !string.IsNullOrEmpty(d.Text)).GroupBy(d => d.Text))
        Console.WriteLine($"  {label.Key}  {label.Last().Rect}");
    Console.WriteLine("--");
}
