/*
 * Two tests run a Host with no other mods. The first covers opening the menu by F5 or the corner
 * button, stepping back with Escape, and remembering the last tab across a restart. The second
 * covers registered pages, mods and bindings appearing and going with their tokens.
 */
using BeetleballMenus;
using UnityEngine.InputSystem;
using Xunit;

namespace Lordania.Tests;

public class StartTests
{
    const string NoPages = "No mods have added a page yet. Install a compatible mod and restart Beetleball.";
    const string NoKeys = "No editable shortcuts exposed yet. F5 opens Lordania.";

    [Fact]
    public void F5OrTheCornerButtonOpensTheMenuEscapeStepsBackAndTheLastTabIsSaved()
    {
        using var host = new Host();
        Assert.True(host.Shows("Lordania [F5]"));
        host.Chat.chatInput.isFocused = true;
        host.Press(Key.F5);
        // F5 is ignored while the chat input has focus.
        Assert.False(MenuHub.IsOpen);
        host.Chat.chatInput.isFocused = false;
        host.Click("Lordania [F5]");
        Assert.True(host.Shows(NoPages));

        host.Click("Keys");
        Assert.True(host.Shows(NoKeys));
        host.Press(Key.F5);
        // Closing the menu saves the open tab.
        Assert.Equal("Keys", host.Saved.LastTab);
        host.Restart();
        host.Press(Key.F5);
        Assert.True(host.Shows(NoKeys));
        // The first Escape returns from Keys to the Mods tab, and the second closes the menu.
        host.Press(Key.Escape);
        Assert.True(host.Shows(NoPages));
        host.Press(Key.Escape);
        Assert.False(MenuHub.IsOpen);
    }

    [Fact]
    public void RegisteredPagesModsAndBindingsAppearAndGoWithTheirTokens()
    {
        using var host = new Host();
        var tokens = new[]
        {
            MenuHub.Register(new MenuDefinition("tests.page", "Test page", "A page of the tests")),
            ModHub.Register(new ModDefinition("tests.mod", "Tests") { MenuId = "tests.page" }),
            BindingHub.Register(new ModBinding("tests.jump", "Tests", "Jump", () => "F7", _ => { }))
        };
        host.Press(Key.F5);
        Assert.True(host.Shows("Test page") && host.Shows("A page of the tests"));
        host.Click("Keys");
        Assert.True(host.Shows("Tests · Jump") && host.Shows("F7"));

        foreach (IDisposable token in tokens) token.Dispose();
        // One frame lets the removals show.
        host.Frame();
        Assert.True(host.Shows(NoKeys));
        host.Click("Mods");
        Assert.True(host.Shows(NoPages));
        // Lordania holds the presentation while it runs, so a second claim throws.
        Assert.Throws<InvalidOperationException>(MenuHub.ClaimPresentation);
    }
}
