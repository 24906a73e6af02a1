/*
 * Runs an in-game settings menu for other mods, drawn with Unity IMGUI and opened by F5 or a
 * corner button, with pages for mod menus, editable shortcuts, appearance and per-mod CPU timing.
 * OnGUI only draws and reads the current state, and user actions are queued as delegates. OnUpdate
 * runs those queued actions first, rebuilds the cached menus, mods and bindings when a hub change
 * event has set the dirty flag, then handles key capture, Escape, F5, tracking of separate mod
 * windows and shortcut dispatch while the menu is closed. Choose, Close and ToggleMenu share the
 * reset of transient state (capture, editor focus, slider drag) and persist the current tab
 * through Save.
 */
using BeetleballMenus;
using Il2Cpp;
using Il2CppTMPro;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TextEditor = BeetleballMenus.TextEditor;

[assembly: MelonLoader.MelonInfo(typeof(Lordania.Mod), "Lordania", "0.1.1", "landavan")]

namespace Lordania
{
    public sealed class Mod : MelonLoader.MelonMod
    {
        /// <summary>
        /// Timing hooks, turned on from saved settings when adapters are first built or later
        /// through SetPerformance; its Snapshot feeds both the corner meter and the Performance
        /// tab.
        /// </summary>
        private readonly Performance performance = new();
        /// <summary>
        /// Installed over the assemblies of other loaded mods so their own shortcut handling can be
        /// held back; its static WaitForRelease flag also blocks this class's dispatch until every
        /// key is up.
        /// </summary>
        private readonly ShortcutGate gate = new();
        /// <summary>
        /// Actions recorded while drawing and run at the start of the next OnUpdate, so settings,
        /// tabs and bindings change outside the IMGUI pass.
        /// </summary>
        private readonly Queue<Action> queued = new();
        private readonly TextEditor editor = new();
        private Preferences settings = new();
        /// <summary>
        /// Result of claiming the menu presentation; if the claim throws, initialization stops and
        /// the mod neither draws nor updates.
        /// </summary>
        private IDisposable? presenter;
        /// <summary>
        /// Null until the first OnUpdate, which builds it; a later refresh disposes it and
        /// discovers again.
        /// </summary>
        private LegacyAdapters? adapters;
        /// <summary>
        /// Starts true and is set again by any hub Changed event; Refresh clears it after copying
        /// the hub lists.
        /// </summary>
        private bool dirty = true;
        private bool initialized;
        /// <summary>
        /// Starts true so the first drawn frame builds a skin; appearance edits and scene loads set
        /// it to rebuild.
        /// </summary>
        private bool skinDirty = true;
        private Skin? skin;
        private string settingsFile = "";
        /// <summary>
        /// Either one of the four built-in tab names or the Id of a registered MenuDefinition.
        /// </summary>
        private string tab = "Mods";
        /// <summary>
        /// Zero-based; the next-page button increments without a bound and Page clamps it to the
        /// last page while drawing.
        /// </summary>
        private int page;
        private int tabOffset;
        private string status = "";
        private float scale = 1f;
        private ModBinding? capture;
        /// <summary>
        /// Frame on which capture started, so the click or key that began capturing is not taken as
        /// the new key.
        /// </summary>
        private int captureFrame;
        private ModDefinition? external;
        /// <summary>
        /// Set once the separate window has been seen open; only then does a closed window count as
        /// the user closing it.
        /// </summary>
        private bool sawExternal;
        private string externalReturn = "Mods";
        /// <summary>
        /// Id of the slider being dragged, cleared on mouse release, tab change, close and scene
        /// load.
        /// </summary>
        private string? dragging;
        private MenuDefinition[] menus = Array.Empty<MenuDefinition>();
        private ModDefinition[] mods = Array.Empty<ModDefinition>();
        private ModBinding[] bindings = Array.Empty<ModBinding>();
        private MelonLoader.MelonMod[] loaded = Array.Empty<MelonLoader.MelonMod>();
        private readonly List<IDisposable> owned = new();
        /// <summary>
        /// Last error message per control id (prefix + "/" + item id), shown on the row until the
        /// value applies or the tab changes.
        /// </summary>
        private readonly Dictionary<string, string> rowErrors = new();
        private ChatPanel[] chats = Array.Empty<ChatPanel>();

