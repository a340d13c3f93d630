/*
 * Reads a profile's three INI files into GameSettings through one table of field mappings, and
 * writes back only the mappings whose text value differs from what was loaded. Load records each
 * file's bytes and SHA-256 in the snapshot. ApplyCore later compares the disk against those bytes,
 * so a snapshot goes stale as soon as any of the three files changes, appears or disappears.
 * Native build versions, read from receipt JSON, decide which changed fields may be written.
 * BuildLaunch turns a ready snapshot into a ProcessStartInfo for either the profile's own
 * executable or a PowerShell helper, and IsGameRunning supplies the probe that Apply uses.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace SecretOfTheStars.Companion.Core;

/// <summary>
/// Play, OriginalView and Resume are offered for every profile; the two previews are refused for
/// source profiles. For script launches the member name is passed verbatim as -Mode, so renaming a
/// member changes what the script receives.
/// </summary>
public enum LaunchMode { Play, OriginalView, Resume, WidescreenPreview, HdMenuPreview }

/// <summary>
/// Loads a profile's settings files, applies changed settings back to them, and prepares game
/// launches. Reads never create files; Apply rewrites only the keys whose values changed.
/// </summary>
public static class ProfileService
{
    private const string Config = "config.ini";
    private const string Foundation = "foundation.ini";
    private const string Keybinds = "keybinds.ini";
    private const string Executable = "SecretOfTheStarsSNESRecomp.exe";
    /// <summary>
    /// Minimum native build versions. ApplyCore refuses a changed field whose Requires is above the
    /// detected version, and the Supports methods compare against the same values.
    /// </summary>
    private static readonly Version Qol = new(0, 2, 0);
    private static readonly Version Map = new(0, 2, 6);
    private static readonly Version Encounter = new(0, 3, 6);
    private static readonly Version Possession = new(0, 4, 0);

    /// <summary>
    /// One setting's place in the profile files. foundation.ini keys are read and written with
    /// IniDocument's title-global flag.
    /// </summary>
    private sealed record Field(string File, string Section, string Key, Func<GameSettings, string> Get, Action<GameSettings, string> Set,
        Version? Requires = null, int Min = int.MinValue, int Max = int.MaxValue, bool Numeric = false);

    /// <summary>
    /// Booleans are written as "1" or "0". On read any integer counts, nonzero meaning true, so "2"
    /// loads as true. Text that does not parse leaves the GameSettings default in place.
    /// </summary>
    private static Field Flag(string file, string section, string key, Func<GameSettings, bool> get, Action<GameSettings, bool> set, Version? requires = null)
        => new(file, section, key, s => get(s) ? "1" : "0", (s, v) => { if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) set(s, n != 0); }, requires);

    /// <summary>
    /// Numbers are read without clamping, so an out-of-range value on disk loads as it is; Min and
    /// Max are enforced only by ApplyCore, and only on fields that changed. Invariant culture keeps
    /// the text free of locale-specific digits or signs.
    /// </summary>
    private static Field Number(string file, string section, string key, Func<GameSettings, int> get, Action<GameSettings, int> set, int min, int max, Version? requires = null)
        => new(file, section, key, s => get(s).ToString(CultureInfo.InvariantCulture), (s, v) => { if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) set(s, n); }, requires, min, max, true);

    /// <summary>
    /// MovementBoost, BattleInfo and Journal bindings need the 0.2.0 build, Map needs 0.2.6, and
    /// every other binding has no version requirement.
    /// </summary>
    private static Version? BindingRequires(string id) => id is "MovementBoost" or "BattleInfo" or "Journal" ? Qol : id == "Map" ? Map : null;

    /// <summary>
    /// Each entry maps one INI key to one GameSettings member through string Get and Set delegates.
    /// Load runs every Set, and ApplyCore compares every Get between the edited and the loaded
    /// settings. The binding entries are generated: one [KeyMap] key per non-Controls action, one
    /// [GamepadMap] key per action, and one keybinds.ini key per gameplay id written as
    /// "Section:Key".
    /// </summary>
    private static readonly Field[] Fields = new[]
    {
        Flag(Config, "Graphics", "Fullscreen", s => s.Fullscreen, (s, v) => s.Fullscreen = v),
        Number(Config, "Graphics", "WindowScale", s => s.WindowScale, (s, v) => s.WindowScale = v, 1, 8),
        new Field(Config, "Graphics", "WindowSize", s => s.WindowSize, (s, v) => s.WindowSize = v),
        new Field(Config, "Graphics", "DisplayAspect", s => s.DisplayAspect, (s, v) => s.DisplayAspect = v),
        Flag(Config, "Graphics", "VSync", s => s.VSync, (s, v) => s.VSync = v),
        new Field(Config, "Graphics", "Renderer", s => s.Renderer, (s, v) => s.Renderer = v),
        Flag(Config, "Graphics", "NoSpriteLimits", s => s.NoSpriteLimits, (s, v) => s.NoSpriteLimits = v),
        Flag(Config, "Sound", "EnableAudio", s => s.EnableAudio, (s, v) => s.EnableAudio = v),
        Number(Config, "Sound", "Volume", s => s.Volume, (s, v) => s.Volume = v, 0, 100),
        Number(Config, "GamepadMap", "Deadzone", s => s.Deadzone, (s, v) => s.Deadzone = v, 0, 32767),
        Flag(Config, "GamepadMap", "EnableGamepad1", s => s.EnableGamepad, (s, v) => s.EnableGamepad = v),
        Flag(Config, "GamepadMap", "EnableGamepad2", s => s.EnableGamepad2, (s, v) => s.EnableGamepad2 = v),
        Flag(Foundation, "Enhancements", "EnhancedPixels", s => s.EnhancedPixels, (s, v) => s.EnhancedPixels = v),
        Flag(Foundation, "Enhancements", "BattleInfo", s => s.BattleInfo, (s, v) => s.BattleInfo = v),
        Flag(Foundation, "Enhancements", "FastMenus", s => s.FastMenus, (s, v) => s.FastMenus = v),
        Flag(Foundation, "Enhancements", "Journal", s => s.Journal, (s, v) => s.Journal = v),
        Flag(Foundation, "Enhancements", "JournalPossession", s => s.JournalPossession, (s, v) => s.JournalPossession = v, Possession),
        Flag(Foundation, "Enhancements", "NavigationMap", s => s.NavigationMap, (s, v) => s.NavigationMap = v, Map),
        Flag(Foundation, "Enhancements", "NavigationMapObjective", s => s.NavigationMapObjective, (s, v) => s.NavigationMapObjective = v, Map),
        Flag(Foundation, "Enhancements", "HdMenuFrames", s => s.HdMenuFrames, (s, v) => s.HdMenuFrames = v),
        Flag(Foundation, "Enhancements", "ExperimentalFieldWide", s => s.ExperimentalFieldWide, (s, v) => s.ExperimentalFieldWide = v),
        Flag(Foundation, "Enhancements", "ExperimentalFieldActors", s => s.ExperimentalFieldActors, (s, v) => s.ExperimentalFieldActors = v),
        Number(Foundation, "Enhancements", "XpMultiplierPercent", s => s.XpMultiplierPercent, (s, v) => s.XpMultiplierPercent = v, 100, 1000, Qol),
        Number(Foundation, "Enhancements", "GoldMultiplierPercent", s => s.GoldMultiplierPercent, (s, v) => s.GoldMultiplierPercent = v, 100, 1000, Qol),
        Number(Foundation, "Enhancements", "RandomEncounterPercent", s => s.RandomEncounterPercent, (s, v) => s.RandomEncounterPercent = v, 0, 100, Encounter),
        Number(Foundation, "Enhancements", "MovementSpeedPercent", s => s.MovementSpeedPercent, (s, v) => s.MovementSpeedPercent = v, 100, 300, Qol),
        Flag(Foundation, "Enhancements", "FastForwardToggle", s => s.FastForwardToggle, (s, v) => s.FastForwardToggle = v, Qol),
        Flag(Foundation, "Enhancements", "LegacyControllerGestures", s => s.LegacyControllerGestures, (s, v) => s.LegacyControllerGestures = v, Qol),
    }
    // The game buttons' keyboard side lives in keybinds.ini, so the Controls entries have no
    // [KeyMap] key.
    .Concat(HotkeyCatalog.Actions.Where(a => !a.Id.StartsWith("Controls", StringComparison.Ordinal)).Select(a => new Field(Config, "KeyMap", a.Id,
        s => s.HotkeyBindings[a.Id].Keyboard, (s, v) => s.HotkeyBindings[a.Id] = s.HotkeyBindings[a.Id] with { Keyboard = v }, BindingRequires(a.Id))))
    .Concat(HotkeyCatalog.Actions.Select(a => new Field(Config, "GamepadMap", a.Id,
        s => s.HotkeyBindings[a.Id].Controller, (s, v) => s.HotkeyBindings[a.Id] = s.HotkeyBindings[a.Id] with { Controller = v }, BindingRequires(a.Id))))
    .Concat(HotkeyCatalog.CreateGameplayKeys().Keys.Select(id => new Field(Keybinds, id.Split(':')[0], id.Split(':')[1],
        s => s.GameplayKeys[id], (s, v) => s.GameplayKeys[id] = v)))
    .ToArray();

    public static ProfileSnapshot Load(string root, string? profile = null)
    {
        root = Path.GetFullPath(root);
        // An explicit profile wins, then the profile selected in setup, then
        // root/local/player-foundation; the full path also becomes ProfileDirectory, from which
        // ApplyCore rebuilds the Files keys.
        string directory = Path.GetFullPath(profile ?? PublicSetupService.GetSelectedProfile(root) ?? Path.Combine(root, "local", "player-foundation"));
        var files = new Dictionary<string, FileIdentity>(StringComparer.OrdinalIgnoreCase);
        var documents = new Dictionary<string, IniDocument>();
        foreach (string name in new[] { Config, Foundation, Keybinds })
        {
            string path = Path.Combine(directory, name);
            // A missing file is recorded with Exists false, an empty hash and null bytes, and is
            // parsed as an empty document, so every key reads as absent and the defaults stay. The
            // stored bytes are what ApplyCore later compares with the disk and restores from.
            byte[]? bytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
            files[path] = new FileIdentity(path, bytes is not null, bytes is null ? "" : Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes);
            documents[name] = new IniDocument(bytes ?? Array.Empty<byte>());
        }
        var settings = new GameSettings();
        // foundation.ini keys are looked up with the title-global flag set; a key absent from its
        // file leaves the GameSettings default.
        foreach (var field in Fields)
            if (documents[field.File].Get(field.Section, field.Key, field.File == Foundation) is { } value) field.Set(settings, value);
        // A missing Map binding takes its default only when no other action already uses it.
        var map = settings.HotkeyBindings["Map"];
        // Absence is tested on the raw document, not on the settings, so a stored Map binding is
        // always kept; only the default is dropped to "None" when MapDefaultTaken reports a clash,
        // separately for keyboard and controller.
        if (documents[Config].Get("KeyMap", "Map") is null && HotkeyCatalog.MapDefaultTaken(settings, map.Keyboard, false)) map = map with { Keyboard = "None" };
        if (documents[Config].Get("GamepadMap", "Map") is null && HotkeyCatalog.MapDefaultTaken(settings, map.Controller, true)) map = map with { Controller = "None" };
        settings.HotkeyBindings["Map"] = map;

        string saveFolder = Path.Combine(directory, "saves");
        // Checkpoints are the *.sav files directly inside saves, newest write first, each hashed
        // now so PrepareResume can detect a later change. With no saves folder the list is empty.
        var saves = Directory.Exists(saveFolder)
            ? new DirectoryInfo(saveFolder).EnumerateFiles("*.sav").OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => new SaveEntry(Path.GetFileNameWithoutExtension(f.Name), f.FullName, f.LastWriteTimeUtc, f.Length) { Sha256 = PublicSetupService.HashFile(f.FullName) }).ToArray()
            : Array.Empty<SaveEntry>();
        // OriginalSettings is a separate deep copy, so edits to Settings never alter the baseline
        // that ApplyCore diffs against.
        return new ProfileSnapshot
        {
            RootDirectory = root,
            ProfileDirectory = directory,
            Settings = settings,
            OriginalSettings = settings.DeepCopy(),
            Files = files,
            Readiness = Readiness(root, directory),
            Saves = saves,
        };
    }

    private static ReadinessInfo Readiness(string root, string directory)
    {
        // The first failing check becomes a not-ready message. Exceptions of the listed kinds,
        // such as a ROM rejected by ValidateRom or malformed receipt JSON, also end as a not-ready
        // message instead of propagating.
        try
        {
            if (!Directory.Exists(directory)) return new(false, "The profile folder does not exist yet: " + directory + ". Choose your owned ROM and a build on Setup.");
            // A source profile is checked against its own recorded hashes: the receipt file and
            // the executable must hash to what the profile stored, and its ROM must validate.
            if (PublicSetupService.IsSourceProfile(directory))
            {
                var source = PublicSetupService.ReadProfile(directory);
                if (!File.Exists(source.ReceiptPath) || PublicSetupService.HashFile(source.ReceiptPath) != source.ReceiptSha256)
                    return new(false, "The source build receipt of this profile is missing or changed. Select a build again on Setup.");
                string executable = Path.Combine(directory, Executable);
                if (!File.Exists(executable) || PublicSetupService.HashFile(executable) != source.ExecutableSha256)
                    return new(false, "The game executable in this profile is missing or changed. Select a build again on Setup.");
                PublicSetupService.ValidateRom(source.RomPath);
                return new(true, "Source build ready: compiled, gameplay unqualified.");
            }
            // Any other profile relies on the installation at root, which needs an evidence
            // receipt with string version and rom properties, a ROM that validates, and the launch
            // helper script.
            string receipt = Path.Combine(root, "local", "evidence", "build-receipt.json");
            if (!File.Exists(receipt)) return new(false, "No installed game build was found. Choose your owned ROM and build the game on Setup.");
            using (var document = JsonDocument.Parse(File.ReadAllBytes(receipt)))
            {
                if (!document.RootElement.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.String)
                    return new(false, "The installation receipt has no version. Rebuild the game or use Setup.");
                if (!document.RootElement.TryGetProperty("rom", out var rom) || rom.ValueKind != JsonValueKind.String)
                    return new(false, "The installation receipt names no ROM. Rebuild the game or use Setup.");
                PublicSetupService.ValidateRom(rom.GetString()!);
            }
            if (!File.Exists(Path.Combine(root, "tools", "Start-Foundation.ps1")))
                return new(false, "The launch helper tools/Start-Foundation.ps1 is missing from this folder.");
            return new(true, "Ready to play.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException or ArgumentException)
        {
            return new(false, exception.Message);
        }
    }

    /// <summary>
    /// Uses the real process probe; ApplyCore accepts any probe as a delegate.
    /// </summary>
    public static ApplyResult Apply(ProfileSnapshot snapshot, GameSettings settings) => ApplyCore(snapshot, settings, () => IsGameRunning(snapshot));

    /// <summary>
    /// The running probe is asked before anything is checked, after the backup and after the
    /// writes. A refusal after the first write restores every replaced file that nobody else has
    /// changed since.
    /// </summary>
    public static ApplyResult ApplyCore(ProfileSnapshot snapshot, GameSettings settings, Func<bool> running)
    {
        const string RunningMessage = "Close the game before applying settings.";
        // Checks run in this order: running probe, value text and ranges, hotkey validation,
        // native version, then staleness of all three files. Any failure returns before a file is
        // touched.
        if (running()) return new(false, RunningMessage);
        var loaded = snapshot.OriginalSettings;
        // Fields count as changed when their string forms differ, so a field edited and set back
        // to its loaded value is not written.
        var changed = Fields.Where(f => f.Get(settings) != f.Get(loaded)).ToArray();
        foreach (var field in changed)
        {
            string value = field.Get(settings);
            if (value.Any(char.IsControl)) return new(false, $"{field.Key} cannot contain line breaks or control characters.");
            // Numeric Get output is invariant integer text, so int.Parse only re-reads what Number
            // produced. Example: Volume changed to 150 fails with "Volume must be from 0 to 100."
            if (field.Numeric && int.Parse(value, CultureInfo.InvariantCulture) is var number && (number < field.Min || number > field.Max))
                return new(false, $"{field.Key} must be from {field.Min} to {field.Max}.");
        }
        try { HotkeyCatalog.Validate(settings, loaded); }
        catch (ArgumentException exception) { return new(false, exception.Message); }
        // When no version can be read, every changed field that has a Requires version is refused.
        Version? version = NativeVersion(snapshot);
        foreach (var field in changed.Where(f => f.Requires is not null && !AtLeast(version, f.Requires)))
            return new(false, $"Changing {field.Key} needs foundation {field.Requires} or newer. Build or select a newer compilation on Setup.");
        const string StaleMessage = "Profile files changed since they were loaded. Refresh and apply again.";
        // Staleness covers all three files, not only those holding changed fields.
        if (snapshot.Files.Values.Any(file => !Unchanged(file))) return new(false, StaleMessage);

        var documents = new Dictionary<string, IniDocument>();
        // Documents are created on demand from the snapshot's bytes, not from a fresh read; the
        // staleness check above keeps those bytes equal to the disk. Only files that get a
        // document are backed up and written.
        IniDocument Document(string name) => documents.TryGetValue(name, out var document) ? document
            : documents[name] = new IniDocument(snapshot.Files[Path.Combine(snapshot.ProfileDirectory, name)].Bytes ?? Array.Empty<byte>());
        // Every changed field is written into its file's document, with the title-global flag
        // again set for foundation.ini.
        foreach (var field in changed) Document(field.File).Set(field.Section, field.Key, field.Get(settings), field.File == Foundation);
        // A player whose gamepad is turned off falls back from the gamepad source to the keyboard.
        foreach (var (player, was, now) in new[] { (1, loaded.EnableGamepad, settings.EnableGamepad), (2, loaded.EnableGamepad2, settings.EnableGamepad2) })
            if (was && !now && Document(Config).Get("Controller", "SourceP" + player) == "2") Document(Config).Set("Controller", "SourceP" + player, "1");
        // No changed field means no document, so nothing is backed up or written and the same
        // snapshot is returned.
        if (documents.Count == 0) return new(true, "No changes to apply.", snapshot);

        // Each file already replaced is listed with the bytes written to it, so Restore undoes
        // only those.
        var written = new List<(FileIdentity File, byte[] Bytes)>();
        string? backup = null;
        try
        {
            foreach (var (name, document) in documents)
            {
                var file = snapshot.Files[Path.Combine(snapshot.ProfileDirectory, name)];
                if (!file.Exists) continue;
                // One new folder under backups holds this apply's copies. It is made only when at
                // least one target file already exists, so writing a file that did not exist
                // leaves no backup.
                backup ??= Path.Combine(snapshot.ProfileDirectory, "backups", PublicSetupService.NewFolderName());
                Directory.CreateDirectory(backup);
                string copy = Path.Combine(backup, name);
                File.WriteAllBytes(copy, file.Bytes!);
                // The backup copy is hashed and compared with the hash taken at load. A mismatch
                // throws before any profile file is written, and the catch turns it into a failed
                // result with nothing to restore.
                if (PublicSetupService.HashFile(copy) != file.Sha256) throw new IOException("The settings backup did not verify. Nothing was changed.");
            }
            // Second probe, after the backups and before the first write; returning here leaves
            // the backups but no profile changes.
            if (running()) return new(false, RunningMessage);
            foreach (var (name, document) in documents)
            {
                var file = snapshot.Files[Path.Combine(snapshot.ProfileDirectory, name)];
                // Each file is checked again just before it is written; if it changed since load,
                // the files already written are put back.
                if (!Unchanged(file)) return Restore(written, StaleMessage);
                byte[] bytes = document.ToBytes();
                File.WriteAllBytes(file.Path, bytes);
                written.Add((file, bytes));
            }
            // Third probe, after all writes; a game that started meanwhile gets the previous files
            // restored.
            if (running()) return Restore(written, RunningMessage + " Your previous settings files were restored.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An I/O or access failure at any step restores whatever was written so far.
            return Restore(written, exception.Message);
        }
        // Success reloads from disk, so the returned snapshot carries the new hashes and a new
        // OriginalSettings; the backup path is null when no target file existed before.
        return new(true, backup is null ? "Settings applied." : "Settings applied. Previous files were backed up to " + backup + ".", Load(snapshot.RootDirectory, snapshot.ProfileDirectory), backup);
    }

    /// <summary>
    /// A file is unchanged when it still exists with exactly the loaded bytes, or when it was
    /// missing at load and is still missing.
    /// </summary>
    private static bool Unchanged(FileIdentity file)
        => File.Exists(file.Path) ? file.Exists && File.ReadAllBytes(file.Path).AsSpan().SequenceEqual(file.Bytes) : !file.Exists;

    private static ApplyResult Restore(List<(FileIdentity File, byte[] Bytes)> written, string message)
    {
        // A file that someone else changed after it was written is left as it is.
        foreach (var (file, bytes) in written)
        {
            // A file no longer holding the bytes this apply wrote is skipped. Otherwise an
            // original that existed is written back from the load-time bytes, and a file that did
            // not exist before is deleted.
            if (!File.Exists(file.Path) || !File.ReadAllBytes(file.Path).AsSpan().SequenceEqual(bytes)) continue;
            if (file.Exists) File.WriteAllBytes(file.Path, file.Bytes!);
            else File.Delete(file.Path);
        }
        return new(false, message);
    }

    /// <summary>
    /// Each capability is true only when the native version is known and at least the gating
    /// version; no readable receipt means false. Example: a receipt version of 0.3.6 supports QoL,
    /// the map and the encounter rate, but not journal possession, which needs 0.4.0.
    /// </summary>
    public static bool SupportsQol(ProfileSnapshot snapshot) => AtLeast(NativeVersion(snapshot), Qol);
    public static bool SupportsNavigationMap(ProfileSnapshot snapshot) => AtLeast(NativeVersion(snapshot), Map);
    public static bool SupportsEncounterRate(ProfileSnapshot snapshot) => AtLeast(NativeVersion(snapshot), Encounter);
    public static bool SupportsJournalPossession(ProfileSnapshot snapshot) => AtLeast(NativeVersion(snapshot), Possession);
    private static bool AtLeast(Version? version, Version required) => version is not null && version >= required;

    /// <summary>
    /// The version of the native build: a source profile's receipt, or the owner installation's
    /// evidence receipt. Null when there is none.
    /// </summary>
    private static Version? NativeVersion(ProfileSnapshot snapshot)
    {
        // A source profile's version comes from the receipt path it records; any other profile
        // uses root/local/evidence/build-receipt.json. A missing file, a missing or non-string
        // version, unparseable text or one of the listed read errors all give null.
        try
        {
            string receipt = PublicSetupService.IsSourceProfile(snapshot.ProfileDirectory)
                ? PublicSetupService.ReadProfile(snapshot.ProfileDirectory).ReceiptPath
                : Path.Combine(snapshot.RootDirectory, "local", "evidence", "build-receipt.json");
            if (!File.Exists(receipt)) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(receipt));
            return document.RootElement.TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.String
                && Version.TryParse(version.GetString(), out var parsed) ? parsed : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
            return null;
        }
    }

    public static ProcessStartInfo BuildLaunch(ProfileSnapshot snapshot, LaunchRequest request)
    {
        // Launching requires the readiness computed at load, and its message becomes the exception
        // text.
        if (!snapshot.Readiness.Ready) throw new InvalidOperationException(snapshot.Readiness.Message);
        string directory = snapshot.ProfileDirectory;
        bool source = PublicSetupService.IsSourceProfile(directory);
        if (source && request.Mode is LaunchMode.WidescreenPreview or LaunchMode.HdMenuPreview)
            throw new InvalidOperationException("Previews are not offered for source profiles.");
        // Resume prepares the checkpoint copy before the start info is built, so a refused
        // checkpoint throws and nothing launches; the other modes ignore SavePath.
        string? resume = request.Mode == LaunchMode.Resume ? PrepareResume(snapshot, request.SavePath) : null;
        ProcessStartInfo info;
        if (source)
        {
            // A source profile runs its own executable from the profile folder, with the ROM path
            // as first argument and an optional --resume-state path.
            info = new ProcessStartInfo(Path.Combine(directory, Executable)) { WorkingDirectory = directory };
            info.ArgumentList.Add(PublicSetupService.ReadProfile(directory).RomPath);
            if (resume is not null) { info.ArgumentList.Add("--resume-state"); info.ArgumentList.Add(resume); }
        }
        else
        {
            // Other profiles go through tools/Start-Foundation.ps1, run from root with the profile
            // folder and the mode name as arguments.
            info = new ProcessStartInfo("powershell.exe") { WorkingDirectory = snapshot.RootDirectory };
            foreach (string argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(snapshot.RootDirectory, "tools", "Start-Foundation.ps1"), "-Profile", directory, "-Mode", request.Mode.ToString() })
                info.ArgumentList.Add(argument);
            if (resume is not null) { info.ArgumentList.Add("-ResumeState"); info.ArgumentList.Add(resume); }
        }
        // UseShellExecute must be false for the Environment changes below to reach the child
        // process. Inherited SNESRECOMP_ variables are removed, matching the prefix without regard
        // to case, so only the ones set here apply.
        info.UseShellExecute = false;
        foreach (string key in info.Environment.Keys.Where(k => k.StartsWith("SNESRECOMP_", StringComparison.OrdinalIgnoreCase)).ToList())
            info.Environment.Remove(key);
        if (request.Mode == LaunchMode.OriginalView)
        {
            // OriginalView forces the encounter rate to 100 percent and turns the navigation map,
            // its objective and both field features off through the environment, whatever the
            // profile files hold.
            info.Environment["SNESRECOMP_FOUNDATION_ENCOUNTER_PERCENT"] = "100";
            foreach (string name in new[] { "NAVIGATION_MAP", "NAVIGATION_MAP_OBJECTIVE", "FIELD_WIDE", "FIELD_ACTORS" })
                info.Environment["SNESRECOMP_FOUNDATION_" + name] = "0";
        }
        return info;
    }

    /// <summary>
    /// Copies the chosen listed checkpoint to companion-resume.state in the profile. The source
    /// must still hold the bytes it was listed with, and a pending copy is never replaced.
    /// </summary>
    private static string PrepareResume(ProfileSnapshot snapshot, string? savePath)
    {
        // The save must match a listed entry by full path, ignoring case; a path that is not in
        // the list is refused.
        var entry = snapshot.Saves.FirstOrDefault(s => string.Equals(s.Path, Path.GetFullPath(savePath ?? ""), StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Choose a listed checkpoint to resume.");
        string prepared = Path.Combine(snapshot.ProfileDirectory, "companion-resume.state");
        // An existing prepared copy is refused rather than overwritten, and File.Copy with
        // overwrite false also fails if one appears in between.
        if (File.Exists(prepared)) throw new InvalidOperationException("A prepared Resume checkpoint is still pending. Finish that launch first.");
        PublicSetupService.RejectLinkedPath(entry.Path);
        // The source is rehashed against the hash taken when it was listed, and the copy is hashed
        // against the same value, so the prepared file holds exactly the listed bytes.
        if (PublicSetupService.HashFile(entry.Path) != entry.Sha256) throw new InvalidOperationException("The checkpoint changed since it was listed. Refresh checkpoints and choose it again.");
        File.Copy(entry.Path, prepared, false);
        if (PublicSetupService.HashFile(prepared) != entry.Sha256) throw new IOException("The prepared checkpoint copy did not verify.");
        return prepared;
    }

    /// <summary>
    /// A game process counts when its executable lies in the profile or the root folder. A
    /// process that exited meanwhile is skipped; one that cannot be read raises its error.
    /// </summary>
    public static bool IsGameRunning(ProfileSnapshot snapshot)
    {
        // Processes are found by executable name without extension, and each Process is disposed
        // after it is inspected.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Executable)))
        {
            using (process)
            {
                try
                {
                    // Reading MainModule of a process that has exited throws
                    // InvalidOperationException, which is skipped; other errors from reading it
                    // propagate to the caller.
                    string? module = process.MainModule?.FileName;
                    // The trailing separator stops a sibling folder whose name merely starts with
                    // the profile or root name from matching; for example a root named Game does
                    // not match an executable under GameOld.
                    if (module is not null && new[] { snapshot.ProfileDirectory, snapshot.RootDirectory }.Any(folder =>
                        Path.GetFullPath(module).StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
                catch (InvalidOperationException) { }
            }
        }
        // Reached when no process of that name runs from the profile or the root folder, including
        // when none runs at all.
        return false;
    }
}
