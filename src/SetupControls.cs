/*
 * Controls of the setup window. ProgressEntry is one parsed "percent, tab, message" line from the
 * helper; OperationProgress paints the running operation and its outcome and tells the window what
 * to put in the labels above it. ModernButton is the flat button of the window, PreviewTextBox the
 * tall one-line typing box, and HelpWindow the modal help dialog.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

/// <summary>
/// Percent -1 marks an error, whose text is in Message.
/// </summary>
internal sealed class ProgressEntry
{
    internal int Percent { get; private set; }
    internal string Message { get; private set; }

    /// <summary>
    /// Returns null for a line without a tab or whose percent is not an integer from -1 to 100.
    /// </summary>
    internal static ProgressEntry Parse(string line)
    {
        int tab = line.IndexOf('\t'), percent;
        if (tab < 0 || !int.TryParse(line.Substring(0, tab), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out percent)
            || percent < -1 || percent > 100) return null;
        return new ProgressEntry { Percent = percent, Message = line.Substring(tab + 1) };
    }
}

/// <summary>
/// Message and bar of the current operation. The title goes to the label above the box and the
/// percent to the amount label, through HeaderChanged.
/// </summary>
internal sealed class OperationProgress : Control
{
    private static readonly Color Failure = Color.FromArgb(192, 40, 40);
    private readonly Font messageFont = new Font("Segoe UI", 10);
    private string title = "", message = "";
    private int percent;
    private bool done;

    internal event Action<string, string> HeaderChanged;
    internal Color HeaderColor { get; private set; }
    internal Color AccentColor { get; private set; }

    internal OperationProgress()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        TabStop = false;
        BackColor = Color.White;
        HeaderColor = SetupWindow.Ink; AccentColor = SetupWindow.Teal;
    }

    internal void Begin(string title, string message)
    {
        this.title = title; percent = 0; done = false;
        HeaderColor = SetupWindow.Ink; AccentColor = SetupWindow.Teal;
        Visible = true;
        Show(message);
    }

    internal void Report(int percent, string message)
    {
        this.percent = Math.Max(0, Math.Min(100, percent));
        Show(message);
    }

    internal void Complete(bool success, bool cancelled, string message)
    {
        done = true;
        if (success) percent = 100;
        title = success ? "Tayyor" : (cancelled ? "Bekor qilindi" : "Amal bajarilmadi");
        HeaderColor = AccentColor = success ? SetupWindow.Teal : (cancelled ? SetupWindow.Muted : Failure);
        Visible = true;
        Show(message);
    }

    private void Show(string text)
    {
        message = text;
        AccessibleName = title + ": " + text;
        Invalidate();
        // A failed or cancelled operation shows no percent, since it did not finish.
        if (HeaderChanged != null) HeaderChanged(title, done && percent < 100 ? "" : percent + "%");
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (Pen border = new Pen(Color.FromArgb(209, 220, 228)))
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        // The bar runs along the bottom edge; the message fills the space above it.
        using (Brush track = new SolidBrush(Color.FromArgb(228, 234, 240)))
            e.Graphics.FillRectangle(track, 1, Height - 7, Width - 2, 6);
        using (Brush bar = new SolidBrush(AccentColor))
            e.Graphics.FillRectangle(bar, 1, Height - 7, (Width - 2) * percent / 100, 6);
        TextRenderer.DrawText(e.Graphics, message, messageFont, new Rectangle(16, 4, Width - 32, Height - 14),
            done ? HeaderColor : SetupWindow.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) messageFont.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Flat button: Primary is filled teal with white text, otherwise light with Ink text; HelpGlyph
/// paints a round "?" in place of the text, which stays for the mnemonic and assistive tools.
/// </summary>
internal sealed class ModernButton : Button
{
    internal bool Primary { get; set; }
    internal bool HelpGlyph { get; set; }

    internal ModernButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Color back = !Enabled ? Color.FromArgb(236, 240, 243) : (Primary ? SetupWindow.Teal : Color.FromArgb(228, 234, 240));
        Color fore = !Enabled ? Color.FromArgb(160, 172, 182) : (Primary ? Color.White : SetupWindow.Ink);
        e.Graphics.Clear(Parent != null ? Parent.BackColor : BackColor);
        Rectangle area = new Rectangle(0, 0, Width - 1, Height - 1);
        using (Brush fill = new SolidBrush(back))
        {
            if (HelpGlyph)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                area.Inflate(-6, -6);
                e.Graphics.FillEllipse(fill, area);
            }
            else e.Graphics.FillRectangle(fill, area);
        }
        using (Font glyph = new Font(Font.FontFamily, 18, FontStyle.Bold))
            TextRenderer.DrawText(e.Graphics, HelpGlyph ? "?" : Text, HelpGlyph ? glyph : Font, area, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        if (Focused && ShowFocusCues)
        {
            area.Inflate(-3, -3);
            ControlPaint.DrawFocusRectangle(e.Graphics, area, fore, back);
        }
    }
}

/// <summary>
/// A single-line text box that keeps the height it is given.
/// </summary>
internal sealed class PreviewTextBox : TextBox
{
    internal PreviewTextBox() { AutoSize = false; }
}

internal sealed class HelpWindow : Form
{
    internal HelpWindow(Form owner)
    {
        Text = "Yordam"; Font = owner.Font; BackColor = owner.BackColor; ClientSize = new Size(520, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; ShowIcon = false;
        Label text = new Label { ForeColor = SetupWindow.Ink, Text =
            "O‘rnatish tugmasi klaviaturani Windows’ga qo‘shadi va uni til sozlamalaringizga kiritadi. " +
            "Olib tashlash tugmasi klaviaturani til sozlamalaridan va Windows ro‘yxatidan olib tashlaydi; fayllari diskda qoladi.\n\n" +
            "Har ikkala amaldan keyin Windows hisobingizdan chiqib, qayta kiring.\n\n" +
            "So‘ng vazifalar panelidagi til belgisi yoki Win + Probel orqali Yangi Özbek Alifbosi klaviaturasiga o‘ting " +
            "va oynadagi maydonda yozib ko‘ring." };
        text.SetBounds(24, 20, 472, 200);
        Controls.Add(text);
        ModernButton ok = new ModernButton { Text = "OK", Primary = true, DialogResult = DialogResult.OK,
            Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        ok.SetBounds(376, 240, 120, 40);
        Controls.Add(ok);
        AcceptButton = CancelButton = ok;
    }
}