        /// <summary>
        /// Draws nothing until initialization succeeded, and every GUI state value it changes is
        /// captured first and restored in the finally block so other IMGUI code sees its own
        /// settings.
        /// </summary>
        public override void OnGUI()
        {
            if (!initialized) return;
            // The launcher button shows whenever the cursor is visible and no separate mod window
            // is being tracked.
            bool launcherVisible = Cursor.visible && external is null;
            if (!MenuHub.IsOpen && !performance.Enabled && !launcherVisible) return;
            Matrix4x4 guiMatrix = GUI.matrix;
            Color guiColor = GUI.color, guiBackgroundColor = GUI.backgroundColor, guiContentColor = GUI.contentColor;
            int guiDepth = GUI.depth;
            bool guiEnabled = GUI.enabled;
            try
            {
                // A pending rebuild disposes the old skin; the null-coalescing line after it
                // covers a skin that was never built.
                if (skinDirty) { skin?.Dispose(); skin = new Skin(settings); skinDirty = false; }
                skin ??= new Skin(settings);
                GUI.contentColor = Color.white; GUI.backgroundColor = Color.white; GUI.color = Color.white; GUI.enabled = true;
                GUI.depth = -1400;
                // Scales the layout to a 1400-pixel design width: 1920 wide gives 1.37, clamped to
                // 1.3, and 800 wide gives 0.57, clamped to 0.65.
                scale = Math.Clamp(Screen.width / 1400f, .65f, 1.3f);
                if (launcherVisible)
                {
                    // The launcher uses raw screen pixels: at most 280 wide, 15 from the right
                    // edge and 192 above the bottom, but never higher than 12 from the top.
                    GUI.matrix = Matrix4x4.identity;
                    float launcherWidth = Math.Min(280, Screen.width - 24);
                    Rect native = new(Screen.width - launcherWidth - 15f, Math.Max(12, Screen.height - 192), launcherWidth, 40f);
                    if (skin.Click(native, "Lordania [F5]", MenuHub.IsOpen)) Queue(ToggleMenu);
                }
                // From here on coordinates are in scaled units, so width and height are the screen
                // size divided by scale.
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
                float width = Screen.width / scale, height = Screen.height / scale;
                if (!MenuHub.IsOpen)
                {
                    if (performance.Enabled) DrawMeter(width, height, launcherVisible);
                    return;
                }
                // Margins are divided by scale so they stay 16 and 12 real pixels, and the panel
                // takes 51% of the screen height.
                Rect panel = new(16 / scale, 12 / scale, width - 32 / scale, Screen.height * .51f / scale);
                GUI.Box(panel, "", skin.Panel);
                skin.Label(new Rect(panel.x + 20, panel.y + 9, 250, 38), "Lordania", skin.Title);
                skin.Label(new Rect(panel.x + 280, panel.y + 12, panel.width - 530, 30), "F5 · close     " + skin.FontStatus, skin.Small);
                if (tab == "Mods" && skin.Click(new Rect(panel.xMax - 197, panel.y + 12, 130, 29), "Refresh pages"))
                    Queue(RefreshAdapters);
                // Returns at once so nothing else is drawn against a menu that is about to close.
                if (skin.Click(new Rect(panel.xMax - 52, panel.y + 12, 32, 29), "×")) { Queue(Close); return; }
                DrawTabs(panel);
                Rect body = new(panel.x + 20, panel.y + 98, panel.width - 40, panel.height - 149);
                if (tab == "Mods") DrawMods(body);
                else if (tab == "Keys") DrawKeys(body);
                else if (tab == "Looks") DrawLooks(body);
                else if (tab == "Performance") DrawPerformance(body);
                else { MenuDefinition? def = menus.FirstOrDefault(m => m.Id == tab); if (def != null) DrawMenu(body, def); else skin.Label(body, "This mod's page is no longer available."); }
                // While a key is being captured, the footer gives the capture prompt in place of
                // the status message.
                skin.Label(new Rect(panel.x + 20, panel.yMax - 42, panel.width - 255, 31), capture != null ? "Press a key for " + capture.Label + " · Esc cancels" : status, skin.Small);
                if (skin.Click(new Rect(panel.xMax - 210, panel.yMax - 40, 34, 28), "‹")) { page = Math.Max(0, page - 1); editor.Blur(); }
                skin.Label(new Rect(panel.xMax - 169, panel.yMax - 40, 100, 28), "Page " + (page + 1), skin.Small);
                if (skin.Click(new Rect(panel.xMax - 55, panel.yMax - 40, 34, 28), "›")) { page++; editor.Blur(); }
                Event current = Event.current;
                // Consumes input events after all controls have read them, so other GUI code drawn
                // later does not react to clicks and keys on the menu.
                if (current.type is EventType.KeyDown or EventType.MouseDown or EventType.MouseUp or EventType.ScrollWheel) current.Use();
                // Uses rawType because Use has already changed type to Used; the raw MouseUp still
                // ends any slider drag.
                if (current.rawType == EventType.MouseUp) dragging = null;
            }
            catch (Exception e)
            {
                // Any drawing failure is logged and the menu is closed on the next update rather
                // than retried each frame.
                LoggerInstance.Error("Lordania drawing: " + e);
                Queue(Close);
            }
            finally
            {
                GUI.matrix = guiMatrix; GUI.color = guiColor; GUI.backgroundColor = guiBackgroundColor; GUI.contentColor = guiContentColor; GUI.depth = guiDepth; GUI.enabled = guiEnabled;
            }
        }

