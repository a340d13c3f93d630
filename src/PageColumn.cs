namespace SecretOfTheStars.Companion;

/// <summary>
/// A vertical stack of controls. A column placed in a scrolling panel takes that panel's width;
/// labels wrap to the column, rules, pictures, docked boxes and nested columns stretch across it,
/// and hidden children take no room.
/// </summary>
internal sealed class PageColumn : Panel
{
    private readonly Dictionary<Control, int> spacing = new();
    private bool arranging;

    public PageColumn()
    {
        BackColor = Theme.Canvas;
        Margin = Padding.Empty;
    }

    public void Add(Control control, int spaceBelow)
    {
        spacing[control] = spaceBelow;
        control.VisibleChanged += (_, _) => PerformLayout();
        if (control is Label) control.TextChanged += (_, _) => PerformLayout();
        Controls.Add(control);
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        if (Parent is ScrollableControl { AutoScroll: true } host)
        {
            // The vertical scroll bar's width is always left free, so the column never makes its
            // host scroll sideways.
            void Fit() => Width = Math.Max(0, host.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
            host.Resize += (_, _) => Fit();
            Fit();
        }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        PerformLayout();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // While a page is hidden its children report hidden too, so the stack waits until it is
        // shown.
        if (arranging || !Visible) return;
        arranging = true;
        try
        {
            int width = ClientSize.Width, y = 0;
            foreach (Control child in Controls)
            {
                if (!child.Visible) continue;
                if (child is Label label)
                {
                    label.AutoSize = false;
                    var text = TextRenderer.MeasureText(label.Text, label.Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                    label.Size = new Size(width, label.Text.Length == 0 ? 0 : text.Height + 2);
                }
                else if (child.Dock != DockStyle.None || child is PageColumn or SceneStrip || child.GetType() == typeof(Panel))
                    child.Width = width;
                // A parent sizes its auto-sized children; a row of buttons wraps to the column.
                else if (child.AutoSize && child is not TextBoxBase)
                    child.Size = child.GetPreferredSize(new Size(width, 0));
                child.Location = new Point(0, y);
                y += child.Height + (spacing.TryGetValue(child, out int below) ? below : 0);
            }
            Height = y;
        }
        finally { arranging = false; }
    }
}
