/*
 * Stub mods copy the member names and types that Lordania's adapters look for. One test boots them
 * all in a Host and then walks the adapted pages, the Keys tab and the separate windows. The stub
 * ChatCommands settings use the same F5 menu key as Lordania, so startup is expected to change
 * that key and keep a backup. The final restart, with Alt+F5 already held by another binding,
 * checks that the key then becomes "None". TasMod has none of these members, so it reaches the
 * unavailable-adapter notice.
 */
using BeetleballMenus;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Mods
{
    public sealed class Prefs : MelonMod
    {
        /// <summary>
        /// The F7 default is the label clicked on the Keys tab. Pressing Digit3 afterwards must be
        /// saved back as KeyCode.Alpha3.
        /// </summary>
        public MelonPreferences_Entry<KeyCode> jumpKey = new() { Value = KeyCode.F7 };
        public MelonPreferences_Entry<bool> showHud = new();
        /// <summary>
        /// The page shows this entry as "ball Speed: 2.5": the underscore is dropped and the name
        /// is split before the capital.
        /// </summary>
        public MelonPreferences_Entry<float> _ballSpeed = new() { Value = 2.5f };
    }
}

namespace ChatCommands
{
    public sealed class Main : MelonMod
    {
        /// <summary>
        /// This one default binding produces the "dung 3" row on the Commands page and the
        /// "Commands · dung 3" entry on the Keys tab.
        /// </summary>
        public sealed class Binding { public string Command = "dung 3", Key = "F6"; }
        public sealed class Options { public string MenuKey = "F5"; public List<Binding> Bindings = new() { new() }; }
        public Options Settings = new();
        public string Ran;
        public override void OnInitializeMelon()
        {
            Directory.CreateDirectory(Path.Combine(MelonEnvironment.UserDataDirectory, "ChatCommandsPlus"));
            // This F5 menu key clashes with Lordania's own F5. The test expects it rewritten to
            // Alt+F5, with a settings.json.before-lordania.bak copy kept.
            File.WriteAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "ChatCommandsPlus", "settings.json"), "{\"MenuKey\":\"F5\"}");
        }
        void SaveSettings() { }
        /// <summary>
        /// Records the text that the Run command button passes, so the test can check it after the
        /// binding is edited to "zap".
        /// </summary>
        void ExecuteTextSilently(string text) { Ran = text; }
    }
}

namespace GoalSpeedImpact
{
    public sealed class GoalSpeedImpactMod : MelonMod
    {
        public MelonPreferences_Entry<float> impactScale = new() { Value = 1 };
        public int Saves;
        void ClampSettings() { }
        /// <summary>
        /// Counts saves, so the test can check that a valid entry saves once and the refused NaN
        /// saves nothing.
        /// </summary>
        void Save() { Saves++; }
    }
}

namespace BeetleballGoalSpeedometer
{
    public sealed class SpeedometerMod : MelonMod
    {
        public bool _showStats;
        /// <summary>
        /// The test opens this through the menu and then clears the flag itself, to see the menu
        /// come back on the next frame.
        /// </summary>
        void SetStatsVisible(bool visible) { _showStats = visible; }
    }
}

namespace BeetleballReplayMod
{
    /// <summary>
    /// The test opens the browser through the menu and later sets it to null, which must also count
    /// as closed.
    /// </summary>
    public sealed class Browser { public bool Visible; void Toggle() { Visible = !Visible; } }
    public sealed class BeetleballReplayMod : MelonMod { public Browser _browser = new(); }
}

namespace BeetleballTAS
{
    /// <summary>Lacks the settings its adapter reads.</summary>
    public sealed class TasMod : MelonMod { }
}

namespace Lordania.Tests
{
    public class AdapterTests
    {
        [Fact]
        public void OtherModsPreferencesAndNamedPagesAreAdapted()
        {
            Mods.Prefs prefs = new();
            ChatCommands.Main commands = new();
            GoalSpeedImpact.GoalSpeedImpactMod impact = new();
            BeetleballGoalSpeedometer.SpeedometerMod speedometer = new();
            BeetleballReplayMod.BeetleballReplayMod replay = new();
            using var host = new Host(prefs, commands, impact, speedometer, replay, new BeetleballTAS.TasMod());
            Assert.Equal("Alt+F5", commands.Settings.MenuKey);
            Assert.True(File.Exists(Path.Combine(host.UserData, "ChatCommandsPlus", "settings.json.before-lordania.bak")));
            host.Press(Key.F5);
            host.Click("TasMod");
            // A mod that is found but lacks the members its adapter reads gets this notice in
            // place of a page.
            Assert.True(host.Shows("Loaded, but this build's adapter is unavailable. Use its original menu."));

            host.Click("Prefs");
            host.Click("Off");
            // The toggle was drawn as "Off", so one click sets showHud to true.
            Assert.True(prefs.showHud.Value && host.Shows("ball Speed: 2.5"));
            host.Click("Commands");
            host.Click("dung 3");
            host.Type("zap");
            host.Press(Key.Enter);
            // Index 1 takes the second drawn label with this text.
            host.Click("Run command", 1);
            Assert.Equal("zap", commands.Ran);
            host.Click("GoalSpeedImpactMod");
            host.Click("1");
            host.Type("NaN");
            host.Press(Key.Enter);
            // NaN is refused with a message, and the entry keeps its value of 1.
            Assert.True(host.Shows("Enter a finite number.") && impact.impactScale.Value == 1);
            host.Click("1");
            host.Type("2.5");
            host.Press(Key.Enter);
            Assert.Equal((2.5f, 1), (impact.impactScale.Value, impact.Saves));

            host.Click("Keys");
            Assert.True(host.Shows("Commands · Open menu") && host.Shows("Alt+F5") && host.Shows("Commands · dung 3"));
            host.Click("F7");
            host.Press(Key.Digit3);
            Assert.Equal(KeyCode.Alpha3, prefs.jumpKey.Value);
            Assert.True(host.Shows("Digit3"));

            host.Click("Goal Speedometer");
            host.Click("Open Goal Speedometer window", 1);
            // Opening the separate window closes the menu. The first frame after the window
            // reports closed reopens the menu.
            Assert.True(speedometer._showStats && !MenuHub.IsOpen);
            speedometer._showStats = false;
            host.Frame();
            Assert.True(MenuHub.IsOpen);
            host.Click("Replay");
            host.Click("Open Replay window", 1);
            Assert.True(replay._browser.Visible && !MenuHub.IsOpen);
            replay._browser = null;
            host.Frame();
            Assert.True(MenuHub.IsOpen);

            using IDisposable taken = BindingHub.Register(new ModBinding("tests.taken", "Tests", "Taken", () => "Alt+F5", _ => { }));
            // With Alt+F5 taken by another binding, the restarted adapter cannot use it and sets
            // the commands menu key to "None".
            host.Restart();
            Assert.Equal("None", commands.Settings.MenuKey);
        }
    }
}