        /// <summary>
        /// Lists the four built-in tabs followed by one tab per registered menu, skips the first
        /// tabOffset entries and lays the rest left to right until the next one would pass the
        /// arrow buttons.
        /// </summary>
        private void DrawTabs(Rect panel)
        {
            List<(string, string)> list = new() { ("Mods", "Mods"), ("Keys", "Keys"), ("Looks", "Looks"), ("Performance", "Performance") };
            list.AddRange(menus.Select(m => (m.Id, m.Title)));
            float x = panel.x + 20, y = panel.y + 55, limit = panel.xMax - 95;
            // Keeps the offset valid when menus disappear, for example 2 after the list shrinks to
            // 2 entries becomes 1.
            tabOffset = Math.Clamp(tabOffset, 0, Math.Max(0, list.Count - 1));
            foreach ((string id, string label) in list.Skip(tabOffset))
            {
                // Width grows 9 per character: "Performance" gives 11*9+24 = 123, while "Mods"
                // gives 60 and is raised to 70.
                float w = Math.Clamp(label.Length * 9f + 24, 70, 210);
                if (x + w > limit) break;
                if (skin!.Click(new Rect(x, y, w, 32), label, tab == id)) Queue(() => Choose(id));
                x += w + 7;
            }
            if (skin!.Click(new Rect(panel.xMax - 84, y, 28, 32), "‹")) tabOffset = Math.Max(0, tabOffset - 1);
            if (skin!.Click(new Rect(panel.xMax - 50, y, 28, 32), "›")) tabOffset = Math.Min(list.Count - 1, tabOffset + 1);
        }

        /// <summary>
        /// Two columns of rows 60 units tall, at least one row: a body 300 tall holds 5 rows, so 10
        /// cells per page.
        /// </summary>
        private int Capacity(Rect body) => Math.Max(1, (int)(body.height / 60)) * 2;
        private Rect Cell(Rect body, int index)
        {
            int rows = Math.Max(1, (int)(body.height / 60));
            float width = (body.width - 14) / 2;
            // Fills column by column: with 5 rows, index 7 lands in column 7/5 = 1 and row 7%5 =
            // 2, that is 120 below the top.
            return new Rect(body.x + index / rows * (width + 14), body.y + index % rows * 60, width, 54);
        }

        private IEnumerable<(T, Rect)> Page<T>(Rect body, IReadOnlyList<T> list)
        {
            int capacity = Capacity(body);
            // Clamps page to the last page that has items: 23 items at 10 per page allow pages 0
            // to 2, and an empty list forces page 0.
            page = Math.Clamp(page, 0, Math.Max(0, (list.Count - 1) / capacity));
            // Yields only the current page's items, each with its cell counted from the start of
            // the page.
            for (int i = page * capacity; i < Math.Min(list.Count, (page + 1) * capacity); i++) yield return (list[i], Cell(body, i - page * capacity));
        }

        private void DrawMods(Rect body)
        {
            foreach ((MenuDefinition menu, Rect r) in Page(body, menus))
            {
                GUI.Box(r, "", skin!.Row); skin.Label(new Rect(r.x + 12, r.y + 2, r.width - 118, 26), menu.Title);
                // When the menu's mod opens its own window, that fact replaces the menu
                // description.
                string line = mods.FirstOrDefault(m => m.MenuId == menu.Id)?.OpenWindow != null ? "Has a separate window" : menu.Description;
                skin.Label(new Rect(r.x + 12, r.y + 28, r.width - 118, 22), line, skin.Small);
                if (skin.Click(new Rect(r.xMax - 100, r.y + 10, 88, 32), "Open")) { string id = menu.Id; Queue(() => Choose(id)); }
            }
            if (menus.Length == 0) skin!.Label(body, "No mods have added a page yet. Install a compatible mod and restart Beetleball.");
        }

        private void DrawKeys(Rect body)
        {
            foreach ((ModBinding binding, Rect r) in Page(body, bindings))
            {
                GUI.Box(r, "", skin!.Row); skin.Label(new Rect(r.x + 12, r.y + 2, r.width - 176, 25), binding.Owner + " · " + binding.Label);
                // The subtitle shows how the binding is dispatched: plain-key bindings stay with
                // their own mod, bindings with Invoke are fired by OnUpdate here, and others show
                // their context.
                skin.Label(new Rect(r.x + 12, r.y + 27, r.width - 176, 23), binding.PlainKeyOnly ? "Single key · original mod dispatch" : binding.Invoke != null ? "Lordania dispatch" : binding.Context, skin.Small);
                // A getter that throws is shown as "Unavailable" instead of breaking the whole
                // tab.
                string value; try { value = binding.Get(); } catch { value = "Unavailable"; }
                // Starts capture through the queue and records the frame, so OnUpdate only accepts
                // a key from a later frame.
                if (skin.Click(new Rect(r.xMax - 162, r.y + 9, 105, 34), capture == binding ? "Press key…" : value)) Queue(() => { capture = binding; captureFrame = Time.frameCount; editor.Blur(); status = ""; });
                // Clearing goes through Assign, so "None" is still subject to its conflict check.
                if (skin.Click(new Rect(r.xMax - 51, r.y + 9, 39, 34), "×")) Queue(() => Assign(binding, "None"));
            }
            if (bindings.Length == 0) skin!.Label(body, "No editable shortcuts exposed yet. F5 opens Lordania.");
        }

