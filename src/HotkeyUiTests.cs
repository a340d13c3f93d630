/*
 * Drives a live MainForm against a disposable source profile, editing its controls as a user would
 * and confirming each expected outcome by reloading the profile through ProfileService and
 * comparing file bytes or hashes. Save files are hashed before any edits and checked again after
 * Apply, so persistence is shown not to touch them. The encounter-rate and QoL/hotkey sections
 * each run only when the loaded snapshot supports that feature; otherwise they only check that the
 * controls stay disabled. Each page is then captured at two window sizes to check for horizontal
 * clipping, and a JSON report listing every passed check is written last.
 */
using System.Drawing;
using SecretOfTheStars.Companion.Core;

namespace SecretOfTheStars.Companion;

internal static class HotkeyUiTests
{
    /// <summary>
    /// The profile must resolve under root/local, be a source profile and contain the
    /// .ui-test-disposable marker file; otherwise Run throws before touching any control or file.
    /// </summary>
    public static void Run(MainForm form, string root, string profile, string report)
    {
        profile = PublicSetupService.RequireInside(profile, Path.Combine(root, "local"));
        if (!PublicSetupService.IsSourceProfile(profile) || !File.Exists(Path.Combine(profile, ".ui-test-disposable")))
            throw new InvalidOperationException("QoL GUI tests require an explicitly marked disposable source profile.");
        Directory.CreateDirectory(Path.GetDirectoryName(report)!);
        var checks = new List<string>();
        // Single throws when no control, or more than one, matches by AccessibleName or Text, so a
        // duplicated label stops the run.
        T Find<T>(string name) where T : Control => Controls(form).OfType<T>().Single(c => c.AccessibleName == name || c.Text == name);
        // Private members are reached through reflection; a renamed method or field makes
        // GetMethod or GetField return null, and the null-forgiving call then throws.
        void Method(string name) => typeof(MainForm).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(form, null);
        void Set(string name, bool value) => typeof(MainForm).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(form, value);
        // The first failed condition throws with the check name as its message, so the report
        // below is only written when every check passes; passed names are kept in order.
        void Check(string name, bool condition) { if (!condition) throw new InvalidOperationException(name); checks.Add(name); }
        // A null expected value means the file must still be absent; otherwise its bytes must
        // match exactly.
        bool Unchanged(string name, byte[]? expected)
        {
            var path = Path.Combine(profile, name);
            return expected is null ? !File.Exists(path) : File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(expected);
        }

        // Every file under saves, recursively, is mapped from path to hash; these hashes are
        // compared after Apply and also written into the report.
        var disposable = Directory.EnumerateFiles(Path.Combine(profile, "saves"), "*", SearchOption.AllDirectories).ToDictionary(p => p, PublicSetupService.HashFile);
        var snapshot = ProfileService.Load(root, profile);
        Check("Disposable source profile ready for interactive checks", snapshot.Readiness.Ready);
        var apply = Find<Button>("Apply settings");
        var start = Find<Button>("Start at title");
        Check("Initial source GUI title launch enabled with no unapplied changes", start.Enabled && !apply.Enabled);
        form.ShowPage("enhancements");
        var percent = Find<NumericUpDown>("Random encounter rate (%)");
        Check("Encounter numeric control exposes original0-to100 range", percent.Minimum == 0 && percent.Maximum == 100);
        if (ProfileService.SupportsEncounterRate(snapshot))
        {
            Check("Current native enables encounter choice", percent.Enabled);
            var original = new[] { "config.ini", "foundation.ini", "keybinds.ini" }
                .ToDictionary(name => name, name =>
                {
                    var path = Path.Combine(profile, name);
                    return File.Exists(path) ? File.ReadAllBytes(path) : null;
                });
            // Picks a value that differs from the loaded one so the form becomes dirty: a loaded 0
            // gives 50, and any other value, say 30, gives 0.
            percent.Value = snapshot.Settings.RandomEncounterPercent == 0 ? 50 : 0;
            Check("Encounter edit requires Apply before launch", apply.Enabled && !start.Enabled);
            Find<Button>("Revert changes").PerformClick();
            // The clamp mirrors the control's 0–100 range, so a stored 150 would be expected to
            // show as 100 after Revert.
            Check("Encounter Revert restores loaded value and clean launch state", percent.Value == Math.Clamp(snapshot.Settings.RandomEncounterPercent, 0, 100) && !apply.Enabled && start.Enabled);
            Check("Encounter Revert does not write any preferences", original.All(p => Unchanged(p.Key, p.Value)));
            // ApplySettings is invoked directly for each value, and each pass reloads the profile
            // to confirm what was actually persisted.
            foreach (var value in new[] { 0, 50, 100 })
            {
                percent.Value = value;
                Method("ApplySettings");
                var saved = ProfileService.Load(root, profile);
                Check($"Interactive encounter rate roundtrips {value}", saved.Settings.RandomEncounterPercent == value && !apply.Enabled && start.Enabled);
                // foundation.ini is left out of this comparison; the other two preference files
                // and all save hashes must stay identical.
                Check($"Encounter change preserves config/keybinds/save bytes {value}", original.Where(p => p.Key != "foundation.ini").All(p => Unchanged(p.Key, p.Value)) && disposable.All(p => PublicSetupService.HashFile(p.Key) == p.Value));
                Check($"Encounter change preserves independent QoL and hotkey settings {value}", saved.Settings.XpMultiplierPercent == snapshot.Settings.XpMultiplierPercent && saved.Settings.GoldMultiplierPercent == snapshot.Settings.GoldMultiplierPercent && saved.Settings.MovementSpeedPercent == snapshot.Settings.MovementSpeedPercent && saved.Settings.HotkeyBindings.OrderBy(p => p.Key).SequenceEqual(snapshot.Settings.HotkeyBindings.OrderBy(p => p.Key)));
            }
            percent.Value = 0;
            Method("ApplySettings");
            Check("Original View test retains an explicit disabled encounter preference", ProfileService.Load(root, profile).Settings.RandomEncounterPercent == 0);
            // The prior value is restored in finally, even when a check throws, so the injected
            // "7" does not leak into later launches in this process.
            var priorEncounter = Environment.GetEnvironmentVariable("SNESRECOMP_FOUNDATION_ENCOUNTER_PERCENT");
            Environment.SetEnvironmentVariable("SNESRECOMP_FOUNDATION_ENCOUNTER_PERCENT", "7");
            try
            {
                var encounterLaunchSnapshot = ProfileService.Load(root, profile);
                var prefsBefore = new[] { "config.ini", "foundation.ini", "keybinds.ini" }.ToDictionary(name => name, name => { var path = Path.Combine(profile, name); return File.Exists(path) ? File.ReadAllBytes(path) : null; });
                var originalView = ProfileService.BuildLaunch(encounterLaunchSnapshot, new(LaunchMode.OriginalView, null));
                var play = ProfileService.BuildLaunch(encounterLaunchSnapshot, new(LaunchMode.Play, null));
                // Original View must force "100" even though the inherited value is 7 and the
                // stored preference is 0, while Play must drop the key entirely.
                Check("Source Original View restores original100 encounter process override", originalView.Environment["SNESRECOMP_FOUNDATION_ENCOUNTER_PERCENT"] == "100");
                Check("Normal source launch strips inherited encounter override", !play.Environment.ContainsKey("SNESRECOMP_FOUNDATION_ENCOUNTER_PERCENT"));
                Check("Original View command leaves source preference bytes unchanged", prefsBefore.All(p => Unchanged(p.Key, p.Value)));
            }
            finally { Environment.SetEnvironmentVariable("SNESRECOMP_FOUNDATION_ENCOUNTER_PERCENT", priorEncounter); }
            // Restores the originally loaded rate only if it fits the control's range; otherwise
            // the profile stays at 0.
            if (snapshot.Settings.RandomEncounterPercent is >= 0 and <= 100) { percent.Value = snapshot.Settings.RandomEncounterPercent; Method("ApplySettings"); }
        }
        else
        {
            Check("Pre036 encounter control disabled without blocking ordinary launch", !percent.Enabled && start.Enabled);
            Check("Pre036 encounter capability explains Setup update", Controls(form).OfType<Label>().Any(c => c.Text == "Update the selected native build on Setup to change random encounters."));
        }
        // Every edit below is made before any Apply, so a single Apply has to carry numeric,
        // toggle, hotkey and button changes together.
        if (ProfileService.SupportsQol(snapshot))
        {
        form.ShowPage("enhancements");
        Find<NumericUpDown>("Experience rate (%)").Value = 275;
        Find<NumericUpDown>("Gold rate (%)").Value = 350;
        Find<NumericUpDown>("Movement boost (%)").Value = 250;
        form.ShowPage("hotkeys");
        Find<CheckBox>("Fast-forward is a toggle").Checked = true;
        Find<ComboBox>("Fast-forward keyboard").Text = "Ctrl+Tab";
        Find<ComboBox>("Fast-forward controller").Text = "Back+R2";
        Find<ComboBox>("Movement boost keyboard").Text = "Left Shift";
        Find<ComboBox>("Movement boost controller").Text = "L2";
        // Slot 19 is edited, slot 0 is then edited differently, and switching back to 19 must show
        // the first edits, so each slot keeps its own pending values.
        var checkpoint = Find<ComboBox>("Checkpoint shortcut slot"); checkpoint.SelectedIndex = 19;
        Find<ComboBox>("Load checkpoint keyboard").Text = "Ctrl+F20";
        Find<ComboBox>("Save checkpoint controller").Text = "Back+Y";
        checkpoint.SelectedIndex = 0;
        Find<ComboBox>("Load checkpoint keyboard").Text = "F1";
        checkpoint.SelectedIndex = 19;
        Check("Checkpoint slot switch retains edited last-slot keyboard and controller", Find<ComboBox>("Load checkpoint keyboard").Text == "Ctrl+F20" && Find<ComboBox>("Save checkpoint controller").Text == "Back+Y");
        form.ShowPage("controls");
        // The next Apply is expected to reject this set as a duplicate gamepad assignment.
        Find<ComboBox>("A keyboard").Text = "Q"; Find<ComboBox>("A controller").Text = "Y"; Find<ComboBox>("B keyboard").Text = "W";
        Check("Editing QoL and bindings holds launch until Apply", apply.Enabled && !start.Enabled);
        // Only top-level profile files are hashed here, so a refused Apply must leave each of them
        // byte-identical.
        var profileBeforeInvalid = Directory.EnumerateFiles(profile).ToDictionary(p => p, PublicSetupService.HashFile);
        apply.PerformClick();
        Check("Duplicate gamepad assignment refuses GUI Apply without writing", apply.Enabled && !start.Enabled && profileBeforeInvalid.All(p => PublicSetupService.HashFile(p.Key) == p.Value));
        // Changing A's controller binding clears the conflict; it is later read back as slot 6 of
        // the Controls controller binding.
        Find<ComboBox>("A controller").Text = "Back+X";
        apply.PerformClick();
        var saved = ProfileService.Load(root, profile);
        Check("Interactive QoL numeric settings roundtrip", saved.Settings.XpMultiplierPercent == 275 && saved.Settings.GoldMultiplierPercent == 350 && saved.Settings.MovementSpeedPercent == 250);
        Check("Interactive keyboard controller and toggle settings roundtrip", saved.Settings.FastForwardToggle && saved.Settings.HotkeyBindings["Turbo"] == new HotkeyBinding("Ctrl+Tab", "Back+R2") && saved.Settings.HotkeyBindings["MovementBoost"].Controller == "L2");
        Check("Interactive checkpoint last-slot settings roundtrip", HotkeyCatalog.GetSlot(saved.Settings.HotkeyBindings["Load"].Keyboard, 19) == "Ctrl+F20" && HotkeyCatalog.GetSlot(saved.Settings.HotkeyBindings["Save"].Controller, 19) == "Back+Y");
        Check("Interactive game button bindings roundtrip", saved.Settings.GameplayKeys["player1:a"] == "Q" && saved.Settings.GameplayKeys["player1:b"] == "W" && HotkeyCatalog.GetSlot(saved.Settings.HotkeyBindings["Controls"].Controller, 6) == "Back+X");
        // Player 2 values are compared with the first snapshot, since none of the edits above
        // touched them.
        Check("Inactive player2 bindings remain preserved", snapshot.Settings.HotkeyBindings["ControlsP2"] == saved.Settings.HotkeyBindings["ControlsP2"] && snapshot.Settings.GameplayKeys.Where(p => p.Key.StartsWith("player2:")).All(p => saved.Settings.GameplayKeys[p.Key] == p.Value));
        Check("Apply clears dirty state and creates verified backup", !apply.Enabled && start.Enabled && Directory.Exists(Path.Combine(profile, "backups")));
        // With nothing dirty, a second ApplySettings must rewrite nothing; the hashes of the
        // top-level files must match.
        var beforeNoop = Directory.EnumerateFiles(profile).ToDictionary(p => p, PublicSetupService.HashFile);
        Method("ApplySettings");
        Check("GUI no-op Apply leaves exact profile bytes", beforeNoop.All(f => PublicSetupService.HashFile(f.Key) == f.Value));
        Check("Every copied profile save remains byte-identical", disposable.All(f => PublicSetupService.HashFile(f.Key) == f.Value));
        // All three busy flags are set before UpdateEnabled is invoked, because the lock state is
        // only recomputed in that call; they are cleared the same way afterwards.
        Set("sourceBuildRunning", true); Set("helperRunning", true); Set("busy", true); Method("UpdateEnabled");
        Check("Source setup busy locks encounter choice", !percent.Enabled);
        Check("Source setup busy locks settings launch and ROM selection", !Find<NumericUpDown>("Experience rate (%)").Enabled && !Find<ComboBox>("Fast-forward keyboard").Enabled && !Find<TextBox>("Owned clean USA ROM path").Enabled && !start.Enabled);
        Set("sourceBuildRunning", false); Set("helperRunning", false); Set("busy", false); Method("UpdateEnabled");
        // The profile is reloaded here, so the expected enabled state follows the capability on
        // disk now rather than the first snapshot.
        Check("Source setup completion honors encounter capability", percent.Enabled == ProfileService.SupportsEncounterRate(ProfileService.Load(root, profile)));
        Check("Source setup completion unlocks settings", Find<NumericUpDown>("Experience rate (%)").Enabled && start.Enabled);
        }
        else { Check("Old native version keeps new QoL settings disabled", !Find<NumericUpDown>("Experience rate (%)").Enabled); }

        var captureDirectory = Path.Combine(Path.GetDirectoryName(report)!, "captures");
        Directory.CreateDirectory(captureDirectory);
        // Two client sizes times four pages give eight PNG captures, named page-widthxheight.png.
        foreach (var size in new[] { new Size(1120, 760), new Size(950, 650) })
        {
            form.ClientSize = size;
            foreach (string name in new[] { "setup", "controls", "hotkeys", "enhancements" })
            {
                form.ShowPage(name); form.PerformLayout(); form.Refresh();
                using var image = new Bitmap(form.Width, form.Height);
                form.DrawToBitmap(image, new(Point.Empty, image.Size));
                image.Save(Path.Combine(captureDirectory, $"{name}-{size.Width}x{size.Height}.png"));
                // The page's scroll host is taken as the first visible AutoScroll panel whose
                // parent has a left padding of 32; First throws if none matches.
                var view = Controls(form).OfType<Panel>().First(p => p.Visible && p.AutoScroll && p.Parent?.Padding.Left == 32);
                Check($"{name} at {size.Width}x{size.Height} has no horizontal clipping", !view.HorizontalScroll.Visible);
                // Each control's location is mapped through screen coordinates into the view, so
                // nested controls are measured in one frame; for example x 900 plus width 250
                // exceeds a viewport of 1100 and is listed as clipped.
                var clipped = Controls(view).Where(c => (c is ComboBox or TextBox or NumericUpDown or Button) && view.PointToClient(c.Parent!.PointToScreen(c.Location)).X + c.Width > view.ClientSize.Width).Select(c => new { name = c.AccessibleName ?? c.Name, x = view.PointToClient(c.Parent!.PointToScreen(c.Location)).X, width = c.Width, viewport = view.ClientSize.Width }).ToArray();
                // The clipped controls are serialized into the check name, so a failure message
                // names each offender with its position and width.
                Check($"{name} at {size.Width}x{size.Height} interactive controls fit page width: {System.Text.Json.JsonSerializer.Serialize(clipped)}", clipped.Length == 0);
            }
        }
        // The report records the passed check names and their count, the capture folder and the
        // starting save hashes, and sets usesRealProfile to false.
        File.WriteAllText(report, System.Text.Json.JsonSerializer.Serialize(new { ready = true, count = checks.Count, checks, captureDirectory, disposable, usesRealProfile = false }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
    /// <summary>
    /// Lazily yields every descendant depth-first, each parent before its children, without the
    /// starting control itself, so each call sees the controls present at the time it is
    /// enumerated.
    /// </summary>
    internal static IEnumerable<Control> Controls(Control parent)
    {
        foreach (Control child in parent.Controls) { yield return child; foreach (var c in Controls(child)) yield return c; }
    }
}
