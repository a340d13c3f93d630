namespace SecretOfTheStars.Companion;

/// <summary>
/// A flat button drawn in the Theme colours. Primary buttons are filled with the accent colour,
/// navigation buttons align their text left, and a selected button is highlighted.
/// </summary>
internal sealed class CompanionButton : Button
{
    public bool Primary { get; set; }
    public bool Navigation { get; set; }
    public bool Selected { get; set; }

    public CompanionButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = Theme.Body(10, FontStyle.Bold);
        Cursor = Cursors.Hand;
        UseMnemonic = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Color back = !Enabled ? Theme.Rail : Primary ? Theme.Accent : Selected ? Theme.Line : Theme.Panel;
        Color text = !Enabled ? Theme.Line : Primary ? Theme.Rail : Theme.Ink;
        using (var brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, ClientRectangle);
        using (var pen = new Pen(Primary && Enabled ? Theme.Accent : Theme.Line)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        if (Navigation && Selected)
            using (var accent = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(accent, 0, 0, 4, Height);
        var bounds = Navigation ? new Rectangle(16, 0, Width - 20, Height) : new Rectangle(6, 0, Width - 12, Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, bounds, text, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix
            | (Navigation ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter));
    }
}
