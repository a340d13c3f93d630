namespace SecretOfTheStars.Companion;

/// <summary>
/// What net48 lacks and Polyfill does not supply: the startup helper that newer Windows Forms
/// templates generate, and TimeSpan division.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class TimeSpanCompat
{
    extension(TimeSpan)
    {
        /// <summary>
        /// The ratio of the two tick counts, as TimeSpan division gives on newer runtimes.
        /// </summary>
        public static double operator /(TimeSpan left, TimeSpan right) => (double)left.Ticks / right.Ticks;
    }
}

/// <summary>
/// Mono's Control.DrawToBitmap paints the control alone, without its children. Under Mono this
/// draws every visible child on top, each clipped to its parent, as the Windows version does.
/// </summary>
internal static class WindowPicture
{
    public static void Draw(Control window, Bitmap bitmap)
    {
        window.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        if (Type.GetType("Mono.Runtime") is null) return;
        using var graphics = Graphics.FromImage(bitmap);
        var client = window.RectangleToScreen(window.ClientRectangle);
        var area = new Rectangle(client.X - window.Left, client.Y - window.Top, client.Width, client.Height);
        DrawChildren(window, graphics, area.Location, area);
    }

    private static void DrawChildren(Control parent, Graphics graphics, Point origin, Rectangle clip)
    {
        // The first control in the collection is the top of the z-order, so it is drawn last.
        for (int i = parent.Controls.Count - 1; i >= 0; i--)
        {
            Control child = parent.Controls[i];
            var bounds = new Rectangle(origin.X + child.Left, origin.Y + child.Top, child.Width, child.Height);
            var visible = Rectangle.Intersect(bounds, clip);
            if (!child.Visible || visible.Width <= 0 || visible.Height <= 0) continue;
            using (var part = new Bitmap(child.Width, child.Height))
            {
                child.DrawToBitmap(part, new Rectangle(Point.Empty, part.Size));
                graphics.SetClip(visible);
                graphics.DrawImage(part, bounds.Location);
            }
            DrawChildren(child, graphics, bounds.Location, visible);
        }
    }
}
