/*
 * Holds one text field's edit state: Begin loads a value fully selected with the caret at the end,
 * then Insert, Delete and Move edit it. Selection is all-or-nothing, so the next insert or delete
 * replaces the whole buffer.
 */
using System;
using System.Linq;

namespace BeetleballMenus;

/// <summary>Small caret model for manager text fields.</summary>
internal sealed class TextEditor
{
    public string Buffer { get; private set; } = "";
    public string Focus { get; private set; }
    public int Caret { get; private set; }
    public bool Selected { get; private set; }
    public void Begin(string id, string value)
    {
        Focus = id; Buffer = value; Caret = value.Length; Selected = true;
    }
    public void Blur()
    {
        Focus = null; Selected = false;
    }
    public void SelectAll()
    {
        Selected = true; Caret = Buffer.Length;
    }
    public void Insert(string value, int limit)
    {
        // Control characters are dropped first; if nothing remains, the call changes nothing and a
        // selection survives.
        value = new string(value.Where(c => !char.IsControl(c)).ToArray());
        if (value.Length == 0)
        {
            return;
        }
        if (Selected)
        {
            Buffer = "";
            Caret = 0;
        }
        // Overflow is cut rather than rejected: limit 10, an 8-character buffer and input "abcd"
        // give room 2, so only "ab" goes in.
        var room = Math.Max(0, limit - Buffer.Length);
        value = value[..Math.Min(room, value.Length)];
        Buffer = Buffer.Insert(Caret, value);
        Caret += value.Length;
        Selected = false;
    }
    public void Delete(bool backwards)
    {
        if (Selected)
        {
            Buffer = "";
            Caret = 0;
        }
        else if (backwards && Caret > 0)
        {
            Buffer = Buffer.Remove(Caret - 1, 1);
            Caret--;
        }
        else if (!backwards && Caret < Buffer.Length)
        {
            Buffer = Buffer.Remove(Caret, 1);
        }
        Selected = false;
    }
    public void Move(int offset)
    {
        Caret = Math.Clamp(Caret + offset, 0, Buffer.Length);
        Selected = false;
    }
    /// <summary>
    /// With the caret at 1, "ab" renders "a|b"; a selection renders "[ab]".
    /// </summary>
    public string Display => Selected ? $"[{Buffer}]" : Buffer.Insert(Caret, "|");
}
