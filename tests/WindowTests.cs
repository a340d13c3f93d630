/*
 * Builds MainForm inside the test process, far off-screen and out of the taskbar, then inspects
 * its controls. All walks the whole control tree, parents before children. ShowAchievements writes
 * a progress.json for a given gameId into the profile. It then opens the achievements page, clicks
 * refresh and returns every label's text.
 */
using System.Text.Json;

namespace SecretOfTheStars.Companion.Tests;

/// <summary>
/// The real window: its page layout, and the Achievements page on a profile's local progress file.
/// </summary>
public sealed class WindowTests : IDisposable
{
    private readonly Companion companion = new();

    public void Dispose() => companion.Dispose();

    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private List<string> ShowAchievements(string gameId)
    {
        string profile = companion.PathOf("local", "copy");
        // Two entries: first-victory with an unlock time, and seasoned-party with progress 150 and
        // no unlock time.
        companion.Write(Path.Combine("local", "copy", "Achievements", "secret-of-the-stars", "native-qol", "unseeded", "progress.json"), JsonSerializer.Serialize(new
        {
            schemaVersion = 1, gameId, editionId = "native-qol",
            achievements = new object[] { new { id = "first-victory", unlockedAt = 1765700000 }, new { id = "seasoned-party", progress = 150 } },
        }));
        using var form = new MainForm(companion.Root, profile) { StartPosition = FormStartPosition.Manual, Location = new Point(-30000, -30000), ShowInTaskbar = false };
        form.Show();
        form.ShowPage("achievements");
        All(form).OfType<Button>().Single(b => b.Text == "Refresh local progress").PerformClick();
        var texts = All(form).OfType<Label>().Select(l => l.Text).ToList();
        form.Close();
        return texts;
    }

    [Fact]
    public void LocalProgressUnlocksOneEntryAndShowsClampedProgressOfAnother()
    {
        // The total comes from the embedded catalog, so adding achievements to it does not break
        // the expected "1 / count unlocked" text.
        using var catalog = JsonDocument.Parse(typeof(MainForm).Assembly.GetManifestResourceStream("SotsAchievementCatalog")!);
        int count = catalog.RootElement.GetProperty("achievements").GetArrayLength();
        var texts = ShowAchievements("secret-of-the-stars");
        Assert.Contains($"1 / {count} unlocked", texts);
        // Only first-victory may show as unlocked. seasoned-party's progress of 150 must appear as
        // 100 / 100, clamped to its maximum.
        Assert.Single(texts, "Unlocked");
        Assert.Contains("100 / 100", texts);
    }

    [Fact]
    public void ProgressOfAnotherGameIsUnavailable()
    {
        // The progress file's gameId must match this game's; any other id makes the page report
        // its progress as unavailable.
        Assert.Contains("Local progress unavailable", ShowAchievements("another-game"));
    }

    [Fact]
    public void NoPageScrollsSidewaysOrClipsAControlAtEitherWindowSize()
    {
        using var form = new MainForm(companion.Root) { StartPosition = FormStartPosition.Manual, Location = new Point(-30000, -30000), ShowInTaskbar = false };
        form.Show();
        // Every page is checked at both client sizes, the larger and the smaller.
        foreach (var size in new[] { new Size(1120, 760), new Size(950, 650) })
        {
            form.ClientSize = size;
            foreach (string page in new[] { "play", "setup", "display", "audio", "controls", "hotkeys", "enhancements", "achievements", "saves" })
            {
                form.ShowPage(page);
                form.PerformLayout();
                // Single also fails the test unless each page shows exactly one visible scrolling
                // panel.
                var view = All(form).OfType<Panel>().Single(p => p.Visible && p.AutoScroll);
                // Converts each visible input's or button's position into the panel's coordinates.
                // Any whose right edge passes the panel's client width is counted as clipped, and
                // its AccessibleName identifies it in the failure.
                var clipped = All(view).Where(c => c is ComboBox or TextBox or NumericUpDown or Button && c.Visible)
                    .Where(c => view.PointToClient(c.Parent!.PointToScreen(c.Location)).X + c.Width > view.ClientSize.Width).Select(c => c.AccessibleName);
                Assert.False(view.HorizontalScroll.Visible, page);
                Assert.Empty(clipped);
            }
        }
        form.Close();
    }
}