        private void DrawLooks(Rect body)
        {
            // The items are rebuilt on every draw; each setter marks the skin for rebuild and
            // saves settings immediately.
            MenuItem opacity = MenuItem.Slider("opacity", "Background opacity", () => settings.BackgroundOpacity, v => { settings.BackgroundOpacity = v; skinDirty = true; Save(); }, 0, 1);
            // Opacity is only editable in the two transparency modes that draw a see-through
            // background.
            opacity.Enabled = () => settings.Transparency is "See-through" or "Solid buttons + outlined text";
            List<MenuItem> items = new()
            {
                MenuItem.Choice("colour", "Colours", Preferences.Colours, () => Array.IndexOf(Preferences.Colours, settings.Colour), v => { settings.Colour = Preferences.Colours[v]; skinDirty = true; Save(); }),
                MenuItem.Choice("mode", "Transparency", Preferences.Modes, () => Array.IndexOf(Preferences.Modes, settings.Transparency), v => { settings.Transparency = Preferences.Modes[v]; skinDirty = true; Save(); }),
                opacity,
                MenuItem.Label("font", () => skin!.FontStatus + " · text opacity stays at 100%"),
                MenuItem.Label("shape", () => "Wide menu · top half of the screen"),
                MenuItem.Toggle("measure", "Show mod performance", () => settings.MeasurePerformance, v => SetPerformance(v))
            };
            // A saved colour or mode missing from its array reads as index -1, which DrawControl
            // rejects and shows as "Unavailable".
            foreach ((MenuItem item, Rect r) in Page(body, items)) DrawControl(r, item, "looks.");
        }

        /// <summary>
        /// Turning timing on installs hooks over the loaded mods, turning it off disposes them;
        /// either way the choice is saved and explained in the status line.
        /// </summary>
        private void SetPerformance(bool value)
        {
            settings.MeasurePerformance = value;
            if (value) performance.Enable(loaded);
            else performance.Dispose();
            Save();
            status = value ? "Timing active. Callback CPU time only; no resource polling." : "Timing off; measurement hooks removed.";
        }

        private void DrawPerformance(Rect body)
        {
            if (!performance.Enabled)
            {
                skin!.Label(new Rect(body.x, body.y, body.width, 42), "Performance is off. No timing hooks are installed.");
                if (skin.Click(new Rect(body.x, body.y + 53, 220, 34), "Turn on live timing")) Queue(() => SetPerformance(true));
                return;
            }
            (string, (double, long))[] rows = loaded.Select(m => (m.Info.Name, performance.Snapshot.GetValueOrDefault(m.Info.Name))).OrderByDescending(m => m.Item2.Milliseconds).ToArray();
            foreach (((string name, (double avg, long total)), Rect r) in Page(body, rows))
            {
                GUI.Box(r, "", skin!.Row); skin.Label(new Rect(r.x + 12, r.y + 3, r.width - 140, 25), name);
                skin.Label(new Rect(r.x + 12, r.y + 27, r.width - 20, 22), total + " measured callbacks / latest interval", skin.Small);
                // Mods the timer could not hook show "Not measured" instead of a misleading zero.
                skin.Label(new Rect(r.xMax - 130, r.y + 4, 118, 27), performance.Supported.Contains(name) ? avg.ToString("0.000") + " ms/frame" : "Not measured");
            }
            // Rewritten on every draw of this tab, so earlier status messages are replaced while
            // it is visible.
            status = "Inclusive callback CPU time · GPU, worker tasks and native patches are not attributed. " + performance.HookCount + " hooks.";
        }

        private void DrawMeter(float width, float height, bool launcherVisible)
        {
            // Takes the five slowest entries; the box is anchored bottom-right and grows 26 per
            // row, so 3 rows give 43+78 = 121 high.
            KeyValuePair<string, (double avg, long total)>[] rows = performance.Snapshot.OrderByDescending(x => x.Value.Milliseconds).Take(5).ToArray();
            // Lifts the meter above the launcher button when that button is shown.
            float bottomMargin = launcherVisible ? 240 / scale : 12f;
            Rect r = new(width - 360, height - bottomMargin - 43 - rows.Length * 26, 344, 43 + rows.Length * 26);
            GUI.Box(r, "", skin!.Panel); skin.Label(new Rect(r.x + 12, r.y + 5, 320, 25), "Mod CPU · ms/frame", skin.Small);
            for (int i = 0; i < rows.Length; i++) skin.Label(new Rect(r.x + 12, r.y + 32 + i * 26, 320, 23), rows[i].Key + "  " + rows[i].Value.avg.ToString("0.000"), skin.Small);
        }

