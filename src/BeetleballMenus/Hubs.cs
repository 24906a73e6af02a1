using System;
using System.Collections.Generic;
using System.Linq;

namespace BeetleballMenus;

/// <summary>Shared menu: other mods register pages here and one overlay presents them.</summary>
public static class MenuHub
{
    private static IDisposable presenter;
    public static bool IsOpen { get; private set; }
    public static MenuRegistry Registry { get; } = new();
    public static IDisposable Register(MenuDefinition menu) => Registry.Register(menu);
    /// <summary>Opens the menu on the presenter's own tabs.</summary>
    public static void ShowBrowser()
    {
        IsOpen = true;
    }
    /// <summary>Opens the menu on a registered page.</summary>
    public static void Open(string id)
    {
        if (!Registry.Menus.Any(m => m.Id == id))
        {
            throw new KeyNotFoundException($"No menu page '{id}' is registered.");
        }
        IsOpen = true;
    }
    public static void Close()
    {
        IsOpen = false;
    }
    /// <summary>
    /// Only one overlay presents the menu. A second claim while one is held throws; disposing the
    /// claim closes the menu and frees it for another presenter.
    /// </summary>
    public static IDisposable ClaimPresentation()
    {
        if (presenter != null)
        {
            throw new InvalidOperationException("Another mod already presents the menu.");
        }
        presenter = new Token(() =>
        {
            presenter = null;
            IsOpen = false;
        });
        return presenter;
    }
}

public sealed class MenuRegistry
{
    private readonly Entries<MenuDefinition> menus = new();
    public IReadOnlyList<MenuDefinition> Menus => menus.List;
    public event Action Changed
    {
        add => menus.Changed += value;
        remove => menus.Changed -= value;
    }
    internal IDisposable Register(MenuDefinition menu) => menus.Add(menu);
}

/// <summary>Mod entries, each naming its page and separate window.</summary>
public static class ModHub
{
    private static readonly Entries<ModDefinition> mods = new();
    public static IReadOnlyList<ModDefinition> Mods => mods.List;
    public static event Action Changed
    {
        add => mods.Changed += value;
        remove => mods.Changed -= value;
    }
    public static IDisposable Register(ModDefinition mod) => mods.Add(mod);
}

/// <summary>Key bindings that the presenter lists, checks and may dispatch.</summary>
public static class BindingHub
{
    private static readonly Entries<ModBinding> bindings = new();
    public static IReadOnlyList<ModBinding> Bindings => bindings.List;
    public static event Action Changed
    {
        add => bindings.Changed += value;
        remove => bindings.Changed -= value;
    }
    public static IDisposable Register(ModBinding binding) => bindings.Add(binding);
}

/// <summary>Entries in registration order; adding and removing one both raise Changed.</summary>
internal sealed class Entries<T>
{
    private readonly List<T> list = new();
    public event Action Changed;
    public IReadOnlyList<T> List => list;
    /// <summary>Disposing the returned token removes the entry again.</summary>
    public IDisposable Add(T entry)
    {
        list.Add(entry);
        Changed?.Invoke();
        return new Token(() =>
        {
            if (list.Remove(entry))
            {
                Changed?.Invoke();
            }
        });
    }
}

/// <summary>Runs its action on the first Dispose only.</summary>
internal sealed class Token : IDisposable
{
    private Action release;
    public Token(Action release)
    {
        this.release = release;
    }
    public void Dispose()
    {
        var action = release;
        release = null;
        action?.Invoke();
    }
}
