/*
 * The keyboard preview of the setup window. WindowKeyObserver passes the form's key events on;
 * LocalKeyboardState keeps which keys are held and the Caps Lock state; KeyboardDiagram draws a
 * standard keyboard mirroring both. PreviewPolicy decides whether the typing box may be offered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal sealed class WindowKeyObserver : IDisposable
{
    private readonly Form form;
    private readonly Action<Keys, bool> onKey;

    internal WindowKeyObserver(Form form, Action<Keys, bool> onKey)
    {
        this.form = form; this.onKey = onKey;
        form.KeyDown += Down; form.KeyUp += Up;
    }

    private void Down(object sender, KeyEventArgs e) { onKey(e.KeyCode, true); }
    private void Up(object sender, KeyEventArgs e) { onKey(e.KeyCode, false); }

    public void Dispose() { form.KeyDown -= Down; form.KeyUp -= Up; }
}

/// <summary>
/// Held left and right modifier keys.
/// </summary>
[Flags]
internal enum ModifierSides
{
    None = 0, LeftShift = 1, RightShift = 2, LeftControl = 4, RightControl = 8, LeftAlt = 16, RightAlt = 32
}

internal sealed class LocalKeyboardState
{
    private readonly HashSet<Keys> held = new HashSet<Keys>();

    internal bool CapsOn { get; private set; }
    internal bool CapsHeld { get { return held.Contains(Keys.CapsLock); } }

    internal ModifierSides Sides
    {
        get
        {
            ModifierSides sides = ModifierSides.None;
            foreach (Keys key in held) sides |= SideOf(key);
            return sides;
        }
    }

    /// <summary>
    /// Key events name Shift, Ctrl and Alt without their side unless the code says so; the plain
    /// codes count as the left key, the one every keyboard has.
    /// </summary>
    internal static ModifierSides SideOf(Keys key)
    {
        switch (key)
        {
            case Keys.ShiftKey: case Keys.LShiftKey: return ModifierSides.LeftShift;
            case Keys.RShiftKey: return ModifierSides.RightShift;
            case Keys.ControlKey: case Keys.LControlKey: return ModifierSides.LeftControl;
            case Keys.RControlKey: return ModifierSides.RightControl;
            case Keys.Menu: case Keys.LMenu: return ModifierSides.LeftAlt;
            case Keys.RMenu: return ModifierSides.RightAlt;
            default: return ModifierSides.None;
        }
    }

    /// <summary>
    /// Caps Lock toggles on its first press only, so auto-repeat while it is held changes nothing.
    /// </summary>
    internal void Apply(Keys key, bool pressed)
    {
        if (pressed)
        {
            if (key == Keys.CapsLock && !CapsHeld) CapsOn = !CapsOn;
            held.Add(key);
        }
        else held.Remove(key);
    }

    internal void Activate(bool capsOn) { CapsOn = capsOn; held.Clear(); }

    internal void ClearHeld() { held.Clear(); }
}

/// <summary>
/// Six rows of keys, 15 units of 56 px wide; each key is drawn 4 px smaller than its cell.
/// </summary>
internal sealed class KeyboardDiagram : Control
{
    private sealed class Key
    {
        internal Keys Code; internal string Legend; internal RectangleF Bounds;
    }
    private const float Unit = 56;
    private readonly List<Key> keys = new List<Key>();
    private readonly HashSet<Keys> pressed = new HashSet<Keys>();
    private readonly Font nameFont = new Font("Segoe UI", 8), letterFont = new Font("Segoe UI", 13);
    private bool capsOn, capsHeld;
    private ModifierSides sides;

    internal KeyboardDiagram()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        TabStop = false;
        Size = new Size(840, 336);
        // A width of 0 leaves a gap of the given units.
        Row(0, Keys.Escape, "Esc", 1, Keys.None, "", 1, Keys.F1, "F1", 1, Keys.F2, "F2", 1, Keys.F3, "F3", 1, Keys.F4, "F4", 1,
            Keys.None, "", 0.5f, Keys.F5, "F5", 1, Keys.F6, "F6", 1, Keys.F7, "F7", 1, Keys.F8, "F8", 1,
            Keys.None, "", 0.5f, Keys.F9, "F9", 1, Keys.F10, "F10", 1, Keys.F11, "F11", 1, Keys.F12, "F12", 1);
        Row(1, Keys.Oemtilde, "`", 1, Keys.D1, "1", 1, Keys.D2, "2", 1, Keys.D3, "3", 1, Keys.D4, "4", 1, Keys.D5, "5", 1,
            Keys.D6, "6", 1, Keys.D7, "7", 1, Keys.D8, "8", 1, Keys.D9, "9", 1, Keys.D0, "0", 1, Keys.OemMinus, "-", 1,
            Keys.Oemplus, "=", 1, Keys.Back, "Backspace", 2);
        Row(2, Keys.Tab, "Tab", 1.5f, Keys.Q, "Q", 1, Keys.W, "W", 1, Keys.E, "E", 1, Keys.R, "R", 1, Keys.T, "T", 1,
            Keys.Y, "Y", 1, Keys.U, "U", 1, Keys.I, "I", 1, Keys.O, "O", 1, Keys.P, "P", 1, Keys.OemOpenBrackets, "[", 1,
            Keys.OemCloseBrackets, "]", 1, Keys.OemPipe, "\\", 1.5f);
        Row(3, Keys.CapsLock, "Caps Lock", 1.75f, Keys.A, "A", 1, Keys.S, "S", 1, Keys.D, "D", 1, Keys.F, "F", 1,
            Keys.G, "G", 1, Keys.H, "H", 1, Keys.J, "J", 1, Keys.K, "K", 1, Keys.L, "L", 1, Keys.OemSemicolon, ";", 1,
            Keys.OemQuotes, "'", 1, Keys.Enter, "Enter", 2.25f);
        Row(4, Keys.LShiftKey, "Shift", 2.25f, Keys.Z, "Z", 1, Keys.X, "X", 1, Keys.C, "C", 1, Keys.V, "V", 1,
            Keys.B, "B", 1, Keys.N, "N", 1, Keys.M, "M", 1, Keys.Oemcomma, ",", 1, Keys.OemPeriod, ".", 1,
            Keys.OemQuestion, "/", 1, Keys.RShiftKey, "Shift", 2.75f);
        Row(5, Keys.LControlKey, "Ctrl", 1.5f, Keys.LWin, "Win", 1.25f, Keys.LMenu, "Alt", 1.25f, Keys.Space, "", 7.25f,
            Keys.RMenu, "Alt", 1.25f, Keys.Apps, "Menu", 1, Keys.RControlKey, "Ctrl", 1.5f);
    }

    /// <summary>
    /// Takes triples of key code, legend and width in units; Keys.None only advances.
    /// </summary>
    private void Row(int row, params object[] cells)
    {
        float x = 0;
        for (int i = 0; i < cells.Length; i += 3)
        {
            float width = Convert.ToSingle(cells[i + 2]) * Unit;
            if ((Keys)cells[i] != Keys.None)
                keys.Add(new Key { Code = (Keys)cells[i], Legend = (string)cells[i + 1], Bounds = new RectangleF(x, row * Unit, width - 4, Unit - 4) });
            x += width;
        }
    }

    /// <summary>
    /// The plain Shift, Ctrl and Alt codes light the left key, as in LocalKeyboardState.
    /// </summary>
    private static Keys Drawn(Keys key)
    {
        switch (key)
        {
            case Keys.ShiftKey: return Keys.LShiftKey;
            case Keys.ControlKey: return Keys.LControlKey;
            case Keys.Menu: return Keys.LMenu;
            default: return key;
        }
    }

    internal void Press(Keys key, bool down)
    {
        if (down ? pressed.Add(Drawn(key)) : pressed.Remove(Drawn(key))) Invalidate();
    }

    internal void ClearPressed()
    {
        if (pressed.Count == 0) return;
        pressed.Clear();
        Invalidate();
    }

    internal void SetModifiers(bool capsOn, bool capsHeld, ModifierSides sides)
    {
        if (this.capsOn == capsOn && this.capsHeld == capsHeld && this.sides == sides) return;
        this.capsOn = capsOn; this.capsHeld = capsHeld; this.sides = sides;
        Invalidate();
    }

    private bool IsDown(Keys code)
    {
        return pressed.Contains(code) || (code == Keys.CapsLock && capsHeld)
            || (LocalKeyboardState.SideOf(code) & sides) != ModifierSides.None;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (Brush up = new SolidBrush(Color.White), down = new SolidBrush(SetupWindow.Teal), off = new SolidBrush(Color.FromArgb(209, 220, 228)))
        using (Pen border = new Pen(Color.FromArgb(209, 220, 228)))
            foreach (Key key in keys)
            {
                bool isDown = IsDown(key.Code);
                Rectangle bounds = Rectangle.Round(key.Bounds);
                e.Graphics.FillRectangle(isDown ? down : up, bounds);
                e.Graphics.DrawRectangle(border, bounds);
                bool letter = key.Legend.Length == 1 && char.IsLetter(key.Legend[0]);
                string legend = letter && !capsOn ? key.Legend.ToLowerInvariant() : key.Legend;
                TextRenderer.DrawText(e.Graphics, legend, key.Legend.Length == 1 ? letterFont : nameFont, bounds,
                    isDown ? Color.White : SetupWindow.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                // The Caps Lock light sits in the key's top right corner.
                if (key.Code == Keys.CapsLock)
                    e.Graphics.FillEllipse(capsOn ? (isDown ? up : down) : off, bounds.Right - 14, bounds.Top + 6, 8, 8);
            }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { nameFont.Dispose(); letterFont.Dispose(); }
        base.Dispose(disposing);
    }
}

internal enum PreviewState { Ready, NotInstalled, SwitchLayout, Blocked }

internal static class PreviewPolicy
{
    /// <summary>
    /// The input language handle of this layout: its Layout Id 0E31 with the 0xF000 flag in the
    /// high word and the Uzbek language 0443 in the low word.
    /// </summary>
    private const uint LayoutHandle = 0xFE310443;

    internal static PreviewState Resolve(bool installed, IntPtr layout, bool blocked)
    {
        if (blocked) return PreviewState.Blocked;
        if (!installed) return PreviewState.NotInstalled;
        return (uint)(layout.ToInt64() & 0xFFFFFFFF) == LayoutHandle ? PreviewState.Ready : PreviewState.SwitchLayout;
    }

    internal static IntPtr CurrentLayout() { return InputLanguage.CurrentInputLanguage.Handle; }

    internal static string Message(PreviewState state)
    {
        switch (state)
        {
            case PreviewState.NotInstalled: return "Sinab ko‘rish uchun avval klaviaturani o‘rnating va Windows hisobiga qayta kiring.";
            case PreviewState.SwitchLayout: return "Sinab ko‘rish uchun Yangi Özbek Alifbosi klaviaturasiga o‘ting (Win + Probel).";
            case PreviewState.Blocked: return "Amal tugaguncha yozib ko‘rish mumkin emas.";
            default: return "";
        }
    }
}
