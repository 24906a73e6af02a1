/*
 * FixedKeyMod polls digit 8 every frame through both the legacy Input class and the Input System.
 * The test checks two things: those reads come back empty while the menu is open, and they follow
 * a remap made on the Keys tab. The remap is stored under the override id
 * "fixed.Lordania.Tests.Digit8" and applies after a restart.
 */
using System.Runtime.CompilerServices;
using BeetleballMenus;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Lordania.Tests;

/// <summary>Another mod that reads its own literal 8 every frame.</summary>
public sealed class FixedKeyMod : MelonMod
{
    public readonly List<string> Reads = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnUpdate()
    {
        var digit = Keyboard.current[Key.Digit8];
        if (Input.GetKeyDown(KeyCode.Alpha8)) Reads.Add("down");
        if (Input.GetKey(KeyCode.Alpha8)) Reads.Add("held");
        if (Input.GetKeyUp(KeyCode.Alpha8)) Reads.Add("up");
        if (digit.wasPressedThisFrame) Reads.Add("pressed");
        if (digit.wasReleasedThisFrame) Reads.Add("released");
    }
}

public class GateTests
{
    [Fact]
    public void OtherModsKeysAreGatedWhileTheMenuIsOpenAndTheirFixedKeyCanBeRemapped()
    {
        var mod = new FixedKeyMod();
        using var host = new Host(mod);
        host.Press(Key.Digit8);
        // Press holds the key for one frame and releases it on the next. So down, held and pressed
        // arrive in the first frame, and up and released arrive in the second.
        Assert.Equal(new[] { "down", "held", "pressed", "up", "released" }, mod.Reads);

        host.Press(Key.F5);
        mod.Reads.Clear();
        host.Press(Key.Digit8);
        // With the menu open, no read of digit 8 reports anything.
        Assert.Empty(mod.Reads);

        host.Click("Keys");
        Assert.True(host.Shows("Lordania.Tests · Digit8 shortcut"));
        host.Click("Digit8");
        host.Press(Key.F9);
        Assert.Equal("F9", host.Saved.Overrides["fixed.Lordania.Tests.Digit8"]);
        host.Press(Key.F5);
        host.Restart();
        mod.Reads.Clear();
        host.Press(Key.Digit8);
        // After the remap, digit 8 still reports held and its release, but its down and pressed
        // edges now come from F9.
        Assert.Equal(new[] { "held", "up", "released" }, mod.Reads);
        mod.Reads.Clear();
        host.Press(Key.F9);
        Assert.Equal(new[] { "down", "pressed" }, mod.Reads);
    }
}
