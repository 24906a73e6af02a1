/*
 * The first test cycles colours and transparency modes and sets the background level with a
 * slider. It checks what is saved, what a restart restores and what a corrupt settings file falls
 * back to. The second test turns on live timing, which adds Harmony prefixes to each mod's own
 * callbacks. It checks that those hooks go away when timing is turned off or the host stops, and
 * that a scene load or loss of focus ends a key capture.
 */
using BeetleballMenus;
using HarmonyLib;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Lordania.Tests;

/// <summary>A mod with no callbacks of its own to time.</summary>
public sealed class IdleMod : MelonMod { }

public class LooksTests
{
    /// <summary>
    /// Clicks halfway between the slider title and its value label, 10 units below the label's top.
    /// This lands near the middle of the track, which the later 0.4 to 0.6 check relies on.
    /// </summary>
    static void ClickSlider(Host host, string title, string value)
    {
        Rect track = host.Find(title), label = host.Find(value);
        host.Click((track.x + label.x) / 2, label.y + 10);
    }

    [Fact]
    public void ColoursAndTransparencyCycleAreSavedAndReadBack()
    {
        using var host = new Host();
        host.Press(Key.F5);
        host.Click("Looks");
        Assert.True(host.Shows("Fredoka not loaded yet · text opacity stays at 100%"));
        // Creating the asset is enough for the next opening of the menu to report Fredoka as
        // loaded. F5 is pressed twice to close and reopen the menu.
        var font = new TMP_FontAsset { name = "Fredoka SDF", sourceFontFile = new Font { name = "Fredoka" } };
        host.Press(Key.F5);
        host.Press(Key.F5);
        Assert.True(host.Shows("Fredoka from Beetleball · text opacity stays at 100%"));
        UnityEngine.Object.Destroy(font.sourceFontFile);
        UnityEngine.Object.Destroy(font);
        // Each colour button advances one step, so one click per colour wraps back to Blue.
        foreach (string colour in Preferences.Colours) host.Click(colour + "  ›");
        Assert.True(host.Shows("Blue  ›"));
        ClickSlider(host, "Background opacity", "0.70");
        // While the mode is Opaque, the slider click leaves 0.70 unchanged. After the mode button
        // is clicked, the same click moves the saved level.
        Assert.True(host.Shows("0.70"));
        host.Click("Opaque  ›");
        ClickSlider(host, "Background opacity", "0.70");
        Assert.InRange(host.Saved.BackgroundOpacity, .4f, .6f);
        host.Click("See-through  ›");
        Assert.Equal(5, GUI.Drawn.Count(d => d.Text == "Lordania"));

        host.Restart();
        host.Press(Key.F5);
        Assert.True(host.Shows("Solid buttons + outlined text  ›"));
        host.Stop();
        // A truncated JSON file makes the settings fall back to defaults, so the mode reads Opaque
        // again.
        File.WriteAllText(Path.Combine(host.UserData, "Lordania", "settings.json"), "{");
        host.Start();
        host.Press(Key.F5);
        host.Click("Looks");
        Assert.True(host.Shows("Opaque  ›"));
    }

    [Fact]
    public void LiveTimingHooksEachModsOwnCallbacksAndSceneFocusAndQuitReset()
    {
        var timed = new FixedKeyMod();
        using var host = new Host(timed, new IdleMod());
        // Counts the Harmony prefixes on FixedKeyMod.OnUpdate, or 0 when the method has no patch
        // info.
        var hooks = () => Harmony.GetPatchInfo(typeof(FixedKeyMod).GetMethod("OnUpdate"))?.Prefixes.Count ?? 0;
        host.Press(Key.F5);
        host.Click("Performance");
        host.Click("Turn on live timing");
        Assert.Contains(GUI.Drawn, d => d.Text.EndsWith(" 3 hooks."));
        Assert.True(host.Shows("IdleMod") && host.Shows("Not measured"));
        // Lets some wall time pass before the reopened menu is expected to show the CPU table.
        Thread.Sleep(600);
        host.Press(Key.F5);
        Assert.True(host.Shows("Mod CPU · ms/frame") && GUI.Drawn.Any(d => d.Text.StartsWith("FixedKeyMod  ")));

        host.Restart();
        // Timing is still on after the restart, leaving one prefix on OnUpdate. Clicking "On" on
        // the Looks tab removes it.
        Assert.Equal(1, hooks());
        host.Press(Key.F5);
        host.Click("Looks");
        host.Click("On");
        Assert.Equal(0, hooks());

        host.Click("Keys");
        host.Click("Digit8");
        host.Lordania.OnSceneWasLoaded(1, "Arena");
        host.Frame();
        // Loading a scene ends the capture started on Digit8. The next capture is ended by loss of
        // focus.
        Assert.False(host.Shows("Press a key for Digit8 shortcut · Esc cancels"));
        host.Click("Digit8");
        Application.isFocused = false;
        host.Frame();
        Assert.False(host.Shows("Press a key for Digit8 shortcut · Esc cancels"));
        host.Stop();
        // After Stop, no patched method keeps an owner.
        Assert.All(Harmony.GetAllPatchedMethods(), m => Assert.Empty(Harmony.GetPatchInfo(m).Owners));
        // Stop released the presentation, so it can be claimed here and given back.
        MenuHub.ClaimPresentation().Dispose();
    }
}
