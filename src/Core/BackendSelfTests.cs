/*
 * Runs an in-process set of backend checks against IniDocument and ProfileService, returning the
 * name of each passed check in order and throwing InvalidOperationException at the first failure.
 * The first part works on IniDocument in memory: byte-exact round trips for UTF-8 with a BOM and
 * for UTF-16, duplicate and case-differing keys, title-mode lookups across sections, and appending
 * a missing key. The second part builds a throwaway profile tree under the system temp directory.
 * It then drives ProfileService.Load and ApplyCore through no-op, successful, refused, stale and
 * rolled-back applies, comparing file bytes after each one. Later checks reuse the files and
 * snapshots left by earlier ones, so their order matters.
 */
namespace SecretOfTheStars.Companion.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;

public static class BackendSelfTests
{
    /// <summary>
    /// Checks run one after another. A failing Require throws, so the returned list only ever holds
    /// the full set of names, in check order.
    /// </summary>
    public static IReadOnlyList<string> Run()
    {
        var passed = new List<string>();
        // UTF8Encoding(false) emits no preamble, so the BOM is prepended once by hand from
        // Encoding.UTF8.GetPreamble().
        var utf8 = new UTF8Encoding(false);
        // The input mixes CRLF and LF endings and includes non-ASCII text, two [Sound] sections,
        // keys differing only by case, trailing comments and extra spaces. Any normalising by
        // IniDocument would show up as a byte difference.
        var original = Encoding.UTF8.GetPreamble().Concat(utf8.GetBytes(
            "# keep café 🎮\r\n[Graphics]\r\nFullscreen = 0 ; retain comment\nfullscreen=0\r\n" +
            "[Sound]\nVolume  = 70\n[Sound]\r\nvolume = 70  # old duplicate\r\n[Custom]\nOpaque=零\n")).ToArray();
        var doc = new IniDocument(original);
        // With no edits, ToBytes must return exactly the input, BOM included.
        Require("UTF8 BOM and mixed line endings no-op byte parity", doc.ToBytes().AsSpan().SequenceEqual(original), ref passed);
        Require("last duplicate value read", doc.Get("Sound", "Volume") == "70", ref passed);
        doc.Set("Sound", "Volume", "90");
        // The expected bytes change only the two value digits. The double space in "Volume  =",
        // the lowercase "volume" in the second [Sound] section and the "# old duplicate" comment
        // must all survive, so Set updates every case-insensitive match.
        var expected = Encoding.UTF8.GetPreamble().Concat(utf8.GetBytes(
            "# keep café 🎮\r\n[Graphics]\r\nFullscreen = 0 ; retain comment\nfullscreen=0\r\n" +
            "[Sound]\nVolume  = 90\n[Sound]\r\nvolume = 90  # old duplicate\r\n[Custom]\nOpaque=零\n")).ToArray();
        Require("known duplicates updated with unknown bytes/spacing/comments retained", doc.ToBytes().AsSpan().SequenceEqual(expected), ref passed);
        doc.Set("Graphics", "Fullscreen", "1");
        // The two Fullscreen lines differ in case, spacing and trailing comment. After Set both
        // must read 1 while the LF between them and the "; retain comment" text stay in place.
        Require("case-insensitive config duplicates coherent", doc.Get("Graphics", "Fullscreen") == "1" && Encoding.UTF8.GetString(doc.ToBytes()).Contains("Fullscreen = 1 ; retain comment\nfullscreen=1"), ref passed);

        // Encoding.Unicode is UTF-16 little-endian, and its preamble is the matching two-byte BOM,
        // so this covers a multi-byte encoding end to end.
        var utf16 = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("[Sound]\r\nVolume = 70\r\nUnknown=Ω\r\n")).ToArray();
        var unicode = new IniDocument(utf16);
        Require("UTF16 BOM no-op byte parity", unicode.ToBytes().AsSpan().SequenceEqual(utf16), ref passed);
        unicode.Set("Sound", "Volume", "71");
        Require("UTF16 precise edit", unicode.ToBytes().AsSpan().SequenceEqual(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("[Sound]\r\nVolume = 71\r\nUnknown=Ω\r\n")).ToArray()), ref passed);
        // The last line has no line terminator, and Journal appears in two sections.
        var titleDoc = new IniDocument(Encoding.ASCII.GetBytes("[Enhancements]\nJournal=1\n[Other]\nJournal=0\nUnknown=7"));
        // With the fourth argument true, the test expects Get to return the last Journal in the
        // file (0, from [Other]) rather than the one in the named section.
        Require("title settings parser observes last canonical key across sections", titleDoc.Get("Enhancements", "Journal", true) == "0", ref passed);
        titleDoc.Set("Enhancements", "Journal", "1", true);
        // Title-mode Set rewrites both Journal lines. The missing final newline after Unknown=7
        // must also stay missing.
        Require("title duplicate assignment coherence", Encoding.ASCII.GetString(titleDoc.ToBytes()) == "[Enhancements]\nJournal=1\n[Other]\nJournal=1\nUnknown=7", ref passed);
        var addDoc = new IniDocument(Encoding.ASCII.GetBytes("[Graphics]\r\nUnknown=7"));
        addDoc.Set("Graphics", "VSync", "1");
        // The section's last line had no terminator, so the test expects a CRLF to be added before
        // VSync=1 and another after it, following the CRLF style of the file.
        Require("missing key appended to correct section", Encoding.ASCII.GetString(addDoc.ToBytes()) == "[Graphics]\r\nUnknown=7\r\nVSync=1\r\n", ref passed);

        // The GUID "N" format gives 32 hex digits with no hyphens. The full path is needed for the
        // parent-directory comparison in the finally block.
        var temp = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "sots-companion-core-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(temp);
        try
        {
            // The profile directory name holds a space, $, a backtick, a semicolon and non-ASCII
            // letters, so the profile path exercises characters that shells and INI syntax treat
            // specially.
            var root = Path.Combine(temp, "profile with space $tick` ; café");
            Directory.CreateDirectory(root);
            var cfg = Path.Combine(root, "config.ini");
            File.WriteAllBytes(cfg, original);
            var keys = Path.Combine(root, "keybinds.ini");
            // Custom bindings are compared byte-for-byte after every apply. They are also edited
            // at a later step to make a snapshot stale.
            var customKeys = Encoding.UTF8.GetBytes("[KeyMap]\nCustom = Alt+Q\n[GamepadMap]\nControls = Owner,Custom,Buttons\n");
            File.WriteAllBytes(keys, customKeys);
            var saves = Path.Combine(root, "saves");
            Directory.CreateDirectory(saves);
            var save = Path.Combine(saves, "save0.sav");
            // Save contents include a zero byte and are checked after every refusal, rollback and
            // launch attempt.
            var saveBytes = new byte[] { 9, 8, 7, 0, 6 };
            File.WriteAllBytes(save, saveBytes);

            // The first argument is the root that later holds local/evidence/build-receipt.json.
            // The encounter checks further down show that Load reads the capability version from
            // there.
            var initial = ProfileService.Load(temp, root);
            Require("profile load does not manufacture config/save files", !File.Exists(Path.Combine(root, "foundation.ini")) && initial.Saves.Count == 1, ref passed);
            // `with { }` yields a copy with identical values. The lambda answers whether the game
            // is running, and returning false lets the apply proceed.
            var noop = ProfileService.ApplyCore(initial, initial.Settings with { }, () => false);
            Require("service no-op has no backup or rewritten bytes", noop.Success && noop.BackupDirectory is null && File.ReadAllBytes(cfg).AsSpan().SequenceEqual(original), ref passed);
            var newSettings = initial.Settings with { Volume = 90, HdMenuFrames = true };
            // HdMenuFrames has no key in config.ini. This apply is what creates foundation.ini,
            // which is read directly at a later step.
            var applied = ProfileService.ApplyCore(initial, newSettings, () => false);
            Require("config and missing foundation setting apply", applied.Success && applied.Snapshot?.Settings.Volume == 90 && applied.Snapshot.Settings.HdMenuFrames, ref passed);
            // The backup directory must hold config.ini exactly as it was before the apply.
            Require("hash-verified original config backup", applied.BackupDirectory is not null && File.ReadAllBytes(Path.Combine(applied.BackupDirectory!, "config.ini")).AsSpan().SequenceEqual(original), ref passed);
            Require("custom bindings preserved byte-for-byte", File.ReadAllBytes(keys).AsSpan().SequenceEqual(customKeys), ref passed);
            Require("checkpoint preserved byte-for-byte", File.ReadAllBytes(save).AsSpan().SequenceEqual(saveBytes), ref passed);

            // This byte baseline is taken after the successful apply. Each of the following
            // refused applies must leave it untouched.
            var before = File.ReadAllBytes(cfg);
            var stale = ProfileService.ApplyCore(applied.Snapshot!, applied.Snapshot!.Settings with { Volume = 85 }, () => true);
            Require("running-game refusal before writes", !stale.Success && File.ReadAllBytes(cfg).AsSpan().SequenceEqual(before), ref passed);
            var invalid = ProfileService.ApplyCore(applied.Snapshot!, applied.Snapshot.Settings with { Deadzone = -1 }, () => false);
            Require("range validation before writes", !invalid.Success && File.ReadAllBytes(cfg).AsSpan().SequenceEqual(before), ref passed);
            // A newline in a value would add a separate Autosave=1 line to the INI, so the whole
            // apply must be refused.
            var newline = ProfileService.ApplyCore(applied.Snapshot!, applied.Snapshot.Settings with { Renderer = "software\nAutosave=1" }, () => false);
            Require("multiline setting rejected", !newline.Success && File.ReadAllBytes(cfg).AsSpan().SequenceEqual(before), ref passed);

            // Appending to keybinds.ini after the snapshot was taken makes that snapshot stale,
            // even though only config.ini would be written.
            File.AppendAllText(keys, "# external binding edit\n");
            var staleKeys = ProfileService.ApplyCore(applied.Snapshot!, applied.Snapshot!.Settings with { Volume = 80 }, () => false);
            Require("external custom-bindings change refuses stale apply", !staleKeys.Success && File.ReadAllBytes(cfg).AsSpan().SequenceEqual(before), ref passed);

            // Reloading first takes in the keybinds edit. The config edit right after it then
            // makes this new snapshot stale in turn.
            var external = ProfileService.Load(temp, root);
            File.AppendAllText(cfg, "# external config edit\n");
            var externalBytes = File.ReadAllBytes(cfg);
            var stale2 = ProfileService.ApplyCore(external, external.Settings with { Volume = 80 }, () => false);
            Require("external config change refuses stale apply", !stale2.Success && File.ReadAllBytes(cfg).AsSpan().SequenceEqual(externalBytes), ref passed);

            var fresh = ProfileService.Load(temp, root);
            // No build receipt or ROM exists under temp at this point. Readiness must be false and
            // BuildLaunch must throw rather than touch the save.
            Require("missing receipt/ROM marks launch unready", !fresh.Readiness.Ready, ref passed);
            var launchRejected = false;
            try { ProfileService.BuildLaunch(fresh, new LaunchRequest(LaunchMode.Play, null)); }
            catch (InvalidOperationException) { launchRejected = true; }
            Require("unqualified launch rejected without writing saves", launchRejected && File.ReadAllBytes(save).AsSpan().SequenceEqual(saveBytes), ref passed);

            var calls = 0;
            // The predicate returns true from its third call onward. The test therefore expects
            // ApplyCore to check for a running game at least three times, and to undo files
            // already written once a later check reports the game running.
            var partial = ProfileService.ApplyCore(fresh, fresh.Settings with { Volume = 55, HdMenuFrames = false }, () => ++calls >= 3);
            // A rollback must leave config.ini as externalBytes, and foundation.ini must still
            // hold the HdMenuFrames=true written by the earlier successful apply.
            Require("partial apply rolls back to original bytes", !partial.Success && File.ReadAllBytes(cfg).AsSpan().SequenceEqual(externalBytes) && ProfileService.Load(temp, root).Settings.HdMenuFrames, ref passed);
            Require("all refusal/recovery paths preserve checkpoint", File.ReadAllBytes(save).AsSpan().SequenceEqual(saveBytes), ref passed);

            // A concurrent write after the staged files are prepared but
            // before the last synchronization preserves that concurrent edit
            // and restores every replaced configuration file rather than
            // reporting partial success.
            var validProfile = ProfileService.Load(temp, root);
            string foundation = Path.Combine(root, "foundation.ini");
            var originalFoundation = File.ReadAllBytes(foundation);
            var probes = 0;
            var sourceConflict = ProfileService.ApplyCore(validProfile, validProfile.Settings with { Volume = 54, HdMenuFrames = false }, () =>
            {
                // Probes count from 1, so the concurrent append happens on the second predicate
                // call, while the apply is in progress.
                if (++probes == 2) File.AppendAllText(foundation, "# concurrent editor\n");
                return false;
            });
            // Expected foundation bytes are the pre-apply bytes plus exactly the appended line.
            // The apply must neither overwrite nor roll back that edit.
            Require("source change during staged apply preserves concurrent edit and rolls back other config", !sourceConflict.Success && File.ReadAllBytes(cfg).AsSpan().SequenceEqual(externalBytes) && File.ReadAllBytes(foundation).AsSpan().SequenceEqual(originalFoundation.Concat(Encoding.UTF8.GetBytes("# concurrent editor\n")).ToArray()), ref passed);

            // Two interdependent keys live in one real file with unrelated
            // settings and comments. They load independently and an unrelated
            // Apply is byte-for-byte inert.
            File.AppendAllText(foundation, "ExperimentalFieldWide = 1 ; custom mixed setting\nExperimentalFieldActors=0\n");
            var mixed = ProfileService.Load(temp, root);
            var mixedFoundation = File.ReadAllBytes(foundation);
            Require("mixed existing wide/actor flags load independently", mixed.Settings.ExperimentalFieldWide && !mixed.Settings.ExperimentalFieldActors, ref passed);
            var unrelated = ProfileService.ApplyCore(mixed, mixed.Settings with { Volume = 57 }, () => false);
            Require("unrelated settings retain mixed wide/actor config bytes", unrelated.Success && File.ReadAllBytes(foundation).AsSpan().SequenceEqual(mixedFoundation), ref passed);
            // This starts from unrelated.Snapshot because the Volume apply just before it changed
            // the files the older snapshot describes.
            var paired = ProfileService.ApplyCore(unrelated.Snapshot!, unrelated.Snapshot!.Settings with { ExperimentalFieldWide = true, ExperimentalFieldActors = true }, () => false);
            Require("paired wide/actor settings reach their independent native keys", paired.Success && paired.Snapshot!.Settings.ExperimentalFieldWide && paired.Snapshot.Settings.ExperimentalFieldActors, ref passed);
            // ExperimentalFieldWide was already 1, so its line, with its spacing and comment, must
            // stay as it was. Only the Actors value changes from 0 to 1.
            Require("paired edit retains untouched custom terrain flag line", Encoding.UTF8.GetString(File.ReadAllBytes(foundation)).Contains("ExperimentalFieldWide = 1 ; custom mixed setting\nExperimentalFieldActors=1\n"), ref passed);
            // Existing local device assignments and any player not
            // currently represented by the native gamepad flag survive an
            // unrelated profile Apply; omitting EnableGamepad does not erase
            // the second player's explicit custom keyboard source.
            File.AppendAllText(cfg, "\n[Controller]\nSourceP1=2\nSourceP2=1\n[GamepadMap]\nEnableGamepad1=1\nEnableGamepad2=0\n");
            var devSnapshot = ProfileService.Load(temp, root);
            var devBytes = File.ReadAllBytes(cfg);
            // DeepCopy gives a settings object equal to the loaded one, so the apply must report
            // success without rewriting config.ini.
            var devNoop = ProfileService.ApplyCore(devSnapshot!, devSnapshot!.Settings.DeepCopy(), () => false);
            Require("Device source selection remains byte exact on no-op", devNoop.Success && File.ReadAllBytes(cfg).AsSpan().SequenceEqual(devBytes), ref passed);
            var devDisable = ProfileService.ApplyCore(devSnapshot, devSnapshot.Settings.DeepCopy() with { EnableGamepad = false }, () => false);
            var devIni = new IniDocument(File.ReadAllBytes(cfg));
            // SourceP1 was 2 with EnableGamepad1=1. Turning the gamepad off must set SourceP1 to 1
            // and EnableGamepad1 to 0.
            Require("Disabling gamepad-only player1 restores keyboard source", devDisable.Success && devIni.Get("Controller", "SourceP1") == "1" && devIni.Get("GamepadMap", "EnableGamepad1") == "0", ref passed);
            Require("Player2 custom keyboard source survives unrelated pad disable", devIni.Get("Controller", "SourceP2") == "1", ref passed);

            // A second profile with no foundation.ini lets the encounter-rate checks start from a
            // missing key.
            var encounterProfile = Path.Combine(temp, "encounter settings");
            Directory.CreateDirectory(encounterProfile);
            string encounterCfg = Path.Combine(encounterProfile, "config.ini"); string encounterFoundation = Path.Combine(encounterProfile, "foundation.ini"); string encounterKeys = Path.Combine(encounterProfile, "keybinds.ini");
            string encounterSave = Path.Combine(encounterProfile, "saves", "save0.sav"); Directory.CreateDirectory(Path.GetDirectoryName(encounterSave)!);
            File.WriteAllBytes(encounterCfg, Encoding.UTF8.GetBytes("[Sound]\nVolume = 70\n[Owner]\nOpaque=café\n")); File.WriteAllBytes(encounterKeys, customKeys); File.WriteAllBytes(encounterSave, saveBytes);
            string settingsReceipt = Path.Combine(temp, "local", "evidence", "build-receipt.json"); Directory.CreateDirectory(Path.GetDirectoryName(settingsReceipt)!);
            // Maps each relative path to a SHA-256 hex digest of its contents, skipping everything
            // under backups. That way, backup folders created by ApplyCore do not count as profile
            // changes.
            Dictionary<string, string> ManagedTree() => Directory.EnumerateFiles(encounterProfile, "*", SearchOption.AllDirectories).Where(p => !Path.GetRelativePath(encounterProfile, p).StartsWith("backups" + Path.DirectorySeparatorChar)).ToDictionary(p => Path.GetRelativePath(encounterProfile, p), p => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p))));
            // Each call overwrites the receipt, with only a version and a note, so the capability
            // seen by the next Load can be switched.
            void SetCapability(string version) => File.WriteAllText(settingsReceipt, JsonSerializer.Serialize(new { version, note = "settings capability only; not a qualified build" }));
            // Sorting both sides by path makes any added, removed or changed file outside backups
            // fail the comparison.
            bool TreeUnchanged(Dictionary<string, string> before) => before.OrderBy(p => p.Key).SequenceEqual(ManagedTree().OrderBy(p => p.Key));

            var encounterInitial = ProfileService.Load(temp, encounterProfile);
            // 100 is the default both for a new GameSettings and for a profile whose key is
            // missing. Loading must not create foundation.ini.
            Require("Encounter model and missing key default to original100 without writing", new GameSettings().RandomEncounterPercent == 100 && encounterInitial.Settings.RandomEncounterPercent == 100 && !File.Exists(encounterFoundation), ref passed);
            var encounterMissingNoop = ProfileService.ApplyCore(encounterInitial, encounterInitial.Settings.DeepCopy(), () => false);
            Require("Missing encounter key no-op does not manufacture foundation setting", encounterMissingNoop.Success && encounterMissingNoop.BackupDirectory is null && !File.Exists(encounterFoundation), ref passed);
            // The property is assigned on a `with { }` copy, so encounterInitial.Settings keeps
            // its loaded value for comparison inside ApplyCore.
            var missingBefore = ManagedTree(); var missingChanged = encounterInitial.Settings with { }; missingChanged.RandomEncounterPercent = 50;
            // With no receipt there is no native version, so a changed encounter rate must be
            // refused with the tree unchanged.
            Require("Missing native version refuses changed encounter setting without writes", !ProfileService.ApplyCore(encounterInitial, missingChanged, () => false).Success && TreeUnchanged(missingBefore), ref passed);

            // Version 0.3.5 is the case the checks name as pre-0.3.6, which must not support
            // encounter rates.
            SetCapability("0.3.5");
            var older = ProfileService.Load(temp, encounterProfile);
            Require("Pre036 capability excludes encounter changes", !ProfileService.SupportsEncounterRate(older), ref passed);
            var olderBefore = ManagedTree(); var olderChanged = older.Settings with { }; olderChanged.RandomEncounterPercent = 0;
            Require("Pre036 encounter Apply refuses before changing any profile bytes", !ProfileService.ApplyCore(older, olderChanged, () => false).Success && TreeUnchanged(olderBefore), ref passed);
            var olderUnrelated = ProfileService.ApplyCore(older, older.Settings with { Volume = 69 }, () => false);
            // An unrelated apply under an unsupported version must not write the missing encounter
            // key, so foundation.ini stays absent.
            Require("Older native unrelated settings Apply keeps missing encounter key absent", olderUnrelated.Success && !File.Exists(encounterFoundation), ref passed);

            SetCapability("0.3.6"); var encounter = ProfileService.Load(temp, encounterProfile);
            Require("036 capability admits encounter settings", ProfileService.SupportsEncounterRate(encounter), ref passed);
            // The encounter key appears twice, in two sections and two letter cases. The file also
            // has a BOM, mixed endings, a trailing comment and a non-Latin value.
            var encounterText = Encoding.UTF8.GetPreamble().Concat(utf8.GetBytes("# café 🎮\r\n[Enhancements]\nRandomEncounterPercent = 100 ; keep\r\n[Other]\nrandomencounterpercent=100\r\nOpaque=零\n")).ToArray();
            File.WriteAllBytes(encounterFoundation, encounterText); encounter = ProfileService.Load(temp, encounterProfile);
            var encounterCfg0 = File.ReadAllBytes(encounterCfg);
            // Each percent is applied from the previous snapshot. The last value, 100, returns to
            // the starting value.
            foreach (var percent in new[] { 0, 50, 100 })
            {
                var saved = ProfileService.ApplyCore(encounter, encounter.Settings with { RandomEncounterPercent = percent }, () => false);
                Require("Encounter rate applies and reloads " + percent.ToString(), saved.Success && saved.Snapshot!.Settings.RandomEncounterPercent == percent, ref passed);
                encounter = saved.Snapshot!;
                // The expected file is rebuilt from the original text on every pass with a
                // title-mode Set. The written bytes should therefore depend only on the current
                // percent.
                var expectedDocument = new IniDocument(encounterText);
                // InvariantCulture keeps the digits free of any culture-specific formatting,
                // matching how the value is expected on disk.
                expectedDocument.Set("Enhancements", "RandomEncounterPercent", percent.ToString(System.Globalization.CultureInfo.InvariantCulture), true);
                Require("Encounter edit preserves BOM/unknown/comment/duplicate bytes " + percent, File.ReadAllBytes(encounterFoundation).AsSpan().SequenceEqual(expectedDocument.ToBytes()), ref passed);
                Require("Encounter edit preserves config/custom bindings/save " + percent, File.ReadAllBytes(encounterCfg).AsSpan().SequenceEqual(encounterCfg0) && File.ReadAllBytes(encounterKeys).AsSpan().SequenceEqual(customKeys) && File.ReadAllBytes(encounterSave).AsSpan().SequenceEqual(saveBytes), ref passed);
            }

            // These values lie just outside 0 to 100, plus both int extremes, so each one must be
            // refused before any file changes.
            foreach (var raw in new[] { -1, 101, int.MinValue, int.MaxValue })
            {
                var treeBefore = ManagedTree(); var changed = encounter.Settings with { }; changed.RandomEncounterPercent = raw;
                Require("Invalid encounter rate refuses with no writes " + raw, !ProfileService.ApplyCore(encounter, changed, () => false).Success && TreeUnchanged(treeBefore), ref passed);
            }
            // This tree snapshot also serves the no-op check below, since the refused apply must
            // not have changed anything.
            var encounterBeforeRunning = ManagedTree(); var encounterRunning = encounter.Settings with { }; encounterRunning.RandomEncounterPercent = 50;
            Require("Running-game encounter edit refuses before writes", !ProfileService.ApplyCore(encounter, encounterRunning, () => true).Success && TreeUnchanged(encounterBeforeRunning), ref passed);
            var encounterNoop = ProfileService.ApplyCore(encounter, encounter.Settings.DeepCopy(), () => false);
            Require("Explicit100 encounter no-op is byte exact and makes no backup", encounterNoop.Success && encounterNoop.BackupDirectory is null && TreeUnchanged(encounterBeforeRunning), ref passed);
            // This writes 150, outside the accepted range, into a foundation file without a BOM.
            File.WriteAllBytes(encounterFoundation, utf8.GetBytes("[Enhancements]\nRandomEncounterPercent=150\nUnknown=café\n"));
            var outOfRange = ProfileService.Load(temp, encounterProfile); var outBefore = File.ReadAllBytes(encounterFoundation);
            var preservedOutOfRange = ProfileService.ApplyCore(outOfRange, outOfRange.Settings with { Volume = 68 }, () => false);
            // An unchanged out-of-range value must not be clamped or rejected when only Volume
            // changes, so the file bytes stay identical.
            Require("Unchanged preexisting out-of-range encounter value survives unrelated Apply", preservedOutOfRange.Success && File.ReadAllBytes(encounterFoundation).AsSpan().SequenceEqual(outBefore), ref passed);
            var corrected = ProfileService.ApplyCore(preservedOutOfRange.Snapshot!, preservedOutOfRange.Snapshot!.Settings with { RandomEncounterPercent = 100 }, () => false);
            Require("Explicit user correction restores original100 from out-of-range setting", corrected.Success && corrected.Snapshot!.Settings.RandomEncounterPercent == 100, ref passed);
            // The outside edit happens after this snapshot was loaded, so the snapshot no longer
            // matches foundation.ini.
            var encounterStale = corrected.Snapshot!; File.AppendAllText(encounterFoundation, "# outside edit\n");
            var encounterBeforeStale = ManagedTree(); var encounterStaleChanged = encounterStale.Settings with { }; encounterStaleChanged.RandomEncounterPercent = 50;
            Require("Stale encounter Apply refuses and preserves external edit", !ProfileService.ApplyCore(encounterStale, encounterStaleChanged, () => false).Success && TreeUnchanged(encounterBeforeStale), ref passed);
        }
        finally
        {
            // Recursive deletion runs only when temp sits directly under the system temp directory
            // and carries the prefix used at creation. GetTempPath's trailing separator is trimmed
            // so that the parent comparison can match.
            if (Path.GetDirectoryName(temp) == Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) && Path.GetFileName(temp).StartsWith("sots-companion-core-", StringComparison.Ordinal))
                Directory.Delete(temp, true);
        }

        return passed;
    }

    /// <summary>
    /// Throws on the first false value so later checks never run. The message names the failed
    /// check.
    /// </summary>
    static void Require(string name, bool value, ref List<string> passed)
    {
        if (!value) throw new InvalidOperationException("Backend self-test failed: " + name);
        passed.Add(name);
    }
}
