/*
 * Builds the Unity IMGUI styles for a pixel-style UI from user preferences. An accent colour and
 * an opacity pair choose the fills, and each box style is backed by a generated rounded texture.
 * The class keeps those textures in a list until Dispose destroys them. Labels use a font found
 * among the loaded assets. Label and Click change fields on shared styles while drawing and
 * restore them before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lordania;

// Self-contained pixel UI: rounded masked boxes only.
internal sealed class Skin : IDisposable
{
    private readonly List<Texture2D> textures = new();
    private readonly Preferences prefs;
    public readonly GUIStyle Panel, Row, Button, Selected, Field, Text, Small, Title;

    public Skin(Preferences prefs)
    {
        this.prefs = prefs;
        try
        {
            // Reuse Beetleball's Fredoka so the mod follows the game's UI system instead of bringing a second font.
            Fredoka = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f != null && f.name.Contains("Fredoka", StringComparison.OrdinalIgnoreCase));
            if (Fredoka == null)
                foreach (var asset in Resources.FindObjectsOfTypeAll<Il2CppTMPro.TMP_FontAsset>())
                    if (asset != null && asset.name.Contains("Fredoka", StringComparison.OrdinalIgnoreCase) && asset.sourceFontFile != null)
                    {
                        Fredoka = asset.sourceFontFile;
                        break;
                    }
        }
        catch { }

        // Unrecognised colour names fall through to the blue default.
        var accent = prefs.Colour switch
        {
            "Purple" => new Color(.70f, .50f, 1.00f), "Mint" => new Color(.35f, .90f, .67f),
            "Orange" => new Color(1.00f, .65f, .25f), "Pink" => new Color(1.00f, .48f, .75f),
            "Mono" => new Color(.85f, .90f, .96f), _ => new Color(.19f, .65f, 1.00f)
        };
        var opacity = OpacityPolicy.For(prefs.Transparency, prefs.BackgroundOpacity);
        var panelFill = new Color(.035f, .045f, .06f, opacity.Background);
        var rowFill = new Color(.075f, .095f, .125f, opacity.Background);
        var controlAlpha = opacity.Buttons;
        Panel = Box(panelFill, new Color(.18f, .24f, .32f, 1), 16);
        Row = Box(rowFill, new Color(.18f, .24f, .32f, 1), 10);
        Button = Box(new Color(.10f, .14f, .19f, controlAlpha), new Color(.35f, .44f, .56f, 1), 8);
        // The selected fill is the accent colour dimmed to 22 percent, using the same button
        // alpha.
        Selected = Box(new Color(accent.r * .22f, accent.g * .22f, accent.b * .22f, controlAlpha), accent, 8);
        Field = Box(new Color(.025f, .035f, .055f, controlAlpha), accent, 8);
        Text = Label(16, Color.white);
        Small = Label(13, new Color(.78f, .83f, .88f, 1));
        Title = Label(25, Color.white);
    }

    public Font Fredoka { get; }
    public string FontStatus => Fredoka != null ? "Fredoka from Beetleball" : "Fredoka not loaded yet";
    private GUIStyle Label(int size, Color colour) => new() { font = Fredoka, fontSize = size, wordWrap = true, alignment = TextAnchor.MiddleLeft, normal = { textColor = colour } };
    // Rounded texture: edge-coloured outline around the inner fill, clear outside the radius.
    private GUIStyle Box(Color fill, Color edge, int radius)
    {
        int size = radius * 2 + 4;
        // HideAndDontSave keeps the texture alive across scene loads, so only Dispose releases it.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        textures.Add(texture);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // dx and dy measure how far a pixel lies outside the central square of the
                // texture. For radius 8 the size is 20 and the clamp range is 8 to 11. Corner
                // pixel (0,0) gives dx = dy = -8 and d ≈ 11.3, which is greater than 8, so the
                // pixel is clear.
                float dx = x - Math.Clamp(x, radius, size - radius - 1), dy = y - Math.Clamp(y, radius, size - radius - 1);
                float d = MathF.Sqrt(dx * dx + dy * dy);
                // Pixel (0,10) gives d = 8 and lies on the border, so it takes the edge colour.
                // Pixel (1,10) gives d = 7, which is not greater than 7, so it takes the fill.
                // Straight sides are therefore one pixel thick.
                bool line = x == 0 || y == 0 || x == size - 1 || y == size - 1 || d > radius - 1;
                texture.SetPixel(x, y, d > radius ? Color.clear : line ? edge : fill);
            }
        texture.Apply();
        // A border equal to the radius makes IMGUI stretch only the middle, so corners keep their
        // shape at any rectangle size.
        return new GUIStyle
        {
            border = new RectOffset(radius, radius, radius, radius),
            normal = { background = texture }, hover = new GUIStyleState { background = texture },
            active = new GUIStyleState { background = texture }
        };
    }
    // In the outlined text modes a dark copy is drawn at four offsets before the label itself.
    public void Label(Rect rect, string value, GUIStyle style = null)
    {
        style ??= Text;
        if (prefs.Transparency is "Solid buttons + outlined text" or "Outlines only")
        {
            var colour = style.normal.textColor;
            // The shared style is darkened in place and must be restored afterward, or every later
            // label would draw dark.
            style.normal.textColor = new Color(.015f, .02f, .03f, 1);
            foreach (var o in new Vector2[] { new(-1, -1), new(1, -1), new(-1, 1), new(1, 1) })
                GUI.Label(new Rect(rect.x + o.x, rect.y + o.y, rect.width, rect.height), value, style);
            style.normal.textColor = colour;
        }
        GUI.Label(rect, value, style);
    }
    public bool Click(Rect rect, string title, bool selected = false)
    {
        // The button is drawn with empty text so the title can go through Label and get the
        // outline.
        bool clicked = GUI.Button(rect, "", selected ? Selected : Button);
        var alignment = Text.alignment; Text.alignment = TextAnchor.MiddleCenter;
        // The title is inset 5 pixels on each side. The shared Text alignment is centred only for
        // this call.
        Label(new Rect(rect.x + 5, rect.y, rect.width - 10, rect.height), title, null);
        Text.alignment = alignment;
        return clicked;
    }
    public void Dispose()
    {
        // Clearing the list afterwards makes a second Dispose call do nothing.
        foreach (var texture in textures) if (texture != null) UnityEngine.Object.Destroy(texture);
        textures.Clear();
    }
}