        private void DrawMenu(Rect body, MenuDefinition menu)
        {
            List<MenuItem> items = new();
            ModDefinition? mod = mods.FirstOrDefault(m => m.MenuId == menu.Id);
            // A separate-window button is placed first on the page when the mod can open one.
            if (mod?.OpenWindow != null) items.Add(MenuItem.Button("external", "Open " + mod.Name + " window", () => OpenSeparate(mod)));
            foreach (MenuItem item in menu.Items)
            {
                // A visibility check that throws records the error for that row and still shows
                // the item.
                try { if (item.Visible?.Invoke() ?? true) items.Add(item); }
                catch (Exception e) { rowErrors[menu.Id + "/" + item.Id] = e.Message; items.Add(item); }
            }
            foreach ((MenuItem item, Rect rect) in Page(body, items)) DrawControl(rect, item, menu.Id);
        }

        private void DrawControl(Rect rect, MenuItem item, string prefix)
        {
            // This id keys row errors, slider dragging and text-editor focus, so it must be unique
            // per page and control.
            string id = prefix + "/" + item.Id;
            GUI.Box(rect, "", skin!.Row);
            bool guiEnabled = GUI.enabled;
            try
            {
                // Disables the control when its Enabled callback returns false; the previous value
                // is restored in finally.
                GUI.enabled = item.Enabled?.Invoke() ?? true;
                if (item.Kind == MenuItemKind.Label) skin.Label(new Rect(rect.x + 12, rect.y + 5, rect.width - 24, 44), item.ReadValue()?.ToString() ?? "", skin.Small);
                else if (item.Kind == MenuItemKind.Header) skin.Label(new Rect(rect.x + 12, rect.y + 5, rect.width - 24, 44), item.Title);
                else
                {
                    skin.Label(new Rect(rect.x + 12, rect.y + 2, rect.width - 24, 23), item.Title);
                    Rect action = new(rect.x + 12, rect.y + 27, rect.width - 24, 22);
                    // Wraps ApplyValue so it runs later from the queue, checks Enabled again then,
                    // clears the row error on success, and on failure records the message and
                    // rethrows so OnUpdate also reports it.
                    void Queue(object? value) => this.Queue(() => { if (item.Enabled?.Invoke() ?? true) { try { item.ApplyValue(value); rowErrors.Remove(id); } catch (Exception e) { rowErrors[id] = e.GetBaseException().Message; throw; } } });
                    if (item.Kind == MenuItemKind.Button && skin.Click(action, item.Title)) Queue(null);
                    else if (item.Kind == MenuItemKind.Toggle) { bool value = (bool)item.ReadValue()!; if (skin.Click(action, value ? "On" : "Off", value)) Queue(!value); }
                    else if (item.Kind == MenuItemKind.Choice)
                    {
                        // Reads the current index, rejects one outside the list, and a click
                        // advances cyclically: with 3 choices index 2 goes to 0.
                        int value = (int)item.ReadValue()!; if (value < 0 || value >= item.Choices!.Count) throw new InvalidOperationException("Invalid choice index.");
                        if (skin.Click(action, item.Choices[value] + "  ›")) Queue((value + 1) % item.Choices.Count);
                    }
                    else if (item.Kind == MenuItemKind.Slider)
                    {
                        // A non-finite value would put the knob at an undefined position, so the
                        // row is shown as unavailable instead.
                        float value = (float)item.ReadValue()!; if (!float.IsFinite(value)) throw new InvalidOperationException("Invalid slider value.");
                        Rect track = new(action.x, action.y + 5, action.width - 85, 11); GUI.Box(track, "", skin.Field);
                        // Knob offset is the clamped value's share of the range times track width
                        // minus knob width: 0.5 in 0..1 on a 200-wide track puts it at 94.
                        GUI.Box(new Rect(track.x + (Math.Clamp(value, item.Minimum, item.Maximum) - item.Minimum) / (item.Maximum - item.Minimum) * (track.width - 12), track.y - 3, 12, 17), "", skin.Selected);
                        skin.Label(new Rect(action.xMax - 78, action.y, 78, 22), value.ToString("0.00"), skin.Small);
                        Event drag = Event.current;
                        // A press inside the track starts a drag for this control only.
                        if (GUI.enabled && drag.type == EventType.MouseDown && track.Contains(MousePosition())) dragging = id;
                        // Each press or drag event queues the value at the mouse x, clamped to the
                        // track so moving past either end gives the minimum or maximum.
                        if (GUI.enabled && dragging == id && drag.type is EventType.MouseDown or EventType.MouseDrag) Queue(item.Minimum + Math.Clamp((MousePosition().x - track.x) / track.width, 0, 1) * (item.Maximum - item.Minimum));
                    }
                    else if (item.Kind == MenuItemKind.Number) Edit(action, item, id, Queue);
                    // The error is drawn on the title line so it stays visible beside the control.
                    if (rowErrors.TryGetValue(id, out string? rowError)) skin.Label(new Rect(rect.x + 12, rect.y, rect.width - 24, 22), rowError, skin.Small);
                }
            }
            catch (Exception e)
            {
                // Any failure reading or drawing the control replaces its action area with
                // "Unavailable" and the base exception message.
                rowErrors[id] = e.GetBaseException().Message;
                skin.Label(new Rect(rect.x + 12, rect.y + 27, rect.width - 24, 22), "Unavailable: " + rowErrors[id], skin.Small);
            }
            finally { GUI.enabled = guiEnabled; }
        }

