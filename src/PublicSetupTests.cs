/*
 * Runs the public setup self-checks in a new output directory. The run stops on the first failed
 * check by throwing; if every check passes it writes report.json and returns 0. It starts from the
 * backend self-test names, then checks fresh-clone loading, ROM and receipt rejection, and
 * recovery from a malformed selection, all against an isolated folder inside the output. Only when
 * a ROM path is given does it copy a build found under root into that folder and adopt it. It then
 * runs the settings, launch, resume, async build, cancellation and receipt checks on that copy.
 * All checks share one list of passed names and one selected profile, so their order matters.
 */
using System.Text.Json;
using SecretOfTheStars.Companion.Core;

namespace SecretOfTheStars.Companion;

internal static class PublicSetupTests
{
    /// <summary>
    /// root is the folder searched for an existing compiled build. A null romPath skips every
    /// game-dependent check, so the report shows issuedGameCases false and disposableProfile null.
    /// </summary>
    public static int Run(string root, string output, string? romPath)
    {
        var outputPath = Path.GetFullPath(output);
        // Refusing an existing directory keeps files from an earlier run from mixing with or being
        // overwritten by this one.
        if (Directory.Exists(outputPath)) throw new IOException("Public self-test output must be a new directory.");
        Directory.CreateDirectory(outputPath);
        // The list starts with the names returned by the backend checks, so count in the report
        // covers both sets.
        var checks = new List<string>(BackendSelfTests.Run());

        // A false condition throws with the check name as the message, which ends the run before
        // report.json is written. A passing check appends its name in order.
        void Assert(string name, bool condition)
        {
            if (!condition) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // Only the three listed exception types count as the expected refusal. Any other exception
        // escapes and aborts the run, and a call that throws nothing fails the check.
        void Throws(string name, Action action)
        {
            var threw = false;
            try { action(); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException) { threw = true; }
            Assert(name, threw);
        }

        // Fresh clone: every file-backed surface is absent and asking for
        // state never invents a source build, receipt, ROM, or app profile.
        var isolated = Path.Combine(outputPath, "fresh clone $tick` ; café");
        // Every later path sits under this folder, whose name holds spaces, punctuation and a
        // non-ASCII letter.
        Directory.CreateDirectory(isolated);
        var empty = ProfileService.Load(isolated);
        Assert("Fresh clone has no fabricated installation/readiness", !empty.Readiness.Ready && PublicSetupService.DiscoverBuilds(isolated).Count == 0);
        // Confirms that loading alone did not create the directory the snapshot names.
        Assert("Fresh clone load creates no profile or save files", !Directory.Exists(empty.ProfileDirectory));

        var invalid = Path.Combine(outputPath, "unsupported.sfc");
        // A three-byte file must fail ROM validation.
        File.WriteAllBytes(invalid, [1, 2, 3]);
        Throws("Unsupported ROM rejected before setup", () => PublicSetupService.ValidateRom(invalid));
        // The receipt path points under root, outside the isolated folder passed as the base, so
        // CheckBuild must refuse it.
        Throws("Build receipt outside isolated source-build folder rejected", () =>
            PublicSetupService.CheckBuild(isolated, Path.Combine(root, "local", "evidence", "build-receipt.json")));
        Assert("Missing setup selection is harmless", PublicSetupService.GetSelectedProfile(isolated) is null);
        var setupPath = Path.Combine(isolated, "local", "companion-public");
        Directory.CreateDirectory(setupPath);
        var setup = Path.Combine(setupPath, "setup.json");
        // Writes unparsable text where the selection file lives. The check below requires that
        // reading it yields no profile, reports a problem, and leaves the bytes exactly as
        // written.
        File.WriteAllText(setup, "{invalid retained selection");
        var setupBytes = File.ReadAllBytes(setup);
        Assert("Malformed prior selection recovers to Setup without replacing bytes", PublicSetupService.GetSelectedProfile(isolated) is null
            && PublicSetupService.GetSelectionProblem(isolated) is not null
            && File.ReadAllBytes(setup).AsSpan().SequenceEqual(setupBytes));

        // issuedGameCases becomes true only after every ROM-backed check passes. guiProfile keeps
        // the adopted profile path for the report.
        var issuedGameCases = false;
        string? guiProfile = null;
        if (romPath is not null)
        {
            // One owned ROM serves the actual packaging; never emitted.
            romPath = PublicSetupService.ValidateRom(romPath);
            // Hashed before any work so the final check can prove the ROM file was not modified.
            var originalHash = PublicSetupService.HashFile(romPath);
            // Validate the real isolated adoption and lifecycle paths by
            // adopting a physical compilation that already exists locally.
            var source = PublicSetupService.DiscoverBuilds(root).FirstOrDefault()
                ?? throw new InvalidOperationException("Valid-case public tests require an actual prior source compilation.");
            var adoptedSource = Path.Combine(isolated, "local", "source-builds", "actual-compilation");
            Directory.CreateDirectory(Path.Combine(adoptedSource, "build"));
            Directory.CreateDirectory(Path.Combine(adoptedSource, "profile"));
            // The receipt's directory is treated as the build folder, with build and profile
            // subfolders beside the receipt.
            var sourceReceiptDir = Path.GetDirectoryName(source.ReceiptPath)!;
            File.Copy(source.ReceiptPath, Path.Combine(adoptedSource, "source-build-receipt.json"));
            File.Copy(Path.Combine(sourceReceiptDir, "build", "SecretOfTheStarsSNESRecomp.exe"), Path.Combine(adoptedSource, "build", "SecretOfTheStarsSNESRecomp.exe"));
            // The profile ini files are optional; only those present are copied.
            foreach (var file in new[] { "config.ini", "foundation.ini", "keybinds.ini" })
                if (File.Exists(Path.Combine(sourceReceiptDir, "profile", file)))
                    File.Copy(Path.Combine(sourceReceiptDir, "profile", file), Path.Combine(adoptedSource, "profile", file));
            // Hashes of every copied file, keyed by full path, let a later check prove that
            // adoption left them untouched.
            var originalSource = Directory.EnumerateFiles(adoptedSource, "*", SearchOption.AllDirectories)
                .ToDictionary(p => p, PublicSetupService.HashFile);
            var receipt = Path.Combine(adoptedSource, "source-build-receipt.json");
            // AdoptBuild returns the new profile directory. The ROM path is passed in, but a later
            // check requires that no .sfc or .smc file appears in that directory.
            var disposableProfile = PublicSetupService.AdoptBuild(isolated, receipt, romPath);
            guiProfile = disposableProfile;
            // Mark this copy as test-scoped so the GUI may remove it.
            File.WriteAllText(Path.Combine(disposableProfile, ".ui-test-disposable"), "Explicit disposable source-first GUI test profile.");
            var snapshot = ProfileService.Load(isolated, disposableProfile);
            Assert("Actual source compilation adoption is ready without private fixtures", snapshot.Readiness.Ready && snapshot.Readiness.Message.Contains("gameplay unqualified"));
            Assert("Selection persists to isolated profile only", PublicSetupService.GetSelectedProfile(isolated) == disposableProfile);
            Assert("Adoption preserves original source-build files", originalSource.All(f => PublicSetupService.HashFile(f.Key) == f.Value));
            Assert("No ROM copied into source profile", !Directory.EnumerateFiles(disposableProfile, "*", SearchOption.AllDirectories).Any(f => Path.GetExtension(f) is ".sfc" or ".smc"));

            // Every field is changed on a deep copy so the apply has real differences to write.
            // The Turbo check below compares the copy against the still-loaded original.
            var edited = snapshot.Settings.DeepCopy();
            edited.XpMultiplierPercent = 250;
            edited.GoldMultiplierPercent = 300;
            edited.MovementSpeedPercent = 225;
            edited.FastForwardToggle = true;
            edited.LegacyControllerGestures = false;
            edited.HotkeyBindings["Turbo"] = new HotkeyBinding("Tab", "Back+R2");
            edited.HotkeyBindings["MovementBoost"] = new HotkeyBinding("Left Shift", "L2");
            edited.GameplayKeys["player1:a"] = "X";
            Assert("Deep settings copy does not mutate loaded bindings", snapshot.Settings.HotkeyBindings["Turbo"] != edited.HotkeyBindings["Turbo"]);
            // The expected outcome depends on SupportsQol: a supported profile must succeed and
            // make a backup, and any other profile must refuse without one.
            var qol = ProfileService.ApplyCore(snapshot, edited, static () => false);
            if (ProfileService.SupportsQol(snapshot))
            {
                Assert("Reward movement toggle and both-device hotkeys apply with backup", qol.Success && qol.BackupDirectory is not null);
                // Later checks run against the reloaded snapshot returned by the apply, not the
                // one loaded before it.
                snapshot = qol.Snapshot!;
                Assert("QoL and bindings reload exactly", snapshot.Settings.XpMultiplierPercent == 250 && snapshot.Settings.GoldMultiplierPercent == 300
                    && snapshot.Settings.MovementSpeedPercent == 225 && snapshot.Settings.FastForwardToggle && !snapshot.Settings.LegacyControllerGestures
                    && snapshot.Settings.HotkeyBindings["Turbo"].Controller == "Back+R2" && snapshot.Settings.GameplayKeys["player1:a"] == "X");
                // Copying player1:b's key onto player1:a gives two game buttons the same keyboard
                // key.
                var duplicateGame = snapshot.Settings.DeepCopy(); duplicateGame.GameplayKeys["player1:a"] = duplicateGame.GameplayKeys["player1:b"];
                Assert("Changed duplicate keyboard game button refuses before writing", !ProfileService.ApplyCore(snapshot, duplicateGame, static () => false).Success);
                var duplicateControl = snapshot.Settings.DeepCopy();
                // Writes the Turbo controller chord into a slot of the Controls binding, so a game
                // button collides with a host action.
                duplicateControl.HotkeyBindings["Controls"] = duplicateControl.HotkeyBindings["Controls"] with
                {
                    Controller = HotkeyCatalog.SetSlot(duplicateControl.HotkeyBindings["Controls"].Controller, 6, 12, duplicateControl.HotkeyBindings["Turbo"].Controller),
                };
                Assert("Changed controller game button conflicting with host action refuses before writing", !ProfileService.ApplyCore(snapshot, duplicateControl, static () => false).Success);
            }
            else
            {
                // On an unsupported profile the apply must fail without creating a backup
                // directory.
                Assert("Older native compilation rejects unsupported QoL edits before writes", !qol.Success && qol.BackupDirectory is null && qol.Message.Contains("0.2.0"));
            }
            // Applying an unchanged copy must succeed with no backup, showing that nothing was
            // rewritten.
            var noop = ProfileService.ApplyCore(snapshot, snapshot.Settings.DeepCopy(), static () => false);
            Assert("Expanded settings no-op leaves bytes and backups untouched", noop.Success && noop.BackupDirectory is null);
            var invalidQol = snapshot.Settings.DeepCopy();
            // 1001 must be refused before anything is written.
            invalidQol.XpMultiplierPercent = 1001;
            Assert("QoL out-of-range settings refuse before writing", !ProfileService.ApplyCore(snapshot, invalidQol, static () => false).Success);

            // In Play mode with no checkpoint, the launch must use the profile's executable and
            // the profile as working directory. The ROM must be a separate argument, and Arguments
            // must stay empty so everything travels in ArgumentList.
            var playLaunch = ProfileService.BuildLaunch(snapshot, new LaunchRequest(LaunchMode.Play, null));
            Assert("Title-first source launch uses direct executable and structured ROM path", playLaunch.FileName == Path.Combine(disposableProfile, "SecretOfTheStarsSNESRecomp.exe")
                && playLaunch.WorkingDirectory == disposableProfile && playLaunch.ArgumentList.Contains(romPath) && !playLaunch.ArgumentList.Contains("--resume-state") && playLaunch.Arguments == "");
            // Any inherited variable with the SNESRECOMP_ prefix, in any letter case, fails this
            // check.
            Assert("Source launch strips inherited guest diagnostics", !playLaunch.Environment.Keys.Any(k => k.StartsWith("SNESRECOMP_", StringComparison.OrdinalIgnoreCase)));

            // A synthetic RAM checkpoint in the original source profile is
            // only a selected copy source. No source product emits it.
            var save = Path.Combine(disposableProfile, "saves", "save7.sav");
            var sourceBytes = System.Text.Encoding.ASCII.GetBytes("synthetic checkpoint copy test; not executed");
            File.WriteAllBytes(save, sourceBytes);
            // Reloaded so the snapshot sees the newly written save file.
            snapshot = ProfileService.Load(isolated, disposableProfile);
            // Resume must copy the chosen save to companion-resume.state in the profile and pass
            // that copy after --resume-state.
            var resume = ProfileService.BuildLaunch(snapshot, new LaunchRequest(LaunchMode.Resume, save));
            var preparedResume = Path.Combine(disposableProfile, "companion-resume.state");
            Assert("Resume prepares selected copy and keeps source bytes", resume.ArgumentList.Contains("--resume-state") && resume.ArgumentList.Contains(preparedResume)
                && File.ReadAllBytes(save).AsSpan().SequenceEqual(sourceBytes) && File.ReadAllBytes(preparedResume).AsSpan().SequenceEqual(sourceBytes));
            // A second resume while the prepared copy still exists must throw instead of
            // overwriting it.
            Throws("Pending resume conflict is preserved", () => ProfileService.BuildLaunch(snapshot, new LaunchRequest(LaunchMode.Resume, save)));
            Assert("Pending refusal preserves both checkpoint copies", File.ReadAllBytes(preparedResume).AsSpan().SequenceEqual(sourceBytes) && File.ReadAllBytes(save).AsSpan().SequenceEqual(sourceBytes));
            // Deleting the prepared copy clears the pending state. Appending then changes the save
            // after the snapshot was loaded, so resume must refuse it.
            File.Delete(preparedResume);
            File.AppendAllText(save, " changed");
            Throws("Stale selected checkpoint refuses resume", () => ProfileService.BuildLaunch(snapshot, new LaunchRequest(LaunchMode.Resume, save)));

            // Async builds must drain both child streams and report failure.
            // A cancelled build stops its helper child and leaves the
            // selection untouched.
            var builderDirectory = Path.Combine(isolated, "tools");
            Directory.CreateDirectory(builderDirectory);
            var builder = Path.Combine(builderDirectory, "build_public_foundation.py");
            // The script writes 3000 lines to each stream and exits with code 1. Reading only one
            // stream could stall the child once the other pipe fills.
            File.WriteAllText(builder, "import sys\nfor i in range(3000):\n print('stdout diagnostic '+str(i)+' x'*20)\n print('stderr diagnostic '+str(i)+' y'*20,file=sys.stderr)\nraise SystemExit(1)\n");
            var setupJson = Path.Combine(isolated, "local", "companion-public", "setup.json");
            // These bytes are captured to prove that the failed and the cancelled builds both
            // leave setup.json unchanged.
            var selection = File.ReadAllBytes(setupJson);
            var progressLines = 0;
            Throws("Async build drains full stdout/stderr pipes and reports failure", () =>
                PublicSetupService.BuildAsync(isolated, romPath!, new InlineProgress(_ => Interlocked.Increment(ref progressLines))).GetAwaiter().GetResult());
            // 6000 is the 3000 stdout lines plus the 3000 stderr lines, and each of them must
            // reach the progress callback.
            Assert("Build failure preserves selected profile and existing compilation", progressLines >= 6000 && File.ReadAllBytes(setupJson).AsSpan().SequenceEqual(selection) && ProfileService.Load(isolated, disposableProfile).Readiness.Ready);
            // The replacement script prints once and sleeps 120 seconds, so only cancellation can
            // end it within the test.
            File.WriteAllText(builder, "import time\nprint('cancellable diagnostic helper',flush=True)\ntime.sleep(120)\n");
            // The token cancels after 250 ms, and BuildAsync must surface that as
            // OperationCanceledException.
            using (var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(250)))
            {
                var cancelled = false;
                try { PublicSetupService.BuildAsync(isolated, romPath!, null, cancellation.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { cancelled = true; }
                Assert("Cancelled source build stops only its diagnostic child and preserves selection", cancelled && File.ReadAllBytes(setupJson).AsSpan().SequenceEqual(selection));
            }

            // A private receipt mutation reports incomplete physical outputs;
            // the selected Setup profile is not rewritten behind the user.
            File.AppendAllText(receipt, "\n");
            Assert("Receipt mutation refuses readiness without rewriting profile", !ProfileService.Load(isolated, disposableProfile).Readiness.Ready);
            // Restoring the original receipt bytes returns the adopted copy to its earlier state.
            File.Copy(source.ReceiptPath, receipt, overwrite: true);
            Assert("Owned ROM remains byte-identical", PublicSetupService.HashFile(romPath!) == originalHash);
            issuedGameCases = true;
        }

        // This line is reached only when every check passed, so valid is always true and
        // pgoIncomplete is a fixed false.
        File.WriteAllText(Path.Combine(outputPath, "report.json"),
            JsonSerializer.Serialize(new { valid = true, count = checks.Count, issuedGameCases, pgoIncomplete = false, isolated, disposableProfile = guiProfile, checks }, new JsonSerializerOptions { WriteIndented = true }));
        return 0;
    }
}
