/*
 * Pure rule checks without a Host: chord parsing and clashes, the opacity policy per mode, timing
 * totals, key conflicts, the text editor, and reading and saving preferences.
 */
using BeetleballMenus;
using Xunit;

namespace Lordania.Tests;

public class RuleTests
{
    [Fact]
    public void ChordsParseWithModifiersAndClash()
    {
        // Case and spaces are ignored, and modifiers come out in a fixed order with Ctrl before
        // Shift.
        Assert.True(Chord.TryParse(" shift + ctrl + F ", out Chord chord));
        Assert.Equal("Ctrl+Shift+F", chord.ToString());
        // A trailing plus, two plain keys and a blank string all fail to parse.
        Assert.False(Chord.TryParse("Ctrl+", out _));
        Assert.False(Chord.TryParse("A+B", out _));
        Assert.False(Chord.TryParse(" ", out _));
        Chord.TryParse("f", out Chord plain);
        // Ctrl+Shift+F and F clash only when the flag says modifiers are ignored.
        Assert.False(chord.Clashes(plain, false));
        Assert.True(chord.Clashes(plain, true));
    }

    [Fact]
    public void OpacityFollowsTheModeAndClampsTheLevel()
    {
        // See-through applies the 0.4 level to the first two values. Solid buttons clamps 1.5 down
        // to 1, and Outlines only zeroes them.
        Assert.Equal(new OpacityPolicy(.4f, .4f, 1, 1), OpacityPolicy.For("See-through", .4f));
        Assert.Equal(new OpacityPolicy(1, 1, 1, 1), OpacityPolicy.For("Solid buttons + outlined text", 1.5f));
        Assert.Equal(new OpacityPolicy(0, 0, 1, 1), OpacityPolicy.For("Outlines only", .4f));
        // NaN falls back to full opacity, and Opaque stays at full opacity even at level 0.
        Assert.Equal(new OpacityPolicy(1, 1, 1, 1), OpacityPolicy.For("See-through", float.NaN));
        Assert.Equal(new OpacityPolicy(1, 1, 1, 1), OpacityPolicy.For("Opaque", 0));
    }

    [Fact]
    public void TimingTotalsAverageTicksPerOwnerAndResetOnDrain()
    {
        var totals = new TimingTotals();
        totals.Add("A", 2_000_000);
        totals.Add("A", -5);
        var drained = totals.Drain(10_000_000);
        // The -5 still counts as a second call, yet the figure equals the one for 2,000,000 alone,
        // so it adds no time.
        Assert.Equal((200.0, 2L), drained["A"]);
        // Draining empties the totals.
        Assert.Empty(totals.Drain(10_000_000));
    }

    static ModBinding Binding(string label, string key) => new("id." + label, "Mod", label, () => key, _ => { });

    [Fact]
    public void KeysAreCheckedAgainstF5TheModsRulesAndOtherBindings()
    {
        ModBinding target = Binding("Jump", "F7"), other = Binding("Other", "Ctrl+G");
        ModBinding broken = new("id.broken", "Mod", "Broken", () => throw new InvalidOperationException(), _ => { });
        ModBinding[] all = { target, broken, other };
        // Modifiers with no key are invalid, while a digit with Alt is valid.
        Assert.False(Keys.Validate("Ctrl+Shift", out _));
        Assert.True(Keys.Validate("Alt+Digit3", out _));
        // "None" never conflicts. The binding whose getter throws is skipped in every check below.
        Assert.Null(Keys.Conflict(target, "None", all));
        Assert.Equal("Choose a keyboard key, optionally with Ctrl, Alt or Shift.", Keys.Conflict(target, "Ctrl+Nope", all));
        Assert.Equal("F5 opens Lordania.", Keys.Conflict(target, "F5", all));
        // Ctrl+F5 differs from F5 while the target is modifier-sensitive, and F7 is the target's
        // own key.
        Assert.Null(Keys.Conflict(target, "Ctrl+F5", all));
        Assert.Null(Keys.Conflict(target, "F7", all));
        Assert.Equal("Also used by Mod: Other. Choose another key.", Keys.Conflict(target, "Ctrl+G", all));
        // Alt+G does not clash with Ctrl+G, but once modifiers are ignored, plain G does.
        Assert.Null(Keys.Conflict(target, "Alt+G", all));
        target.ModifierInsensitive = true;
        Assert.Equal("F5 opens Lordania.", Keys.Conflict(target, "Ctrl+F5", all));
        Assert.Equal("Also used by Mod: Other. Choose another key.", Keys.Conflict(target, "G", all));
        target.PlainKeyOnly = true;
        // PlainKeyOnly refuses any modifier, even on a free key.
        Assert.Equal("This mod supports a single key only.", Keys.Conflict(target, "Alt+H", all));
    }

    [Fact]
    public void TextEditorReplacesTheSelectionCutsAtTheLimitAndKeepsTheCaretInRange()
    {
        var editor = new TextEditor();
        editor.Begin("field", "old");
        // Begin selects the whole value, which is shown in brackets.
        Assert.Equal("[old]", editor.Display);
        editor.Insert("\n\b", 5);
        // The control characters are dropped, so the selection survives.
        Assert.Equal("[old]", editor.Display);
        editor.Insert("abcdefg", 5);
        // The typed text replaces the selection and is cut to the limit of 5.
        Assert.Equal("abcde|", editor.Display);
        editor.Move(-9);
        editor.Delete(true);
        editor.Delete(false);
        // Move(-9) clamps the caret to 0. Delete(true) removes nothing there, and Delete(false)
        // removes the "a" after the caret.
        Assert.Equal("|bcde", editor.Display);
        editor.Move(2);
        editor.Insert("XY", 5);
        // The caret sits after "bc". With 4 characters and a limit of 5, only the X fits.
        Assert.Equal("bcX|de", editor.Display);
        editor.SelectAll();
        editor.Delete(true);
        Assert.Equal("|", editor.Display);
        editor.Blur();
        Assert.Null(editor.Focus);
    }

    [Fact]
    public void PreferencesFallBackClampRefuseLargeFilesAndKeepABackup()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("lordania").FullName, "settings.json");
        File.WriteAllText(path, "{\"Colour\":\"Teal\",\"Transparency\":\"Glass\",\"BackgroundOpacity\":1.4,\"LastTab\":null}");
        Preferences read = Preferences.Read(path);
        // The unknown colour and mode fall back to Blue and Opaque, 1.4 is clamped to 1, and a
        // null LastTab becomes "Mods".
        Assert.Equal(("Blue", "Opaque", 1f, "Mods"), (read.Colour, read.Transparency, read.BackgroundOpacity, read.LastTab));
        read.BackgroundOpacity = float.NaN;
        read.Colour = "Pink";
        read.Save(path);
        // A NaN level is saved back as 0.7.
        Assert.Equal(.7f, Preferences.Read(path).BackgroundOpacity);
        // Saving keeps the previous file as .bak, which still holds Teal.
        Assert.Contains("Teal", File.ReadAllText(path + ".bak"));
        // One byte over 1 MiB is enough to be refused.
        File.WriteAllText(path, new string(' ', (1 << 20) + 1));
        Assert.Throws<InvalidDataException>(() => Preferences.Read(path));
    }
}