        /// <summary>
        /// Converts Input System coordinates (pixels, origin bottom-left) into the scaled GUI
        /// space: screen height 1080, scale 1.3 and p = (650, 80) give (500, 769.2).
        /// </summary>
        private Vector2 MousePosition()
        {
            if (Mouse.current == null) return Event.current.mousePosition;
            Vector2 p = Mouse.current.position.ReadValue();
            return new Vector2(p.x / scale, (Screen.height - p.y) / scale);
        }

        /// <summary>
        /// A click inside the field focuses the editor with the current value as its starting text;
        /// while focused, each key event edits the buffer and is consumed, Enter hands the text to
        /// apply, and Escape drops the edit.
        /// </summary>
        private void Edit(Rect rect, MenuItem item, string id, Action<object?> apply)
        {
            // The unfocused field shows the live value, so an edit that was dropped leaves no
            // trace.
            string baseline = item.ReadValue()?.ToString() ?? "";
            Event current = Event.current;
            if (GUI.enabled && current.type == EventType.MouseDown && rect.Contains(MousePosition())) { editor.Begin(id, baseline); current.Use(); }
            if (editor.Focus == id && current.type == EventType.KeyDown)
            {
                if (current.control && current.keyCode == KeyCode.A) editor.SelectAll();
                else if (current.control && current.keyCode == KeyCode.C && editor.Selected) GUIUtility.systemCopyBuffer = editor.Buffer;
                else if (current.control && current.keyCode == KeyCode.V) editor.Insert(GUIUtility.systemCopyBuffer ?? "", item.TextLimit);
                else if (current.keyCode is KeyCode.Return or KeyCode.KeypadEnter) { apply(editor.Buffer); editor.Blur(); }
                else if (current.keyCode == KeyCode.Escape) editor.Blur();
                else if (current.keyCode == KeyCode.Backspace) editor.Delete(true);
                else if (current.keyCode == KeyCode.Delete) editor.Delete(false);
                else if (current.keyCode == KeyCode.LeftArrow) editor.Move(-1);
                else if (current.keyCode == KeyCode.RightArrow) editor.Move(1);
                else if (!current.control && !current.alt && current.character >= 32) editor.Insert(current.character.ToString(), item.TextLimit);
                // Consumes every key event while focused so typing does not reach the menu's other
                // handlers.
                current.Use();
            }
            GUI.Box(rect, "", skin!.Field);
            skin.Label(new Rect(rect.x + 7, rect.y, rect.width - 14, rect.height), editor.Focus == id ? editor.Display : baseline, skin.Small);
        }

        public override void OnInitializeMelon()
        {
            // Settings live in the loader's user-data folder; a read failure logs a warning and
            // keeps the defaults.
            settingsFile = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "Lordania", "settings.json");
            try { settings = Preferences.Read(settingsFile); } catch (Exception e) { LoggerInstance.Warning("Settings reset: " + e.Message); }
            tab = settings.LastTab;
            // Without the presentation claim the method returns before subscribing, leaving
            // initialized false so OnGUI and OnUpdate do nothing.
            try { presenter = MenuHub.ClaimPresentation(); }
            catch (Exception e) { LoggerInstance.Error("Lordania could not claim the menu: " + e.Message); return; }
            // All three hubs only mark the caches dirty; the actual rebuild happens in OnUpdate.
            MenuHub.Registry.Changed += RegistryChanged;
            ModHub.Changed += RegistryChanged;
            BindingHub.Changed += RegistryChanged;
            initialized = true;
            LoggerInstance.Msg("Lordania 0.1.1 beta. F5 or the corner button opens Mods. Looks contains colours and transparency.");
        }

        private void RegistryChanged() => dirty = true;

        /// <summary>
        /// Runs on the first OnUpdate, once the loader has registered every mod, and builds the mod
        /// list, adapters, shortcut gate, timing, caches and chat lookup in that order.
        /// </summary>
        private void InitializeAdapters()
        {
            loaded = MelonLoader.MelonTypeBase<MelonLoader.MelonMod>.RegisteredMelons.ToArray();
            adapters = new LegacyAdapters(Report);
            adapters.Discover(loaded);
            // Gates every loaded mod's assembly except this mod and mods whose type is in the
            // BeetleballMenus namespace.
            gate.Install(loaded.Where(m => m is not Mod && m.GetType().Namespace != nameof(BeetleballMenus)).Select(m => m.GetType().Assembly));
            if (settings.MeasurePerformance) performance.Enable(loaded);
            Refresh();
            CacheChat();
            ModBinding? commands = bindings.FirstOrDefault(b => b.Id == "legacy.chatcommands.main.menu");
            // When the commands menu's current key clashes with another binding, it is unbound and
            // the user is told to pick a spare key.
            if (commands != null && Keys.Conflict(commands, commands.Get(), bindings) != null) { commands.Set("None"); Report("Commands menu is unbound because Alt+F5 was already used. Use its tab or choose a spare key."); }
            Report("F5 opens Lordania. " + gate.PatchedMethods + " managed shortcut methods gated while the menu is open.");
        }

