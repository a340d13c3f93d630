/*
 * Drives a live MainForm through a scripted series of GUI actions against a disposable source
 * profile. It checks that display, audio, hotkey, enhancement and journal edits stay pending in
 * memory until Apply, that Revert discards them, and that files change only when Apply succeeds.
 * Run reads the form's private pending settings and calls its private members by reflection,
 * compares settings as JSON, and compares file hashes taken before each step. Each step builds on
 * the form and disk state left by earlier ones, so the order of steps matters. The first failed
 * check throws, so the report is written only after every check has passed.
 */
namespace SecretOfTheStars.Companion;

using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using SecretOfTheStars.Companion.Core;

/// <summary>
/// Holds the scripted test run plus the helpers it uses to snapshot files and compare settings.
/// </summary>
internal static class PresentationUiTests
{
    /// <summary>
    /// The form must already have this profile loaded, because the first check compares its pending
    /// settings with a fresh load from disk. The report path's directory also receives the
    /// screenshot folder.
    /// </summary>
    public static void Run(MainForm form, string root, string profile, string report)
    {
        // The path returned by RequireInside, checked against root/local, is used as the profile
        // path from here on.
        profile = PublicSetupService.RequireInside(profile, Path.Combine(root, "local"));
        // The test writes config and enhancement files, so it refuses to run unless the profile is
        // a source profile carrying the marker file.
        if (!PublicSetupService.IsSourceProfile(profile) || !File.Exists(Path.Combine(profile, ".ui-test-disposable")))
            throw new InvalidOperationException("Presentation GUI tests require an explicitly marked disposable source profile.");
        Directory.CreateDirectory(Path.GetDirectoryName(report)!);
        var checks = new List<string>();
        // Snapshot of every save file, taken before any step. It is checked again during the
        // stale-Apply step and at the very end, so saves must stay byte-identical through the
        // whole run.
        var before = Hashes(Path.Combine(profile, "saves"));
        // Find matches a control by accessible name or text. Single throws if no control or more
        // than one control matches.
        var apply = Find<Button>("Apply settings");
        var revert = Find<Button>("Revert changes");
        var play = Find<Button>("Start at title");

        var original = ProfileService.Load(root, profile);
        // Edited reads the form's private pending settings, so this confirms that loading alone
        // changes nothing.
        Require("Loading Display preserves the exact existing viewport choices", Json(Edited(form)) == Json(original.Settings));
        form.ShowPage("play");
        Find<Button>("Display options").PerformClick();
        // A disabled Apply button is the test's sign that no edits are pending.
        Require("Play exposes Display options without changing settings", !apply.Enabled && Find<Button>("Original pixels").Visible);
        Find<Button>("Change fullscreen hotkeys").PerformClick();
        Require("Display exposes keyboard and controller fullscreen controls", Find<ComboBox>("Fullscreen controller").Visible);
        // These hotkey edits are made from the Play page's fullscreen hotkey section before the
        // test switches to Display.
        Find<ComboBox>("Fullscreen keyboard").Text = "Ctrl+F12";
        Find<ComboBox>("Fullscreen controller").Text = "Back+L1";
        Find<ComboBox>("Quest journal keyboard").Text = "Ctrl+J";
        Find<ComboBox>("Quest journal controller").Text = "Back+R1+L3";
        form.ShowPage("display");

        // Build custom display, enhancement, sound, reward and hotkey settings.
        var canonicalBefore = Hashes(profile);
        // Pins WindowSize and DisplayAspect to fixed values so that a later comparison isolates
        // those two fields. For example, if choosing a resolution also changed Volume, the masked
        // JSON would differ from this baseline.
        var previewBaseline = Json(Edited(form) with { WindowSize = "Auto", DisplayAspect = "4:3" });
        Find<ComboBox>("Windowed resolution").SelectedItem = "1920x1080";
        // Index 1 is expected to be the "8:7" pixel shape, as the next check asserts.
        Find<ComboBox>("Pixel shape").SelectedIndex = 1;
        Require("Resolution and pixel shape edit only their own pending fields",
            Edited(form).WindowSize == "1920x1080" && Edited(form).DisplayAspect == "8:7" &&
            Json(Edited(form) with { WindowSize = "Auto", DisplayAspect = "4:3" }) == previewBaseline && Same(canonicalBefore));
        // Revert here follows the hotkey edits made on the Play page as well as the resolution and
        // pixel shape edits.
        revert.PerformClick();
        var displayReverted = Edited(form);
        Require("Resolution and pixel shape Revert is lossless",
            Json(displayReverted) == Json(original.Settings with { HotkeyBindings = displayReverted.HotkeyBindings }) && Same(canonicalBefore));
        // The edits are entered again after Revert so that all of them can be applied together.
        Find<ComboBox>("Fullscreen keyboard").Text = "Ctrl+F12";
        Find<ComboBox>("Fullscreen controller").Text = "Back+L1";
        Find<ComboBox>("Quest journal keyboard").Text = "Ctrl+J";
        Find<ComboBox>("Quest journal controller").Text = "Back+R1+L3";
        Find<ComboBox>("Windowed resolution").SelectedItem = "1920x1080";
        Find<ComboBox>("Pixel shape").SelectedIndex = 1;
        // Renderer index 1 is expected to be "opengl", as the check after Apply asserts.
        Find<ComboBox>("Graphics renderer").SelectedIndex = 1; Find<CheckBox>("Synchronize presentation with the display").Checked = false; Find<Button>("Enhanced pixels").PerformClick();
        form.ShowPage("audio"); Find<CheckBox>("Enable game audio").Checked = false; Find<NumericUpDown>("Volume").Value = 55;
        form.ShowPage("enhancements"); Find<CheckBox>("Finer menu frames (preview)").Checked = true;
        // The experience rate is set only when the profile supports the quality-of-life options,
        // and no later check reads it.
        if (ProfileService.SupportsQol(original))
            Find<NumericUpDown>("Experience rate (%)").Value = 375;
        apply.PerformClick();

        // The settings are reloaded from disk to prove that Apply wrote them, not just that the
        // form holds them.
        var applied = ProfileService.Load(root, profile).Settings;
        Require("Custom sound renderer reward frame art and shortcuts are saved",
            !apply.Enabled && applied.Renderer == "opengl" && !applied.VSync && !applied.EnableAudio && applied.Volume == 55 && applied.HdMenuFrames &&
            applied.HotkeyBindings["Fullscreen"] == new HotkeyBinding("Ctrl+F12", "Back+L1"));
        Require("Applied resolution and pixel shape reload exactly",
            applied.WindowSize == "1920x1080" && applied.DisplayAspect == "8:7");
        form.ShowPage("display");
        Require("Fullscreen hints show current custom keyboard and controller bindings",
            Find<Label>("Current shortcuts: Fullscreen").Text.Contains("Ctrl+F12") && Find<Label>("Current shortcuts: Fullscreen").Text.Contains("Back+L1"));

        // Three presets are explicit and non-destructive; applying each changes only its three graphics fields.
        foreach (var preset in new[] { new { Name = "Original pixels", Enhanced = false, Wide = false },
            new { Name = "Enhanced pixels", Enhanced = true, Wide = false },
            new { Name = "Experimental widescreen", Enhanced = true, Wide = true } })
        {
            // Snapshot of the whole profile, used to prove that clicking a preset writes nothing.
            var presetBefore = Hashes(profile);
            Find<Button>(preset.Name).PerformClick();
            // Portable blanks the three preset fields, so every other setting must still match
            // what was applied earlier. For example, "Experimental widescreen" must give enhanced
            // pixels on, wide on and actors on.
            Require($"{preset.Name} changes only its three explicit in-memory fields",
                Edited(form).EnhancedPixels == preset.Enhanced && Edited(form).ExperimentalFieldWide == preset.Wide && Edited(form).ExperimentalFieldActors == preset.Wide &&
                Portable(Edited(form)) == Portable(applied));
            // While an edit is pending, Start at title is expected to be disabled.
            Require($"{preset.Name} waits for Apply and leaves disk untouched", apply.Enabled && revert.Enabled && !Find<Button>("Start at title").Enabled && Same(presetBefore));
            apply.PerformClick();
            var presetSaved = ProfileService.Load(root, profile).Settings;
            Require($"{preset.Name} applies with custom maps sound rewards and other settings preserved",
                !apply.Enabled && Find<Button>("Start at title").Enabled && presetSaved.EnhancedPixels == preset.Enhanced && presetSaved.ExperimentalFieldWide == preset.Wide && presetSaved.ExperimentalFieldActors == preset.Wide && Portable(presetSaved) == Portable(applied));
            var settled = Hashes(profile);
            // Clicking the preset that is already applied must not mark the form dirty or touch
            // any file.
            Find<Button>(preset.Name).PerformClick();
            Require($"{preset.Name} selected again is a no-op with no dirty state or writes", !apply.Enabled && !revert.Enabled && Same(settled));
        }

        // Revert discards preset, sound and hotkey edits before any write.
        var savedSettings = ProfileService.Load(root, profile).Settings;
        // Snapshot used by both Revert checks below to prove that no file was written.
        var beforeControl = Hashes(profile);
        Find<Button>("Original pixels").PerformClick(); form.ShowPage("audio"); Find<NumericUpDown>("Volume").Value = 35;
        // Revert is clicked while the Hotkeys page is showing, yet it must also undo the preset
        // and volume edits made on other pages.
        form.ShowPage("hotkeys"); Find<ComboBox>("Quest journal keyboard").Text = "Ctrl+K"; revert.PerformClick();
        Require("Revert restores preset sound and hotkey edits without touching any files",
            Json(Edited(form)) == Json(savedSettings) && !apply.Enabled && !revert.Enabled && play.Enabled && Same(beforeControl));

        // The synchronized action edits only the renderer and VSync until Apply.
        form.ShowPage("display"); Find<Button>("Use synchronized Direct3D 11").PerformClick();
        var synchronized = Edited(form);
        // Renderer and VSync are masked back to the saved values, so any other changed field
        // breaks the JSON equality.
        Require("Explicit synchronized renderer action changes only Renderer and VSync",
            Json(synchronized with { Renderer = savedSettings.Renderer, VSync = savedSettings.VSync }) == Json(savedSettings) && synchronized.Renderer == "direct3d11" && synchronized.VSync);

        // Loaded mixed choices and busy builds leave the edited choices unchanged until Apply.
        revert.PerformClick();
        Require("Synchronized renderer action can be reverted before writes", Json(Edited(form)) == Json(savedSettings) && Same(beforeControl));
        var live = ProfileService.Load(root, profile);
        // Writes mixed terrain and actor choices through ProfileService, outside the form, which
        // is why the form is reloaded next.
        var mixed = ProfileService.Apply(live, live.Settings with { ExperimentalFieldWide = true, ExperimentalFieldActors = false });
        Require("Existing mixed terrain and actor choices can be loaded", mixed.Success);
        // Call invokes a private MainForm method by name through reflection.
        Call("ReloadProfile"); form.ShowPage("display");
        Require("Mixed viewport choices show Custom without enabling actors",
            Edited(form).ExperimentalFieldWide && !Edited(form).ExperimentalFieldActors &&
            Find<Label>("Current presentation choice").Text.StartsWith("Custom:") && !apply.Enabled);
        Find<CheckBox>("Enhance pixel edges").Checked = false;
        Require("Individual option updates the Custom summary immediately",
            Find<Label>("Current presentation choice").Text.Contains("pixel enhancement off") &&
            Edited(form).ExperimentalFieldWide && !Edited(form).ExperimentalFieldActors);
        revert.PerformClick();
        // Sets the form's private busy flags directly to mimic a running source build, then
        // UpdateEnabled recomputes which controls are enabled.
        SetField("sourceBuildRunning", true); SetField("helperRunning", true); SetField("busy", true); Call("UpdateEnabled");
        Require("Source build locks all presentation preset and synchronization controls",
            !Find<Button>("Original pixels").Enabled && !Find<Button>("Enhanced pixels").Enabled && !Find<Button>("Experimental widescreen").Enabled && !Find<Button>("Use synchronized Direct3D 11").Enabled && !revert.Enabled);
        // Calls the private preset method directly, bypassing the disabled buttons, to check that
        // it refuses while the form is busy.
        var beforeSourceWrite = Json(Edited(form)); Call("SetPresentation", false, false);
        Require("Direct preset action refuses a busy source build without mutating edited choices", Json(Edited(form)) == beforeSourceWrite);
        // The flags are cleared so that later steps can click controls again.
        SetField("sourceBuildRunning", false); SetField("helperRunning", false); SetField("busy", false); Call("UpdateEnabled");
        Require("Build completion unlocks presentation controls", Find<Button>("Original pixels").Enabled && play.Enabled);

        // Custom loaded size and legacy CRT-only bytes are not normalized or lost.
        var configPath = Path.Combine(profile, "config.ini"); var config = new IniDocument(File.ReadAllBytes(configPath));
        config.Set("Graphics", "Renderer", "owner-custom-renderer", false);
        config.Set("Graphics", "WindowSize", "1376x768", false); config.Set("Graphics", "DisplayAspect", "CRT", false);
        File.WriteAllBytes(configPath, config.ToBytes()); Call("ReloadProfile"); form.ShowPage("display");
        Require("Custom window size and original CRT alias load without normalization",
            Edited(form).WindowSize == "1376x768" && Edited(form).DisplayAspect == "CRT" &&
            Find<ComboBox>("Windowed resolution").SelectedItem?.ToString() == "1376x768" && Find<ComboBox>("Pixel shape").SelectedIndex == 0 && !apply.Enabled);
        // Choosing one of the three presets preserves a valid unknown public renderer...
        Find<Button>("Original pixels").PerformClick(); apply.PerformClick();
        Require("A presentation preset preserves an existing unknown custom renderer", ProfileService.Load(root, profile).Settings.Renderer == "owner-custom-renderer" && !apply.Enabled);
        Require("An unrelated preset preserves custom size and explicit CRT alias bytes",
            new IniDocument(File.ReadAllBytes(configPath)).Get("Graphics", "WindowSize", false) == "1376x768" &&
            new IniDocument(File.ReadAllBytes(configPath)).Get("Graphics", "DisplayAspect", false) == "CRT");
        // ...while the separate synchronized action replaces it only after explicit action.
        Find<Button>("Use synchronized Direct3D 11").PerformClick(); apply.PerformClick();
        Require("Explicit synchronized action replaces custom renderer only on user action", ProfileService.Load(root, profile).Settings.Renderer == "direct3d11" && ProfileService.Load(root, profile).Settings.VSync && !apply.Enabled);

        // A concurrent config edit makes Apply refuse the stale profile without overwriting it.
        var concurrentKeybind = PublicSetupService.HashFile(Path.Combine(profile, "keybinds.ini"));
        // Appending a comment line after the preset click makes the file on disk differ from the
        // state the form loaded, so the profile is stale.
        Find<Button>("Experimental widescreen").PerformClick(); File.AppendAllText(configPath, "\n; concurrent owner choice retained by stale Apply control\n");
        var concurrentConfig = PublicSetupService.HashFile(configPath); apply.PerformClick();
        // After a refused Apply, the edit stays pending (Apply enabled), Play stays locked, and
        // config, keybinds and saves all keep their earlier bytes.
        Require("Stale profile refuses preset Apply and preserves concurrent config bindings and saves",
            apply.Enabled && !play.Enabled &&
            PublicSetupService.HashFile(configPath) == concurrentConfig && PublicSetupService.HashFile(Path.Combine(profile, "keybinds.ini")) == concurrentKeybind && Same(before));
        revert.PerformClick();
        Require("Revert after stale refusal never overwrites the concurrent edit", PublicSetupService.HashFile(configPath) == concurrentConfig && !apply.Enabled);
        // Reloads so that the form picks up the concurrent edit before the next steps.
        Call("ReloadProfile");

        // Searches every label on the form, hidden or not, for the journal description and
        // navigation text.
        Require("Journal describes the full-story guide, current advice and configured navigation",
            Controls(form).OfType<Label>().Any(l => l.Text.Contains("full-story guide") && l.Text.Contains("current checkpoint") && l.Text.Contains("Players are still checking campaign directions")) &&
            Controls(form).OfType<Label>().Any(l => l.Text.Contains("Select: Guide / Current") && l.Text.Contains("Left / Right: pages") && l.Text.Contains("Up / Down: sections") && l.Text.Contains("Game B: close") && l.Text.Contains("game-button bindings")));

        // Missing, explicit-off and explicit-on journal item choices load as they are
        // and change only their own key on Apply.
        foreach (var (label, line, enabled) in new[] { ("missing", "", true), ("explicit-off", "JournalPossession=0\n", false), ("explicit-on", "JournalPossession=1\n", true) })
        {
            // Each case gets its own uniquely named profile directory under local/runs, so cases
            // do not share files.
            var summaryDirectory = Path.Combine(root, "local", "runs", "presentation-summary-" + label + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(summaryDirectory);
            Directory.CreateDirectory(Path.Combine(summaryDirectory, "saves"));
            // Copies only these four files, so the enhancement settings come solely from the
            // foundation.ini written below.
            foreach (var name in new[] { "config.ini", "keybinds.ini", "source-profile.json", "SecretOfTheStarsSNESRecomp.exe" })
                File.Copy(Path.Combine(profile, name), Path.Combine(summaryDirectory, name));
            var ini = Path.Combine(summaryDirectory, "foundation.ini");
            // The unrelated key with its inline comment must survive Apply exactly, including its
            // spacing and newline.
            File.WriteAllText(ini, "[Enhancements]\nJournal=1\n" + line + "Unrelated = keep ; exact comment\n");
            var summaryConfig = PublicSetupService.HashFile(Path.Combine(summaryDirectory, "config.ini")); var keybinds = PublicSetupService.HashFile(Path.Combine(summaryDirectory, "keybinds.ini"));
            using MainForm summary = new(root, summaryDirectory) { StartPosition = FormStartPosition.Manual, Location = new Point(-30000, -30000), ShowInTaskbar = false };
            // Same lookup as Find, but against the second form's controls.
            T Summary<T>(string name) where T : Control => Controls(summary).OfType<T>().Single(c => c.AccessibleName == name || c.Text == name);
            summary.Show(); summary.ShowPage("enhancements"); var item = Summary<CheckBox>("Journal item summary"); var summaryBefore = File.ReadAllBytes(ini);
            // Loading must leave foundation.ini byte-identical, so no default key is written just
            // by opening the page.
            Require($"Journal item summary {label} loads without manufacturing settings", item.Checked == enabled && ProfileService.Load(root, summaryDirectory).Settings.JournalPossession == enabled && summaryBefore.SequenceEqual(File.ReadAllBytes(ini)));
            item.Checked = !enabled; Summary<Button>("Revert changes").PerformClick();
            Require($"Journal item summary {label} reverts without writes", item.Checked == enabled && summaryBefore.SequenceEqual(File.ReadAllBytes(ini)));
            // Applying the opposite value must change only JournalPossession. config.ini and
            // keybinds.ini keep their hashes, and the unrelated line stays.
            item.Checked = !enabled; Summary<Button>("Apply settings").PerformClick();
            Require($"Journal item summary {label} changes only its explicit key", ProfileService.Load(root, summaryDirectory).Settings.JournalPossession == !enabled &&
                File.ReadAllText(ini).Contains("Unrelated = keep ; exact comment\n") && PublicSetupService.HashFile(Path.Combine(summaryDirectory, "config.ini")) == summaryConfig && PublicSetupService.HashFile(Path.Combine(summaryDirectory, "keybinds.ini")) == keybinds);
            // Applies the original value again and checks that nothing is left pending.
            item.Checked = enabled; Summary<Button>("Apply settings").PerformClick(); Require($"Journal item summary {label} restores the intended current choice", ProfileService.Load(root, summaryDirectory).Settings.JournalPossession == enabled && !Summary<Button>("Apply settings").Enabled);
            summary.Close();
        }

        // Screenshots go into a folder beside the report.
        var shots = Path.Combine(Path.GetDirectoryName(report)!, "presentation-captures"); Directory.CreateDirectory(shots);
        // The scaled sizes are the minimum size times the factor: 950x650 at 1.25 rounds to
        // 1188x813, and at 1.5 gives 1425x975.
        foreach (var (dpi, size, label) in new[] { (1f, new Size(1120, 760), "normal"), (1f, new Size(950, 650), "minimum"), (1.25f, new Size(1188, 813), "125-percent-layout"), (1.5f, new Size(1425, 975), "150-percent-layout") })
        {
            using MainForm captured = new(root, profile) { StartPosition = FormStartPosition.Manual, Location = new Point(-30000, -30000), ShowInTaskbar = false };
            captured.Show();
            // Scale resizes the form's controls by the factor, which stands in for a higher DPI in
            // layout only.
            if (dpi != 1f) captured.Scale(new SizeF(dpi, dpi));
            captured.ClientSize = size;
            foreach (var page in new[] { "play", "display", "audio", "controls", "hotkeys", "enhancements" })
            {
                captured.ShowPage(page);
                // Exactly one visible auto-scrolling panel is expected to be the page view. Single
                // throws otherwise.
                captured.PerformLayout(); captured.Refresh(); var view = Controls(captured).OfType<Panel>().Single(p => p.Visible && p.AutoScroll);
                // Each control's position is converted into view coordinates. A control whose
                // right edge passes the view's width counts as clipped: for example, X 900 plus
                // width 100 is 1000, which is more than 950.
                var unreachable = Controls(view).Where(c => c is ComboBox or TextBox or NumericUpDown or Button)
                    .Where(c => view.PointToClient(c.Parent!.PointToScreen(c.Location)).X + c.Width > view.ClientSize.Width)
                    .Select(c => c.AccessibleName ?? c.Name).ToArray();
                Require($"{page} {label} has reachable controls and no horizontal clipping", !view.HorizontalScroll.Visible && unreachable.Length == 0);
                // DrawToBitmap renders the form into a bitmap the size of the whole form, not just
                // its client area.
                using var bitmap = new Bitmap(captured.Width, captured.Height); captured.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(Path.Combine(shots, page + "-" + label + ".png"));
                if (page == "display")
                {
                    // Scrolls the Display page down by 650 pixels to capture its lower size
                    // controls in a second image.
                    view.AutoScrollPosition = new Point(0, 650);
                    captured.PerformLayout(); captured.Refresh();
                    using var scrolled = new Bitmap(captured.Width, captured.Height);
                    captured.DrawToBitmap(scrolled, new Rectangle(Point.Empty, scrolled.Size));
                    scrolled.Save(Path.Combine(shots, "display-size-controls-" + label + ".png"));
                }
            }
            var applyButton = Controls(captured).OfType<Button>().Single(c => c.AccessibleName == "Apply settings");
            var revertButton = Controls(captured).OfType<Button>().Single(c => c.AccessibleName == "Revert changes");
            // Apply must fit inside its parent's right edge, Revert must not start at a negative
            // left position, and the two buttons must not overlap.
            Require("Apply and Revert remain separate and visible at " + label, !applyButton.Bounds.IntersectsWith(revertButton.Bounds) &&
                applyButton.Right <= applyButton.Parent!.ClientSize.Width && revertButton.Left >= 0);
            captured.Close();
        }

        // Final check that the save files snapshotted at the start still hash the same after all
        // preset and layout steps.
        Require("All copied checkpoint files remain byte-identical throughout preset and layout tests", Same(before));
        // The report records every check name that passed and the initial save hashes. It marks
        // physical multi-monitor DPI as not certified, because only layout scaling was tested.
        File.WriteAllText(report, JsonSerializer.Serialize(new { passed = true, checks = checks.Count, results = checks, captures = shots, beforeHashes = before, physicalMultiMonitorDpiCertified = false, physicalDpiBoundary = "125% and 150% are explicit WinForms layout scaling controls, not a new physical multi-monitor DPI certification." }, new JsonSerializerOptions { WriteIndented = true }));

        T Find<T>(string name) where T : Control => Controls(form).OfType<T>().Single(c => c.AccessibleName == name || c.Text == name);
        // GetMethod looks up a non-public instance method by name, and the null-forgiving operator
        // makes a missing name fail at Invoke.
        void Call(string name, params object?[] args) => typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);
        // Only bool fields can be set this way.
        void SetField(string name, bool value) => typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, value);
        // A failed check throws with its own name as the message. A passed check's name is added
        // to the list that goes into the report.
        void Require(string name, bool condition) { if (!condition) throw new InvalidOperationException(name); checks.Add(name); }
    }

    /// <summary>
    /// Walks the control tree depth-first, yielding each parent before its children, including
    /// controls that are hidden.
    /// </summary>
    internal static IEnumerable<Control> Controls(Control parent) { foreach (Control child in parent.Controls) { yield return child; foreach (var nested in Controls(child)) yield return nested; } }
    /// <summary>
    /// Reads the private "edited" field, which holds the pending settings that Apply writes and
    /// Revert resets.
    /// </summary>
    private static GameSettings Edited(MainForm form) => (GameSettings)typeof(MainForm).GetField("edited", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
    /// <summary>
    /// Settings are compared as serialized JSON strings rather than by record equality.
    /// </summary>
    internal static string Json(GameSettings settings) => JsonSerializer.Serialize(settings);
    /// <summary>
    /// Blanks the three preset-controlled fields, so two settings objects compare equal whenever
    /// they differ only in those fields.
    /// </summary>
    internal static string Portable(GameSettings settings)
        => Json(settings with { EnhancedPixels = false, ExperimentalFieldWide = false, ExperimentalFieldActors = false });
    /// <summary>
    /// Hashes every file under the directory, recursively, keyed by full path.
    /// </summary>
    internal static Dictionary<string, string> Hashes(string directory)
        => Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).ToDictionary(p => p, PublicSetupService.HashFile);
    /// <summary>
    /// Only files present in the snapshot are checked, and a deleted file fails the check. Files
    /// created after the snapshot are not considered.
    /// </summary>
    internal static bool Same(Dictionary<string, string> expected)
        => expected.All(p => File.Exists(p.Key) && PublicSetupService.HashFile(p.Key) == p.Value);
}
