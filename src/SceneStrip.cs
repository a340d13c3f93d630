namespace SecretOfTheStars.Companion;

/// <summary>
/// Paints a picture scaled to cover the whole strip, centred and cropped. The strip owns the
/// bitmap and disposes it.
/// </summary>
internal sealed class SceneStrip : Control
{
    private readonly Bitmap picture;

    public SceneStrip(Bitmap picture)
    {
        this.picture = picture;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        float scale = Math.Max((float)Width / picture.Width, (float)Height / picture.Height);
        float width = picture.Width * scale, height = picture.Height * scale;
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        e.Graphics.DrawImage(picture, new RectangleF((Width - width) / 2, (Height - height) / 2, width, height));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) picture.Dispose();
        base.Dispose(disposing);
    }
}