        private void Refresh()
        {
            // Copies the hub collections so drawing and dispatch work on a stable snapshot between
            // change events.
            menus = MenuHub.Registry.Menus.ToArray();
            mods = ModHub.Mods.ToArray();
            bindings = BindingHub.Bindings.ToArray();
            foreach (ModBinding binding in bindings)
            {
                // Saved overrides are applied only to Lordania-dispatched or "fixed." bindings.
                // Invalid saved chords are skipped, and "None" is still allowed.
                if ((binding.Invoke == null && !binding.Id.StartsWith("fixed.")) || !settings.Overrides.TryGetValue(binding.Id, out string? chord)) continue;
                try
                {
                    // "None" skips validation so a saved unbinding is still applied.
                    if (chord != "None" && !Keys.Validate(chord, out _)) continue;
                    // Setting only when the value differs avoids a write for bindings that already
                    // match.
                    if (binding.Get() != chord) binding.Set(chord);
                }
                catch (Exception e) { Report(e.Message); }
            }
            dirty = false;
        }

        private void Report(string message) { status = message; LoggerInstance.Msg(message); }
        private void Save() { settings.LastTab = tab; settings.Save(settingsFile); }
        private void Queue(Action action) => queued.Enqueue(action);

        /// <summary>
        /// True when a chat input or a focused TextMeshPro or legacy UI input field has focus, so
        /// F5 and shortcuts are ignored while the player types.
        /// </summary>
        private bool Typing()
        {
            foreach (ChatPanel? chat in chats) if (chat != null && chat.chatInput != null && chat.chatInput.isFocused) return true;
            GameObject? selected = EventSystem.current?.currentSelectedGameObject;
            return selected != null && ((selected.GetComponent<TMP_InputField>()?.isFocused ?? false) || (selected.GetComponent<InputField>()?.isFocused ?? false));
        }

        private void CacheChat()
        {
            // If the lookup fails, an empty list leaves Typing relying on the selected input field
            // alone.
            try { chats = Object.FindObjectsOfType<ChatPanel>().ToArray(); }
            catch { chats = Array.Empty<ChatPanel>(); }
        }

        /// <summary>
        /// A scene change drops capture, editing and drag state, rebuilds the skin, recaches chat
        /// panels, forgets any separate window and waits for all keys to be released.
        /// </summary>
        public override void OnSceneWasLoaded(int index, string name)
        {
            capture = null; editor.Blur(); dragging = null; skinDirty = true; CacheChat();
            external = null; sawExternal = false; ShortcutGate.WaitForRelease = true;
        }

        /// <summary>
        /// The order matters: adapters exist before queued actions run, queued actions run before
        /// the refresh that any of them may have triggered, and keys are read only while the game
        /// window has focus.
        /// </summary>
        public override void OnUpdate()
        {
            if (!initialized) return;
            try
            {
                if (adapters == null) InitializeAdapters();
                // Each queued action runs in its own try, so one failure is shown in the status
                // line and the rest still run.
                while (queued.Count > 0) { try { queued.Dequeue()(); } catch (Exception e) { Report(e.GetBaseException().Message); } }
                if (dirty) Refresh();
                if (!Application.isFocused)
                {
                    // Losing focus cancels capture and editing and waits for key release, but
                    // still closes the timing frame.
                    capture = null; editor.Blur(); ShortcutGate.WaitForRelease = true; performance.Frame(); return;
                }
                Keyboard? keyboard = Keyboard.current;
                // Remembers whether capture was active when this frame began, so the Escape that
                // cancels capture does not also step back or close the menu below.
                bool captureAtFrameStart = capture != null;
                // The release wait ends only once no key is held, or when there is no keyboard at
                // all.
                if (ShortcutGate.WaitForRelease && (keyboard == null || !keyboard.anyKey.isPressed)) ShortcutGate.WaitForRelease = false;
                if (capture != null)
                {
                    if (keyboard == null) { capture = null; status = "Keyboard disconnected; capture cancelled."; }
                    else if (keyboard.escapeKey.wasPressedThisFrame) { capture = null; ShortcutGate.WaitForRelease = true; status = "Key capture cancelled."; }
                    else if (Time.frameCount > captureFrame && Keys.Capture() is { } key) { Assign(capture, key); capture = null; ShortcutGate.WaitForRelease = true; }
                }
                else if (Keys.Pressed(new Chord("F5", false, false, false)) && (MenuHub.IsOpen || !Typing())) ToggleMenu();
                // Escape steps back one level: first leaves the text field, then returns to the
                // Mods tab, and only from Mods closes the menu.
                if (!captureAtFrameStart && capture == null && MenuHub.IsOpen && keyboard?.escapeKey.wasPressedThisFrame == true)
                {
                    if (editor.Focus != null) editor.Blur();
                    else if (tab != "Mods") Choose("Mods"); else Close();
                }
                if (external != null)
                {
                    // The window is checked each frame; once it has been seen open and is now
                    // closed, the menu reopens on the tab it was opened from.
                    if (external.WindowIsOpen?.Invoke() is true) sawExternal = true;
                    else if (sawExternal) { external = null; sawExternal = false; Choose(externalReturn); MenuHub.ShowBrowser(); ShortcutGate.WaitForRelease = true; }
                }
                // Bindings fire only while the menu is closed, no separate window is tracked, keys
                // have been released and nobody is typing, and only bindings that have Invoke, are
                // available and hold a valid chord.
                if (!MenuHub.IsOpen && external == null && !ShortcutGate.WaitForRelease && !Typing())
                    foreach (ModBinding binding in bindings)
                        try { if (binding.Invoke != null && (binding.Available?.Invoke() ?? true) && Keys.Validate(binding.Get(), out Chord parsed) && Keys.Pressed(parsed)) binding.Invoke(); }
                        catch (Exception e) { Report(e.Message); }
                // Runs on every focused frame, including ones where a binding threw.
                performance.Frame();
            }
            catch (Exception e) { LoggerInstance.Error("Lordania: " + e); Close(); }
        }

