/*
 * Shared dark colour palette plus factory methods that return WinForms controls already styled
 * with it. Each call creates a new control or font, which the caller then places and owns.
 */
using System.Drawing.Drawing2D;

namespace SecretOfTheStars.Companion;

internal static class Theme
{
    public static readonly Color Canvas = Color.FromArgb(17, 27, 48);
    public static readonly Color Rail = Color.FromArgb(9, 20, 42);
    public static readonly Color Panel = Color.FromArgb(20, 36, 61);
    public static readonly Color Ink = Color.FromArgb(235, 238, 247);
    public static readonly Color Muted = Color.FromArgb(166, 180, 202);
    public static readonly Color Accent = Color.FromArgb(242, 219, 126);
    public static readonly Color Line = Color.FromArgb(54, 73, 101);
    public static readonly Color Danger = Color.FromArgb(255, 177, 165);

    /// <summary>
    /// Returns a new Font on every call rather than a cached one.
    /// </summary>
    public static Font Body(float size = 11, FontStyle style = FontStyle.Regular)
        => new("Segoe UI", size, style);

    public static Font Title(float size = 30)
        => new("Georgia", size);

    /// <summary>
    /// Labels default to Ink on a transparent background, and turning UseMnemonic off shows
    /// ampersands literally.
    /// </summary>
    public static Label Text(string text, float size = 11, Color? color = null, FontStyle style = FontStyle.Regular)
        => new()
        {
            Text = text, AutoSize = true, Font = Body(size, style), ForeColor = color ?? Ink,
            BackColor = Color.Transparent, UseMnemonic = false, Margin = new Padding(0, 0, 0, 8)
        };

    public static CompanionButton Button(string text, bool primary = false, int width = 190)
        => new() { Text = text, Primary = primary, Size = new Size(width, 44), Margin = new Padding(0, 0, 12, 0), AccessibleName = text };

    public static CheckBox Check(string text)
        => new()
        {
            Text = text, AutoSize = true, Font = Body(), ForeColor = Ink, BackColor = Canvas,
            Margin = new Padding(0, 0, 0, 6), Padding = new Padding(0, 5, 0, 5), AccessibleName = text
        };

    /// <summary>
    /// Items are owner-drawn: the selected row is painted on Panel and the others on Rail. Text is
    /// inset 8 pixels and ends in an ellipsis when it is too wide.
    /// </summary>
    public static ComboBox Combo(int width = 260)
    {
        var box = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 28, Width = width, Font = Body(),
            BackColor = Rail, ForeColor = Ink, Margin = Padding.Empty
        };
        box.DrawItem += (_, e) =>
        {
            // An index of -1 means there is no item to draw, so nothing is painted.
            if (e.Index < 0) return;
            using var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Panel : Rail);
            e.Graphics.FillRectangle(brush, e.Bounds);
            // NoPrefix keeps ampersands in item text from being treated as mnemonics.
            TextRenderer.DrawText(e.Graphics, box.Items[e.Index]?.ToString(), box.Font,
                new Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 14, e.Bounds.Height),
                Ink, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        };
        return box;
    }

    public static NumericUpDown Number(int minimum, int maximum, int increment = 1, int width = 140)
        => new()
        {
            Minimum = minimum, Maximum = maximum, Increment = increment, Width = width,
            Height = 34, BorderStyle = BorderStyle.FixedSingle, Font = Body(12),
            BackColor = Rail, ForeColor = Ink, Margin = Padding.Empty
        };

    /// <summary>
    /// Sizes itself to its controls and wraps them onto new lines when the row runs out of width.
    /// </summary>
    public static FlowLayoutPanel Row(params Control[] controls)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = Padding.Empty, BackColor = Canvas };
        panel.Controls.AddRange(controls);
        return panel;
    }

    /// <summary>
    /// A one-pixel bar in the Line colour used as a divider; its width comes from whatever layout
    /// holds it.
    /// </summary>
    public static Panel Rule()
        => new() { Height = 1, BackColor = Line, Margin = Padding.Empty };
}
