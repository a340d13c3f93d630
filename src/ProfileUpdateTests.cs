/*
 * Runs an end-to-end check of profile update and rollback against a real build, working only
 * inside a new output directory that holds an isolated checkout. Run copies the first discovered
 * build's receipt, executable and default settings into that checkout, adopts it as a profile and
 * seeds saves, a custom settings line and a nested backup file. It then drives
 * ProfileUpdateService.UpdateCore and RollbackCore through refusal cases and successful cases.
 * After each refusal it compares file hashes from Inventory against a baseline to show the
 * selector and profile data were untouched. It then repeats update and rollback through the Setup
 * page buttons of MainForm, and optionally against a second build with a different executable but
 * a matching declared ABI.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using SecretOfTheStars.Companion.Core;

namespace SecretOfTheStars.Companion;

internal static class ProfileUpdateTests
{
    /// <summary>
    /// Returns 0 and writes report.json only when every case passes; the first failing case throws,
    /// so no report is written for a failed run.
    /// </summary>
    public static int Run(string root, string output, string romPath, string? checkpoint)
    {
        output = Path.GetFullPath(output);
        // Requiring a new directory keeps the junction target, screenshots and reports of one run
        // from mixing with an earlier run's leftovers.
        if (Directory.Exists(output)) throw new IOException("Update test output must be a new directory.");
        Directory.CreateDirectory(output);
        var isolated = Path.Combine(output, "isolated source checkout");
        Directory.CreateDirectory(isolated);
        var cases = new List<string>();
        // Assert throws with the case name as its message, and records the name only on success,
        // so the cases list in the report is the ordered list of passed checks.
        void Assert(string name, bool condition) { if (!condition) throw new InvalidOperationException(name); cases.Add(name); }
        void Throws(string name, Action action)
        {
            var threw = false;
            // Only these five exception types count as a refusal; any other type, such as a
            // NullReferenceException, escapes and aborts the whole run instead of passing the
            // case.
            try { action(); } catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonException or ArgumentException or KeyNotFoundException) { threw = true; }
            Assert(name, threw);
        }
        // Only the first discovered build is used as the baseline compilation.
        var actual = PublicSetupService.DiscoverBuilds(root).FirstOrDefault() ?? throw new InvalidOperationException("An actual source compilation is required.");
        romPath = PublicSetupService.ValidateRom(romPath);
        var romHash = PublicSetupService.HashFile(romPath);
        var receiptSource = Path.GetDirectoryName(actual.ReceiptPath)!;
        var actualNative = Path.Combine(isolated, "local", "source-builds", "actual-native");
        Directory.CreateDirectory(Path.Combine(actualNative, "build")); Directory.CreateDirectory(Path.Combine(actualNative, "profile"));
        // Default settings files are copied only if the real build has them, so a build without
        // one of these files still adopts.
        foreach (var file in new[] { "config.ini", "foundation.ini", "keybinds.ini" })
        {
            var copiedDefault = Path.Combine(receiptSource, "profile", file);
            if (File.Exists(copiedDefault)) File.Copy(copiedDefault, Path.Combine(actualNative, "profile", file));
        }
        // A disposable checkout of the actual populated build profile; the exact
        // executable/receipt relationship is then explicit and ephemeral.
        var receipt = Path.Combine(actualNative, "source-build-receipt.json");
        // The receipt and executable are copied byte-for-byte, so their hashes match the original
        // build until the tests deliberately alter them.
        File.Copy(actual.ReceiptPath, receipt);
        File.Copy(Path.Combine(receiptSource, "build", "SecretOfTheStarsSNESRecomp.exe"), Path.Combine(actualNative, "build", "SecretOfTheStarsSNESRecomp.exe"));
        var profile = PublicSetupService.AdoptBuild(isolated, receipt, romPath);
        File.WriteAllText(Path.Combine(profile, ".ui-test-disposable"), "Disposable update test profile.");
        // Fills an 8192-byte SRAM with a repeating pattern; i * 17 wraps modulo 256, so i = 16
        // gives 272, stored as 16.
        File.WriteAllBytes(Path.Combine(profile, "saves", "save.srm"), Enumerable.Range(0, 8192).Select(i => (byte)(i * 17)).ToArray());
        if (checkpoint != null)
        {
            // Called before the copy, so the explicit checkpoint path goes through
            // RejectLinkedPath first.
            PublicSetupService.RejectLinkedPath(checkpoint);
            File.Copy(checkpoint, Path.Combine(profile, "saves", "save7.sav"));
            Assert("Explicit real checkpoint fixture copied without modification", PublicSetupService.HashFile(checkpoint) == PublicSetupService.HashFile(Path.Combine(profile, "saves", "save7.sav")));
        }
        var config = Path.Combine(profile, "config.ini");
        // Appending bytes the adoption never wrote lets the copy checks show that arbitrary
        // settings content is carried over exactly.
        File.AppendAllText(config, "\r\n; retained custom byte comment\r\n");
        Directory.CreateDirectory(Path.Combine(profile, "backups", "retained"));
        // A file of no known kind in a nested backups folder checks that the update copies the
        // whole tree, not only recognised files.
        File.WriteAllBytes(Path.Combine(profile, "backups", "retained", "unknown-note.bin"), [7, 8, 9, 10]);
        // source is the loaded snapshot passed to UpdateCore; sourceInventory is the hash baseline
        // that every Same check compares against.
        var source = ProfileService.Load(isolated, profile);
        var sourceInventory = ProfileUpdateService.Inventory(profile);
        var selector = Path.Combine(isolated, "local", "companion-public", "setup.json");
        // The selector's raw bytes are kept so later checks can prove refusals and rollback leave
        // it byte-identical.
        var oldSelection = File.ReadAllBytes(selector);
        // The last argument is a predicate; this case, named for a busy game, makes it return
        // true, while every other call passes one returning false.
        Throws("Busy game refuses update", () => ProfileUpdateService.UpdateCore(source, receipt, () => true));
        Assert("Busy refusal preserves selection and profile", File.ReadAllBytes(selector).SequenceEqual(oldSelection) && Same(profile, sourceInventory));
        // Holding build.lock open with FileShare.None for the duration of the call is expected to
        // make the update refuse.
        using (var singleBuildLock = new FileStream(Path.Combine(Path.GetDirectoryName(selector)!, "build.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            Throws("Concurrent build refuses update", () => ProfileUpdateService.UpdateCore(source, receipt, () => false));
        using (PublicSetupService.AcquireSelectionLock(isolated))
            Throws("Concurrent profile selection refuses update", () => ProfileUpdateService.UpdateCore(source, receipt, () => false));
        var pending = Path.Combine(profile, "companion-resume.state");
        File.WriteAllBytes(pending, [1, 2, 3]);
        // A fresh snapshot is loaded so the pending companion-resume.state file is part of what
        // the update inspects.
        Throws("Prepared Resume checkpoint refuses update without consuming it", () => ProfileUpdateService.UpdateCore(ProfileService.Load(isolated, profile), receipt, () => false));
        Assert("Pending Resume bytes preserved", File.ReadAllBytes(pending).SequenceEqual(new byte[] { 1, 2, 3 }));
        File.Delete(pending);
        // Changing config.ini after source was loaded makes the snapshot stale; the file is then
        // restored from the snapshot's own bytes.
        File.AppendAllText(config, "changed after load");
        Throws("Stale settings refuse update", () => ProfileUpdateService.UpdateCore(source, receipt, () => false));
        File.WriteAllBytes(config, source.Files[config].Bytes);
        var targetExecutable = Path.Combine(actualNative, "build", "SecretOfTheStarsSNESRecomp.exe");
        // Appending one zero byte changes the target executable's hash while the receipt still
        // records the old one.
        using (var executable = new FileStream(targetExecutable, FileMode.Open, FileAccess.Write)) { executable.Position = executable.Length; executable.WriteByte(0); }
        Throws("Modified target binary refuses before profile copy", () => ProfileUpdateService.UpdateCore(source, receipt, () => false));
        File.Copy(Path.Combine(receiptSource, "build", "SecretOfTheStarsSNESRecomp.exe"), targetExecutable, true);
        File.AppendAllText(receipt, "\n");
        // A trailing newline alters the receipt bytes without changing its JSON meaning, so the
        // refusal must come from a byte-level check.
        Throws("Modified source receipt refuses update", () => ProfileUpdateService.UpdateCore(source, receipt, () => false));
        File.Copy(actual.ReceiptPath, receipt, true);
        var externalTarget = Path.Combine(output, "junction target");
        Directory.CreateDirectory(externalTarget);
        var nestedLink = Path.Combine(profile, "linked-save-folder");
        var junctionScript = Path.Combine(output, "create-test-junction.ps1");
        // The junction is created through a PowerShell script, which ties this case to Windows.
        File.WriteAllText(junctionScript, "param([string]$Link,[string]$Target)\n$ErrorActionPreference='Stop'\nNew-Item -ItemType Junction -Path $Link -Target $Target | Out-Null\n");
        var junction = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-File", junctionScript, nestedLink, externalTarget }) junction.ArgumentList.Add(argument);
        // Both output streams are read asynchronously before waiting so a full pipe cannot stall
        // the helper; it gets 15 seconds, and a non-zero exit reports its error text.
        using (var linkProcess = Process.Start(junction) ?? throw new IOException("Junction fixture helper did not start.")) { var linkOutput = linkProcess.StandardOutput.ReadToEndAsync(); var error = linkProcess.StandardError.ReadToEndAsync(); if (!linkProcess.WaitForExit(15000)) { linkProcess.Kill(true); throw new TimeoutException("Junction fixture helper timed out."); } if (linkProcess.ExitCode != 0) throw new IOException("Junction fixture creation failed: " + error.GetAwaiter().GetResult()); linkOutput.GetAwaiter().GetResult(); }
        Throws("Nested junction refuses source profile traversal before copy", () => ProfileUpdateService.UpdateCore(source, receipt, () => false));
        // Deleting the junction removes only the link, which the next check confirms by requiring
        // the external target to still exist.
        Directory.Delete(nestedLink);
        Assert("Linked-path refusal preserves target selection and source data", Directory.Exists(externalTarget) && File.ReadAllBytes(selector).SequenceEqual(oldSelection) && Same(profile, sourceInventory));
        var localRoot = Path.GetDirectoryName(profile)!;
        // The directory count before the interrupted attempt lets the next check prove that
        // exactly one partial profile folder was left behind.
        var profileCountBeforeRecovery = Directory.EnumerateDirectories(localRoot).Count();
        // The optional last argument is a step callback; throwing at the "copied" step simulates
        // an interruption after the copy but before selection.
        Throws("Interrupted copy transaction refuses selection", () => ProfileUpdateService.UpdateCore(source, receipt, () => false, step =>
        {
            if (step == "copied") throw new IOException("Injected copy-phase interruption.");
        }));
        Assert("Partial output retained separately and old data unchanged", Directory.EnumerateDirectories(localRoot).Count() == profileCountBeforeRecovery + 1 && Same(profile, sourceInventory) && File.ReadAllBytes(selector).SequenceEqual(oldSelection));
        Throws("Selection conflict at commit is preserved", () => ProfileUpdateService.UpdateCore(source, receipt, () => false, step =>
        {
            // At the "ready" step the selector is rewritten by someone else, so the commit must
            // see a conflict and leave that write in place.
            if (step == "ready") File.WriteAllText(selector, """{"profile":"external selection"}""");
        }));
        Assert("Conflict never overwrites an external selector", File.ReadAllText(selector).Contains("external selection"));
        // The selector is restored so the real update below starts from the original selection.
        File.WriteAllBytes(selector, oldSelection);

        // The first successful update uses the same receipt, so the new profile shares the
        // original native executable hash.
        var next = ProfileUpdateService.UpdateCore(source, receipt, () => false);
        Assert("Same-native-SHA update selects a newly isolated ready profile", next != profile && ProfileService.Load(isolated, next).Readiness.Ready && PublicSetupService.GetSelectedProfile(isolated) == next);
        Assert("Original profile settings saves backups and native identity unchanged", Same(profile, sourceInventory));
        // The identity file is left out of the byte comparison; every other baseline file must
        // hash the same inside the new profile.
        Assert("All settings and save bytes copied exactly including nested backups", sourceInventory.Where(f => f.Key != "source-profile.json").All(f => PublicSetupService.HashFile(Path.Combine(next, f.Key)) == f.Value));
        // GetRollback reads the new profile's history, which must name the original profile as the
        // previous one.
        Assert("Update adds verified history and leaves old selector in history", ProfileUpdateService.GetRollback(isolated, next)?.PreviousProfile == profile);
        var nextInventory = ProfileUpdateService.Inventory(next);
        var nextSnapshot = ProfileService.Load(isolated, next);
        // nextSnapshot is loaded once and reused, so the tamper cases below are all seen against
        // the same snapshot.
        Throws("Busy game refuses rollback", () => ProfileUpdateService.RollbackCore(nextSnapshot, () => true));
        var nextPending = Path.Combine(next, "companion-resume.state");
        File.WriteAllBytes(nextPending, [4, 5, 6]);
        Throws("Prepared Resume checkpoint refuses rollback without consuming it", () => ProfileUpdateService.RollbackCore(nextSnapshot, () => false));
        Assert("Rollback pending checkpoint refusal preserves bytes", File.ReadAllBytes(nextPending).SequenceEqual(new byte[] { 4, 5, 6 }));
        File.Delete(nextPending);
        var historyFile = Path.Combine(next, "update-history.json");
        // The history file and the old profile's identity file are each given a trailing newline
        // and then restored, showing rollback checks both byte-for-byte.
        var historyBytes = File.ReadAllBytes(historyFile); File.AppendAllText(historyFile, "\n");
        Throws("Modified transaction history refuses rollback", () => ProfileUpdateService.RollbackCore(nextSnapshot, () => false));
        File.WriteAllBytes(historyFile, historyBytes);
        var oldIdentity = Path.Combine(profile, "source-profile.json");
        var oldIdentityBytes = File.ReadAllBytes(oldIdentity); File.AppendAllText(oldIdentity, "\n");
        Throws("Modified previous identity refuses rollback", () => ProfileUpdateService.RollbackCore(nextSnapshot, () => false));
        File.WriteAllBytes(oldIdentity, oldIdentityBytes);
        // A successful rollback returns the previous profile path and rewrites the selector to its
        // exact earlier bytes.
        var rolled = ProfileUpdateService.RollbackCore(nextSnapshot, () => false);
        Assert("Rollback restores the exact previous selector bytes", rolled == profile && File.ReadAllBytes(selector).SequenceEqual(oldSelection));
        Assert("Rollback modifies neither old nor newer profile progress", Same(profile, sourceInventory) && Same(next, nextInventory));
        // After rollback the newer profile is no longer selected, so trying to update from it
        // again is refused.
        Throws("An unselected stale profile refuses another update", () => ProfileUpdateService.UpdateCore(ProfileService.Load(isolated, next), receipt, () => false));
        // Confirms the tests never wrote to the user's ROM or to the original build's executable.
        Assert("Owned ROM and original actual compilation remain unchanged", PublicSetupService.HashFile(romPath) == romHash && PublicSetupService.HashFile(Path.Combine(receiptSource, "build", "SecretOfTheStarsSNESRecomp.exe")) == actual.ExecutableSha256);
        // The form opens on the original profile, placed far off-screen and kept out of the
        // taskbar so it runs without showing a visible window.
        using (var form = new MainForm(isolated, profile))
        {
            form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-30000, -30000); form.ShowInTaskbar = false; form.Show(); form.ShowPage("setup"); Application.DoEvents();
            var profileButton = AllControls(form).OfType<Button>().Single(c => c.Text == "Update selected profile");
            var rollbackButton = AllControls(form).OfType<Button>().Single(c => c.Text == "Use previous profile");
            // With the original profile selected again after rollback, update is expected enabled
            // and rollback disabled.
            Assert("Setup distinguishes fresh adoption and profile update", AllControls(form).OfType<Button>().Any(c => c.Text == "Use selected build") && profileButton.Enabled && !rollbackButton.Enabled);
            // Sets a private MainForm field by reflection and calls the private UpdateEnabled so
            // the buttons re-evaluate; a renamed field or method makes this throw.
            void SetField(string field, bool value) { typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, value); typeof(MainForm).GetMethod("UpdateEnabled", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null); }
            SetField("dirty", true);
            Assert("Unapplied settings disable profile update in Setup", !profileButton.Enabled);
            SetField("dirty", false); SetField("helperRunning", true);
            Assert("Running launch/build helper disables source profile actions", !profileButton.Enabled && !rollbackButton.Enabled);
            // Clicking the button runs a real clone through the form, so a new profile must be
            // selected and rollback become enabled.
            SetField("helperRunning", false); profileButton.PerformClick(); Application.DoEvents();
            var selectedByUi = PublicSetupService.GetSelectedProfile(isolated);
            Assert("Setup update button performs actual clone and exposes rollback", selectedByUi != profile && rollbackButton.Enabled && Same(profile, sourceInventory));
            var normalSize = form.Size;
            Control? parent = profileButton.Parent;
            while (parent != null && parent is not Panel { AutoScroll: true }) parent = parent.Parent;
            var scroll = parent as Panel ?? throw new InvalidOperationException("Setup scroll container missing.");
            // The layout is checked at the form's opening size and at 950 by 650.
            foreach (var (name, size) in new[] { ("normal", normalSize), ("minimum", new Size(950, 650)) })
            {
                form.Size = size; form.PerformLayout(); Application.DoEvents();
                // Scrolls so the update button sits about 240 pixels below the top, clamped at
                // zero; a button at Top 1000 scrolls to 760.
                scroll.AutoScrollPosition = new Point(0, Math.Max(0, profileButton.Top - 240)); form.Refresh(); Application.DoEvents();
                // The button's right edge is converted into the scroll panel's client coordinates,
                // so it can be compared with the panel's visible width.
                var profileRight = scroll.PointToClient(profileButton.PointToScreen(new Point(profileButton.Width, 0))).X;
                Assert($"Setup history {name} layout has no horizontal overflow", !scroll.HorizontalScroll.Visible && profileRight <= scroll.ClientSize.Width);
                var rollbackBottom = scroll.PointToClient(rollbackButton.PointToScreen(new Point(0, rollbackButton.Height))).Y;
                // Rollback's bottom edge must fall strictly inside the visible height, proving
                // both actions can be seen in one view.
                Assert($"Setup history {name} update and rollback actions visible together", rollbackBottom < scroll.ClientSize.Height && rollbackBottom > 0);
                // Each layout is saved as a screenshot in the output directory.
                using var captured = new Bitmap(form.Width, form.Height); form.DrawToBitmap(captured, new Rectangle(Point.Empty, captured.Size)); captured.Save(Path.Combine(output, $"setup-history-{name}.png"));
            }
            form.Size = normalSize;
            rollbackButton.PerformClick(); Application.DoEvents();
            Assert("Setup rollback button selects the preserved original profile", PublicSetupService.GetSelectedProfile(isolated) == profile && !rollbackButton.Enabled);
            form.Close();
        }
        // When this path is executed with both compile-enabled artifacts from
        // two installed toolchains, select the actual compatible compilation
        // too.
        var distinctExecutable = PublicSetupService.DiscoverBuilds(root).FirstOrDefault(b =>
            b.ExecutableSha256 != actual.ExecutableSha256 &&
            JsonNode.Parse(File.ReadAllBytes(b.ReceiptPath))?["execution_state_abi_sha256"]?.GetValue<string>() ==
            JsonNode.Parse(File.ReadAllBytes(actual.ReceiptPath))?["execution_state_abi_sha256"]?.GetValue<string>());
        string? changedProfile = null;
        if (distinctExecutable != null)
        {
            var changedReceipt = Path.Combine(isolated, "local", "source-builds", "actual-compatible-native");
            Directory.CreateDirectory(Path.Combine(changedReceipt, "build"));
            var targetReceipt = Path.Combine(changedReceipt, "source-build-receipt.json");
            var targetReceiptBytes = File.ReadAllBytes(distinctExecutable.ReceiptPath);
            File.WriteAllBytes(targetReceipt, targetReceiptBytes);
            File.Copy(Path.Combine(Path.GetDirectoryName(distinctExecutable.ReceiptPath)!, "build", "SecretOfTheStarsSNESRecomp.exe"), Path.Combine(changedReceipt, "build", "SecretOfTheStarsSNESRecomp.exe"));
            // Reloaded because the update and rollback cycles above changed the selection, and a
            // stale snapshot is refused.
            source = ProfileService.Load(isolated, profile);
            // Each call re-parses the original receipt bytes, so every change stands alone rather
            // than stacking on the previous one.
            void ChangeReceipt(string field, JsonNode value) { var receipt = JsonNode.Parse(targetReceiptBytes)!; receipt[field] = value; File.WriteAllText(targetReceipt, receipt.ToJsonString()); }
            ChangeReceipt("execution_state_abi_sha256", new string('0', 64));
            Throws("Different native SHA with incompatible execution ABI refuses copied progress", () => ProfileUpdateService.UpdateCore(source, targetReceipt, () => false));
            ChangeReceipt("save_compatibility", "foreign-title-sram");
            Throws("Different SRAM compatibility refuses copied progress", () => ProfileUpdateService.UpdateCore(source, targetReceipt, () => false));
            // The schema reads only 1 and 2, not the version 3 it writes, so the target cannot
            // read checkpoints the source writes.
            ChangeReceipt("checkpoint_schema", new JsonObject { ["identity"] = "sots-clean-foundation-v1", ["writes"] = 3, ["reads"] = new JsonArray(1, 2) });
            Throws("Target not reading source-written checkpoint schema refuses update", () => ProfileUpdateService.UpdateCore(source, targetReceipt, () => false));
            if (checkpoint != null)
            {
                // Here reads includes the written version 3, so the schema check passes and only
                // the altered checkpoint byte below can cause the refusal.
                ChangeReceipt("checkpoint_schema", new JsonObject { ["identity"] = "sots-clean-foundation-v1", ["writes"] = 3, ["reads"] = new JsonArray(3) });
                var profileCheckpoint = Path.Combine(profile, "saves", "save7.sav");
                var originalCheckpoint = File.ReadAllBytes(profileCheckpoint);
                // The byte right after the first "SOTS" marker is overwritten; a checkpoint
                // without that marker aborts the run instead.
                var unknown = originalCheckpoint.ToArray(); var titleOffset = unknown.AsSpan().IndexOf("SOTS"u8); if (titleOffset < 0) throw new InvalidOperationException("Explicit checkpoint lacks the native title schema."); unknown[titleOffset + 4] = 99; File.WriteAllBytes(profileCheckpoint, unknown);
                Throws("Unknown schema in an existing checkpoint refuses changed-executable update", () => ProfileUpdateService.UpdateCore(source, targetReceipt, () => false));
                File.WriteAllBytes(profileCheckpoint, originalCheckpoint);
            }
            // The untouched receipt is written back so the real compatible update below uses the
            // other build's receipt unchanged.
            File.WriteAllBytes(targetReceipt, targetReceiptBytes);
            Assert("Compatibility refusals retain original selection and all original data", File.ReadAllBytes(selector).SequenceEqual(oldSelection) && Same(profile, sourceInventory));
            changedProfile = ProfileUpdateService.UpdateCore(source, targetReceipt, () => false);
            Assert("Actual distinct executable with matching declared ABI updates copied profile", PublicSetupService.GetSelectedProfile(isolated) == changedProfile && PublicSetupService.HashFile(Path.Combine(changedProfile, "SecretOfTheStarsSNESRecomp.exe")) == distinctExecutable.ExecutableSha256 && ProfileService.Load(isolated, changedProfile).Readiness.Ready);
            // The executable and identity file are excluded because this update is expected to
            // change them; all other bytes must match the baseline.
            Assert("Compatible changed-executable update preserves original checkpoint and settings bytes", sourceInventory.Where(f => f.Key != "source-profile.json" && f.Key != "SecretOfTheStarsSNESRecomp.exe").All(f => PublicSetupService.HashFile(Path.Combine(changedProfile, f.Key)) == f.Value) && Same(profile, sourceInventory));
            // The native resume runs only when an explicit checkpoint was given, since it launches
            // save7.sav.
            if (checkpoint != null) RunNativeResume(changedProfile, "post-update");
            // New progress is written to the updated profile, so rollback must keep it while
            // returning to the original.
            File.AppendAllText(Path.Combine(changedProfile, "config.ini"), "; progress after upgrade\r\n");
            File.WriteAllBytes(Path.Combine(changedProfile, "saves", "save.srm"), [9, 8, 7, 6]);
            var changedInventory = ProfileUpdateService.Inventory(changedProfile);
            var restoredOriginal = ProfileUpdateService.RollbackCore(ProfileService.Load(isolated, changedProfile), () => false);
            Assert("Rollback after newer progress selects original without merging or discarding", restoredOriginal == profile && Same(changedProfile, changedInventory) && Same(profile, sourceInventory));
            if (checkpoint != null) RunNativeResume(profile, "post-rollback");
        }

        // distinctExecutableExecuted is true only when both a checkpoint and a compatible second
        // build were present, so the native resume ran on the changed executable.
        File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new { ok = true, caseCount = cases.Count, actualNativeSha256 = actual.ExecutableSha256, nativeCheckpointExecuted = checkpoint != null, distinctExecutableExecuted = checkpoint != null && changedProfile != null, differentExecutableSelected = changedProfile != null, isolated, originalProfile = profile, updatedProfile = next, differentExecutableProfile = changedProfile, cases }, new JsonSerializerOptions { WriteIndented = true }));
        // Every failure surfaces as an exception, so this method never returns any value other
        // than 0.
        return 0;

        // Launches this same program as a child in launch-test mode to resume from the profile's
        // save7.sav for 180 verified frames, then checks the child's report and run folder.
        void RunNativeResume(string selectedProfile, string label)
        {
            // This positive path uses the copied profile itself, remains finite,
            // and avoids mutating its owned SRAM.
            var before = ProfileUpdateService.Inventory(selectedProfile);
            // Existing run folders are noted, compared without regard to case, so the folder
            // created by this launch can be found afterwards.
            var priorRuns = Directory.Exists(Path.Combine(isolated, "local", "runs")) ? Directory.EnumerateDirectories(Path.Combine(isolated, "local", "runs")).ToHashSet(StringComparer.OrdinalIgnoreCase) : new HashSet<string>();
            var reportPath = Path.Combine(output, label + "-native-resume.json");
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "--root", isolated, "--profile", selectedProfile, "--launch-test", "Resume", "--save", Path.Combine(selectedProfile, "saves", "save7.sav"), "--verify-frames", "180", "--report", reportPath }) start.ArgumentList.Add(argument);
            using var process = Process.Start(start) ?? throw new IOException("Diagnostic child did not start.");
            var childOutput = process.StandardOutput.ReadToEndAsync(); var childError = process.StandardError.ReadToEndAsync();
            // The child is given 60 seconds; on timeout its whole process tree is killed and the
            // case fails.
            if (!process.WaitForExit(60000)) { process.Kill(true); throw new TimeoutException("Finite copied-checkpoint resume timed out."); }
            childOutput.GetAwaiter().GetResult(); childError.GetAwaiter().GetResult();
            using var report = JsonDocument.Parse(File.ReadAllBytes(reportPath));
            Assert(label + " actual native copied-checkpoint launch exits successfully", process.ExitCode == 0 && report.RootElement.GetProperty("exit_code").GetInt32() == 0);
            // Single requires exactly one new run folder; none or several make the case throw.
            var attemptFolder = Directory.EnumerateDirectories(Path.Combine(isolated, "local", "runs")).Single(p => !priorRuns.Contains(p));
            // The run folder must have no leftover resume state and hold a save7.sav equal to the
            // profile's copy before launch.
            Assert(label + " native restore accepted and consumed only prepared diagnostic checkpoint", !File.Exists(Path.Combine(attemptFolder, "companion-resume.state")) && PublicSetupService.HashFile(Path.Combine(attemptFolder, "saves", "save7.sav")) == before[Path.Combine("saves", "save7.sav")]);
            Assert(label + " finite native launch leaves selected settings and saves byte-identical", Same(selectedProfile, before));
        }
        // Same is true only when the folder has the same number of inventory entries as the
        // baseline and each baseline file hashes the same, so both added and changed files fail
        // it.
        bool Same(string folder, Dictionary<string, string> hashes) => hashes.Count == ProfileUpdateService.Inventory(folder).Count && hashes.All(f => PublicSetupService.HashFile(Path.Combine(folder, f.Key)) == f.Value);
    }
    /// <summary>
    /// Yields every descendant control depth-first, each parent before its children, so lookups by
    /// button text see nested panels too.
    /// </summary>
    internal static IEnumerable<Control> AllControls(Control control)
    {
        foreach (Control child in control.Controls) { yield return child; foreach (var c in AllControls(child)) yield return c; }
    }
}