        /// <summary>
        /// Switching tabs resets page, editor focus, drag and row errors; built-in tabs show the
        /// browser, a known menu id opens that menu, and the tab is saved in every case.
        /// </summary>
        private void Choose(string value)
        {
            tab = value; page = 0; editor.Blur(); dragging = null; rowErrors.Clear();
            if (value is "Mods" or "Keys" or "Looks" or "Performance") MenuHub.ShowBrowser();
            else if (menus.Any(m => m.Id == value)) MenuHub.Open(value);
            Save();
        }

        private void Close()
        {
            // Waiting for key release keeps the key that closed the menu from also firing a
            // shortcut.
            capture = null; editor.Blur(); dragging = null; MenuHub.Close(); ShortcutGate.WaitForRelease = true; Save();
        }

        private void ToggleMenu()
        {
            // Opening is refused while a tracked separate window is still open, and a saved tab
            // whose menu is gone falls back to Mods.
            if (MenuHub.IsOpen) { Close(); return; }
            if (external?.WindowIsOpen?.Invoke() == true) { Report("Close the separate mod window first."); return; }
            external = null; sawExternal = false; capture = null; editor.Blur(); dragging = null; CacheChat();
            if (tab is not ("Mods" or "Keys" or "Looks" or "Performance") && !menus.Any(m => m.Id == tab)) tab = "Mods";
            // Forces a rebuild when the font was not loaded yet; a rebuild already pending stays.
            MenuHub.ShowBrowser(); skinDirty |= skin == null || skin.Fredoka == null;
        }

        private void RefreshAdapters()
        {
            // The old adapters are disposed before discovering again over the same loaded mod
            // list, then the hub lists are recopied.
            adapters?.Dispose(); adapters = new LegacyAdapters(Report); adapters.Discover(loaded); Refresh(); status = "Mod pages and editable keys refreshed.";
        }

        /// <summary>
        /// A conflict leaves the binding and settings untouched and shows the conflict text;
        /// otherwise the new chord is applied, saved as an override and reported.
        /// </summary>
        private void Assign(ModBinding binding, string value)
        {
            string? conflict = Keys.Conflict(binding, value, bindings);
            if (conflict != null) { status = conflict; return; }
            binding.Set(value); settings.Overrides[binding.Id] = value; Save(); status = binding.Owner + " · " + binding.Label + " → " + value;
        }

        /// <summary>
        /// Remembers the current tab, closes the menu and asks the mod to open its window; if the
        /// mod does not report it open, the browser is shown again and the exception reaches the
        /// queue's error report.
        /// </summary>
        private void OpenSeparate(ModDefinition mod)
        {
            externalReturn = tab;
            capture = null; editor.Blur(); MenuHub.Close();
            try
            {
                mod.OpenWindow!();
                if (mod.WindowIsOpen?.Invoke() != true) throw new InvalidOperationException("The mod did not open its window.");
                external = mod; sawExternal = true; status = "";
            }
            catch { external = null; MenuHub.ShowBrowser(); throw; }
        }

        /// <summary>
        /// Unsubscribes from the hubs before closing so no change event marks state during
        /// teardown, then disposes timing, the gate, adapters, owned resources, the presentation
        /// claim and the skin.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            MenuHub.Registry.Changed -= RegistryChanged;
            ModHub.Changed -= RegistryChanged;
            BindingHub.Changed -= RegistryChanged;
            // Closing can fail during shutdown; the error is ignored so the disposals after it
            // still run.
            try { Close(); } catch { }
            performance.Dispose(); gate.Dispose(); adapters?.Dispose();
            foreach (IDisposable item in owned) item.Dispose();
            presenter?.Dispose(); skin?.Dispose();
        }
    }
}
