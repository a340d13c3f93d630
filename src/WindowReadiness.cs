/*
 * Hooks the form's Shown event at construction, so the check runs once, when the window first
 * appears. The handler forces a layout pass and drains pending messages before reading the bounds.
 * It then sets Passed from visibility, window state and whether the bounds touch any screen, and
 * writes the same values as indented JSON to the report path. Dispose only unhooks the event.
 */
using System.Text.Json;

namespace SecretOfTheStars.Companion;

/// <summary>
/// Writes a JSON report once the window has been shown and laid out: whether it is visible, not
/// minimized and on a screen. Optionally closes the window afterwards.
/// </summary>
internal sealed class WindowReadiness : IDisposable
{
    private readonly Form form;
    private readonly string reportPath;
    private readonly bool closeWhenDone;

    public bool Passed { get; private set; }

    public WindowReadiness(Form form, string reportPath, bool closeWhenDone)
    {
        this.form = form;
        // Resolved once here, so the report lands in the same place even if the working directory
        // changes before the window is shown.
        this.reportPath = Path.GetFullPath(reportPath);
        this.closeWhenDone = closeWhenDone;
        form.Shown += OnShown;
    }

    private void OnShown(object? sender, EventArgs e)
    {
        form.PerformLayout();
        Application.DoEvents();
        var bounds = form.Bounds;
        // IntersectsWith is true for any overlap, so a window that is partly off-screen still
        // counts as on-screen; only bounds that touch no screen at all fail.
        bool onScreen = Screen.AllScreens.Any(screen => screen.Bounds.IntersectsWith(bounds));
        Passed = form.Visible && form.WindowState != FormWindowState.Minimized && onScreen;
        Directory.CreateDirectory(Path.GetDirectoryName(reportPath)!);
        File.WriteAllText(reportPath, JsonSerializer.Serialize(new
        {
            title = form.Text,
            visible = form.Visible,
            bounds = new { x = bounds.X, y = bounds.Y, width = bounds.Width, height = bounds.Height },
            clientSize = new { width = form.ClientSize.Width, height = form.ClientSize.Height },
            onScreen,
            passed = Passed,
        }, new JsonSerializerOptions { WriteIndented = true }));
        // Queued rather than called directly, so Close runs after this handler and the Shown event
        // have returned.
        if (closeWhenDone) form.BeginInvoke(new Action(form.Close));
    }

    public void Dispose() => form.Shown -= OnShown;
}
