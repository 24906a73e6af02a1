using System;
using System.Collections.Generic;

namespace BeetleballMenus;

/// <summary>One page of a mod: a title, a line of description and its items in order.</summary>
public sealed class MenuDefinition
{
    private readonly List<MenuItem> items = new();
    public MenuDefinition(string id, string title, string description)
    {
        Id = id; Title = title; Description = description;
    }
    public string Id { get; }
    public string Title { get; }
    public string Description { get; }
    public IReadOnlyList<MenuItem> Items => items;
    /// <summary>Returns this definition, so items can be chained.</summary>
    public MenuDefinition Add(MenuItem item)
    {
        items.Add(item);
        return this;
    }
}

public enum MenuItemKind
{
    Label, Header, Button, Toggle, Choice, Slider, Number
}

/// <summary>One control of a page, reading and applying its value through the owning mod.</summary>
public sealed class MenuItem
{
    private readonly Func<object> read;
    private readonly Action<object> apply;
    private MenuItem(string id, string title, MenuItemKind kind, Func<object> read, Action<object> apply)
    {
        Id = id; Title = title; Kind = kind; this.read = read; this.apply = apply;
    }
    public string Id { get; }
    public string Title { get; }
    public MenuItemKind Kind { get; }
    public IReadOnlyList<string> Choices { get; private init; }
    public float Minimum { get; private init; }
    public float Maximum { get; private init; }
    public int TextLimit { get; private init; }
    /// <summary>Hides the item while it answers false.</summary>
    public Func<bool> Visible { get; set; }
    /// <summary>Greys the item out while it answers false.</summary>
    public Func<bool> Enabled { get; set; }
    public object ReadValue() => read?.Invoke();
    /// <summary>Hands the value to the mod; a button runs its action.</summary>
    public void ApplyValue(object value)
    {
        apply(value);
    }
    public static MenuItem Label(string id, Func<string> text) => new(id, "", MenuItemKind.Label, text, _ => { });
    public static MenuItem Button(string id, string title, Action action) => new(id, title, MenuItemKind.Button, null, _ => action());
    public static MenuItem Toggle(string id, string title, Func<bool> get, Action<bool> set) =>
        new(id, title, MenuItemKind.Toggle, () => get(), value => set((bool)value));
    public static MenuItem Choice(string id, string title, string[] choices, Func<int> get, Action<int> set) =>
        new(id, title, MenuItemKind.Choice, () => get(), value => set((int)value)) { Choices = choices };
    public static MenuItem Slider(string id, string title, Func<float> get, Action<float> set, float minimum, float maximum) =>
        new(id, title, MenuItemKind.Slider, () => get(), value => set((float)value)) { Minimum = minimum, Maximum = maximum };
    /// <summary>
    /// A text field takes the Number kind, which presenters edit as typed text; the mod's setter
    /// checks and converts what was typed.
    /// </summary>
    public static MenuItem Text(string id, string title, Func<string> get, Action<string> set, int limit) =>
        new(id, title, MenuItemKind.Number, get, value => set((string)value)) { TextLimit = limit };
}

/// <summary>A mod as the menu lists it, with its page and separate window.</summary>
public sealed class ModDefinition
{
    public ModDefinition(string id, string name)
    {
        Id = id; Name = name;
    }
    public string Id { get; }
    public string Name { get; }
    public string Description { get; set; } = "";
    /// <summary>Id of the registered page that belongs to this mod.</summary>
    public string MenuId { get; set; }
    /// <summary>Opens the mod's own window, where it has one.</summary>
    public Action OpenWindow { get; set; }
    public Func<bool> WindowIsOpen { get; set; }
}

/// <summary>A key of a mod, read and written as chord text such as "Ctrl+F8" or "None".</summary>
public sealed class ModBinding
{
    private readonly Func<string> get;
    private readonly Action<string> set;
    public ModBinding(string id, string owner, string label, Func<string> get, Action<string> set)
    {
        Id = id; Owner = owner; Label = label; this.get = get; this.set = set;
    }
    public string Id { get; }
    public string Owner { get; }
    public string Label { get; }
    public string Get() => get();
    public void Set(string value)
    {
        set(value);
    }
    /// <summary>The mod reads one key alone, so chords with modifiers are refused.</summary>
    public bool PlainKeyOnly { get; set; }
    /// <summary>The mod fires whatever modifiers are held, so clashes ignore them.</summary>
    public bool ModifierInsensitive { get; set; }
    /// <summary>Run by the presenter when the chord is pressed; null when the mod reads its key itself.</summary>
    public Action Invoke { get; set; }
    /// <summary>While it answers false, the presenter does not run Invoke.</summary>
    public Func<bool> Available { get; set; }
    /// <summary>Where the key works, shown beside it.</summary>
    public string Context { get; set; } = "";
}
