/*
 * A page built from each MenuItem kind is registered together with a mod entry that has a separate
 * window. The test drives every control through clicks and typing. It then opens the window, which
 * closes the menu, and checks that the menu reopens on the same page once the window reports
 * closed.
 */
using BeetleballMenus;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Lordania.Tests;

public class PageTests
{
    [Fact]
    public void EveryKindOfControlOnAModPageWorksAndItsSeparateWindowReturnsToIt()
    {
        int count = 0, size = 0;
        bool lights = false, window = false;
        float speed = 10;
        string name = "old";
        var page = new MenuDefinition("tests.page", "Test page", "")
            .Add(MenuItem.Button("count", "Count", () => count++))
            .Add(MenuItem.Toggle("lights", "Lights", () => lights, v => lights = v))
            .Add(MenuItem.Choice("size", "Size", new[] { "Small", "Large" }, () => size, v => size = v))
            .Add(MenuItem.Slider("speed", "Speed", () => speed, v => speed = v, 10, 20))
            .Add(MenuItem.Text("name", "Name", () => name, v => name = v, 8))
            .Add(MenuItem.Text("strict", "Strict", () => "x", _ => throw new ArgumentException("Nope."), 8));
        // OpenWindow and WindowIsOpen share the window flag, so the test closes the window simply
        // by resetting it.
        var mod = new ModDefinition("tests.mod", "Test") { MenuId = "tests.page", OpenWindow = () => window = true, WindowIsOpen = () => window };
        using var host = new Host();
        using IDisposable pageToken = MenuHub.Register(page), modToken = ModHub.Register(mod);
        host.Press(Key.F5);
        Assert.True(host.Shows("Has a separate window"));
        host.Click("Open");

        host.Click("Count", 1);
        host.Click("Off");
        host.Click("Small  ›");
        Rect title = host.Find("Speed"), value = host.Find("10.00");
        // Clicking halfway between the title and the value lands mid track, which puts speed near
        // 15 in its 10 to 20 range.
        host.Click((title.x + value.x) / 2, value.y + 10);
        // One click each: count goes to 1, lights from Off to On, and size from Small (0) to Large
        // (1).
        Assert.Equal((1, true, 1), (count, lights, size));
        Assert.InRange(speed, 14, 16);

        host.Click("old");
        host.Type("new");
        host.Press(Key.Enter);
        host.Click("new");
        host.Type("lost");
        host.Press(Key.Escape);
        // Escape drops the typed "lost" and keeps the last value committed with Enter.
        Assert.Equal("new", name);
        host.Click("x");
        host.Type("y");
        host.Press(Key.Enter);
        // The message of the exception thrown by the setter is drawn 2 units above the field's
        // title.
        Assert.Equal(host.Find("Strict").y - 2, host.Find("Nope.").y);

        host.Click("Open Test window", 1);
        Assert.True(window && !MenuHub.IsOpen);
        window = false;
        // Once the window flag is false, one frame brings the menu back on the test page.
        host.Frame();
        Assert.True(MenuHub.IsOpen && host.Shows("Count"));
    }
}
