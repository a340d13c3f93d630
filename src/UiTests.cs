/*
 * Runs the --ui-test checks against the live MainForm: each page must open without a horizontal
 * scroll bar, and a Volume edit must toggle Apply, Revert and Start, revert without writing, then
 * apply and reload. Each failing check throws with its name; passing names go to the JSON report.
 */
using System.Text.Json;
using SecretOfTheStars.Companion.Core;

namespace SecretOfTheStars.Companion;

/// <summary>
/// The --ui-test mode: drives the real window on an explicitly copied profile. It opens every
/// page, edits a setting, reverts it, applies it, and reports each check that passed.
/// </summary>
internal static class UiTests
{
    public static void Run(MainForm form, string root, string profile, string report)
    {
        // The test writes to the profile, so it refuses anything but a copy under root/local that
        // is neither the default profile nor the selected one.
        profile = PublicSetupService.RequireInside(profile, Path.Combine(root, "local"));
        // RequireInside rejects paths outside root/local; the default and selected profiles are
        // then refused as well, ignoring case.
        if (string.Equals(profile, Path.GetFullPath(Path.Combine(root, "local", "player-foundation")), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(profile, PublicSetupService.GetSelectedProfile(root), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("UI interaction tests require an explicit copied profile, not the default or selected one.");
        var checks = new List<string>();
        // Check throws on the first failure, so the report is written only when every check
        // passed.
        void Check(string name, bool condition) { if (!condition) throw new InvalidOperationException(name); checks.Add(name); }
        // Controls are found by accessible name or text, and Single requires exactly one match.
        T Find<T>(string name) where T : Control => HotkeyUiTests.Controls(form).OfType<T>().Single(c => c.AccessibleName == name || c.Text == name);

        foreach (string page in new[] { "play", "setup", "display", "audio", "controls", "hotkeys", "enhancements", "achievements", "saves" })
        {
            form.ShowPage(page);
            form.PerformLayout();
            Application.DoEvents();
            // Each page must show exactly one visible auto-scrolling panel.
            var view = HotkeyUiTests.Controls(form).OfType<Panel>().Single(p => p.Visible && p.AutoScroll);
            Check($"{page} opens without sideways scrolling", !view.HorizontalScroll.Visible);
        }
        var apply = Find<Button>("Apply settings");
        var revert = Find<Button>("Revert changes");
        var start = Find<Button>("Start at title");
        var loaded = ProfileService.Load(root, profile);
        Check("Clean profile leaves Apply and Revert off and Start following readiness", !apply.Enabled && !revert.Enabled && start.Enabled == loaded.Readiness.Ready);

        // File hashes taken before editing show that Revert wrote nothing.
        var before = PresentationUiTests.Hashes(profile);
        form.ShowPage("audio");
        var volume = Find<NumericUpDown>("Volume");
        // The new value always differs from the current one: 50, or 55 when it already is 50.
        int changed = volume.Value == 50 ? 55 : 50;
        volume.Value = changed;
        Check("An edit enables Apply and Revert and holds Start", apply.Enabled && revert.Enabled && !start.Enabled);
        revert.PerformClick();
        // The expected value is clamped to 0..100 because Load does not clamp the stored volume.
        Check("Revert restores the loaded value without writing", volume.Value == Math.Clamp(loaded.Settings.Volume, 0, 100) && !apply.Enabled
            && PresentationUiTests.Same(before) && PresentationUiTests.Hashes(profile).Count == before.Count);
        volume.Value = changed;
        apply.PerformClick();
        var saved = ProfileService.Load(root, profile);
        Check("Apply writes the change and reloads it", saved.Settings.Volume == changed && volume.Value == changed && !apply.Enabled && start.Enabled == saved.Readiness.Ready);
        File.WriteAllText(report, JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
