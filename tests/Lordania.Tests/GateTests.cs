using System.Runtime.CompilerServices;
using BeetleballMenus;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Lordania.Tests;

/// <summary>Another mod that reads its own literal F8 every frame.</summary>
public sealed class FixedKeyMod : MelonMod
{
    public readonly List<string> Reads = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnUpdate()
    {
        var f8 = Keyboard.current[Key.F8];
        if (Input.GetKeyDown(KeyCode.F8)) Reads.Add("down");
        if (Input.GetKey(KeyCode.F8)) Reads.Add("held");
        if (Input.GetKeyUp(KeyCode.F8)) Reads.Add("up");
        if (f8.wasPressedThisFrame) Reads.Add("pressed");
        if (f8.wasReleasedThisFrame) Reads.Add("released");
    }
}

public class GateTests
{
    [Fact]
    public void OtherModsKeysAreGatedWhileTheMenuIsOpenAndTheirFixedKeyCanBeRemapped()
    {
        var mod = new FixedKeyMod();
        using var host = new Host(mod);
        host.Press(Key.F8);
        Assert.Equal(new[] { "down", "held", "pressed", "up", "released" }, mod.Reads);

        host.Press(Key.F5);
        mod.Reads.Clear();
        host.Press(Key.F8);
        Assert.Empty(mod.Reads);

        host.Click("Keys");
        Assert.True(host.Shows("Lordania.Tests · F8 shortcut"));
        host.Click("F8");
        host.Press(Key.F9);
        Assert.Equal("F9", host.Saved.Overrides["fixed.Lordania.Tests.F8"]);
        host.Press(Key.F5);
        host.Restart();
        mod.Reads.Clear();
        host.Press(Key.F8);
        Assert.DoesNotContain("down", mod.Reads);
        host.Press(Key.F9);
        Assert.Contains("down", mod.Reads);
    }
}
