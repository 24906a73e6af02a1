using System.Reflection;
using BeetleballMenus;
using Il2Cpp;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The hubs, the stand-in engine and Harmony's patches are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lordania.Tests;

/// <summary>
/// The loader's and the game's part for one test: Lordania and the given mods registered and
/// initialised in a fresh UserData folder, then run frame by frame through the stand-in player loop.
/// </summary>
sealed class Host : IDisposable
{
    public readonly string UserData = Directory.CreateTempSubdirectory("lordania").FullName;
    public readonly ChatPanel Chat = new() { chatInput = new TMP_InputField() };
    public Mod Lordania;
    public Preferences Saved => Preferences.Read(Path.Combine(UserData, "Lordania", "settings.json"));

    public Host(params MelonMod[] mods)
    {
        MelonEnvironment.UserDataDirectory = UserData;
        foreach (MelonMod mod in mods) mod.Info ??= new MelonInfoAttribute(mod.GetType(), mod.GetType().Name, "1.0", "tests");
        MelonTypeBase<MelonMod>.RegisteredMelons.AddRange(mods);
        Start();
    }

    /// <summary>Quits and starts the game again with the same mods and UserData.</summary>
    public void Restart()
    {
        Stop();
        Start();
    }

    public void Start()
    {
        Lordania = new Mod { Info = typeof(Mod).Assembly.GetCustomAttribute<MelonInfoAttribute>() };
        MelonTypeBase<MelonMod>.RegisteredMelons.Insert(0, Lordania);
        foreach (MelonMod mod in MelonTypeBase<MelonMod>.RegisteredMelons) mod.OnInitializeMelon();
        PlayerLoop.Frame();
    }

    public void Stop()
    {
        foreach (MelonMod mod in MelonTypeBase<MelonMod>.RegisteredMelons) mod.OnDeinitializeMelon();
        MelonTypeBase<MelonMod>.RegisteredMelons.Remove(Lordania);
    }

    public void Frame(int count = 1)
    {
        for (int i = 0; i < count; i++) PlayerLoop.Frame();
    }

    /// <summary>The keys go down together for one frame, then come up.</summary>
    public void Press(params Key[] keys)
    {
        PlayerLoop.Press(keys);
        Frame();
        PlayerLoop.Release();
        Frame();
    }

    public void Type(string text)
    {
        PlayerLoop.Type(text);
        Frame();
    }

    public Rect Find(string text, int index = 0) => GUI.Drawn.Where(d => d.Text == text).ElementAt(index).Rect;

    /// <summary>Clicks a point, then runs the frame that carries out what the click queued.</summary>
    public void Click(float x, float y)
    {
        PlayerLoop.Click(new Vector2(x, y));
        Frame(2);
    }

    /// <summary>Clicks the middle of a label drawn in the last frame.</summary>
    public void Click(string text, int index = 0)
    {
        Rect rect = Find(text, index);
        Click(rect.x + rect.width / 2, rect.y + rect.height / 2);
    }

    public bool Shows(string text) => GUI.Drawn.Any(d => d.Text == text);

    public void Dispose()
    {
        Stop();
        MelonTypeBase<MelonMod>.RegisteredMelons.Clear();
        PlayerLoop.Release();
        Frame();
        UnityEngine.Object.Destroy(Chat);
        Application.isFocused = Cursor.visible = true;
    }
}
