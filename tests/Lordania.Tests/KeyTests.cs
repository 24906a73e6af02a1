/*
 * One test registers two bindings and goes through capture on the Keys tab. A key already used by
 * another binding is refused, Escape cancels without closing the menu, and a Ctrl chord is saved
 * as an override. The test then checks when the chord invokes the binding, and that a restart puts
 * the saved value back.
 */
using BeetleballMenus;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Lordania.Tests;

public class KeyTests
{
    [Fact]
    public void KeysAreCapturedCheckedSavedUnboundAndDispatched()
    {
        int jumps = 0;
        string jump = "F7", other = "F9";
        using var host = new Host();
        using IDisposable jumpToken = BindingHub.Register(new ModBinding("tests.jump", "Tests", "Jump", () => jump, v => jump = v) { Invoke = () => jumps++ }),
            otherToken = BindingHub.Register(new ModBinding("tests.other", "Tests", "Other", () => other, v => other = v));
        host.Press(Key.F5);
        host.Click("Keys");
        host.Click("F7");
        Assert.True(host.Shows("Press a key for Jump · Esc cancels"));
        host.Press(Key.F9);
        // F9 is still held by Other, so the capture refuses it and Jump keeps F7.
        Assert.True(host.Shows("Also used by Tests: Other. Choose another key."));
        host.Click("F7");
        host.Press(Key.Escape);
        Assert.True(host.Shows("Key capture cancelled.") && MenuHub.IsOpen);
        host.Click("F7");
        host.Press(Key.LeftCtrl, Key.G);
        Assert.Equal("Ctrl+G", host.Saved.Overrides["tests.jump"]);
        // The third "×" on the tab clears a key. Jump keeps Ctrl+G and Other becomes "None".
        host.Click("×", 2);
        Assert.Equal(("Ctrl+G", "None"), (jump, other));

        host.Press(Key.LeftCtrl, Key.G);
        PlayerLoop.Press(Key.F5);
        host.Frame();
        PlayerLoop.Press(Key.LeftCtrl, Key.G);
        host.Frame();
        PlayerLoop.Release();
        host.Frame();
        host.Chat.chatInput.isFocused = true;
        host.Press(Key.LeftCtrl, Key.G);
        // None of the presses so far reached Jump, because the menu was open or the chat input had
        // focus.
        Assert.Equal(0, jumps);
        host.Chat.chatInput.isFocused = false;
        host.Press(Key.LeftCtrl, Key.G);
        Assert.Equal(1, jumps);
        // A binding whose key getter throws is passed over, and Jump still fires.
        using (BindingHub.Register(new ModBinding("tests.broken", "Tests", "Broken", () => throw new InvalidOperationException("No key."), _ => { }) { Invoke = () => { } }))
        {
            host.Frame();
            host.Press(Key.LeftCtrl, Key.G);
            Assert.Equal(2, jumps);
        }

        jump = "F7";
        // jump is reset by hand, so the restart must reapply the saved Ctrl+G override.
        host.Restart();
        Assert.Equal("Ctrl+G", jump);
    }
}
