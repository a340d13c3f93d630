/*
 * Moves a source profile onto a newly compiled build, and can move the selection back to the
 * profile it came from. UpdateCore checks that the game is idle and takes the build lock and then
 * the selection lock. It records the current setup.json bytes and the hash of every profile file.
 * It then copies those files into a new sibling folder with the new executable, a fresh manifest
 * and an update history, and swaps setup.json only if it is still byte-identical. RollbackCore
 * takes the locks in the same order and trusts the history only if setup.json records its hash. It
 * then restores the saved selection bytes through the same compare-and-replace commit.
 */
using System.Text.Json;

namespace SecretOfTheStars.Companion.Core;

public static class ProfileUpdateService
{
    /// <summary>
    /// Written into each updated profile and read back by rollback, so the copy loop skips it
    /// rather than carrying an older history forward.
    /// </summary>
    private const string HistoryName = "update-history.json";
    public static string Update(ProfileSnapshot snapshot, string receiptPath) => UpdateCore(snapshot, receiptPath, () => ProfileService.IsGameRunning(snapshot));
    /// <summary>
    /// The running check and the optional stage callback are parameters. The callback fires with
    /// "copied" after the file copy and "ready" after the history is written. The method returns
    /// the new profile folder, which is selected only if every later check passes.
    /// </summary>
    internal static string UpdateCore(ProfileSnapshot snapshot, string receiptPath, Func<bool> running, Action<string>? stage = null)
    {
        var root = snapshot.RootDirectory;
        // setupRoot is what RequireInside returns for the profile directory against the profiles
        // folder, and the new folder is created beside it in the same parent.
        var setupRoot = PublicSetupService.RequireInside(snapshot.ProfileDirectory, Path.Combine(root, "local", "companion-public", "profiles"));
        // Runs before the locks and again after preparation, since the game or the inputs can
        // change while files are copied.
        EnsureIdle(snapshot, running);
        // Both locks stay held until the method returns, and rollback acquires them in the same
        // build-then-selection order.
        using var guard = AcquireBuildLock(root);
        using var selectionGuard = PublicSetupService.AcquireSelectionLock(root);
        // These exact bytes are what CommitSelection compares against, and they are stored in the
        // history so rollback can restore them unchanged.
        var originalSelection = ReadSelection(root, setupRoot);
        var old = PublicSetupService.ReadProfile(setupRoot);
        var target = PublicSetupService.CheckBuild(root, receiptPath);
        var targetReceiptSha = PublicSetupService.HashFile(target.ReceiptPath);
        var rom = PublicSetupService.ValidateRom(old.RomPath);
        // The relative-path-to-hash map is reused for copy verification, the history record and
        // the later unchanged-original check.
        var inventory = Inventory(setupRoot);
        if (inventory.ContainsKey("companion-resume.state")) throw new InvalidOperationException("A prepared Resume checkpoint is pending. Finish that launch before updating.");
        // Returns at once when the old and new executable hashes match; otherwise receipts and
        // checkpoints must prove compatibility.
        CheckCompatibility(old, target, inventory, setupRoot);
        // The name is a UTC timestamp, "-update-" and the first 8 hex characters of a GUID, which
        // makes a collision with an existing folder unlikely.
        var final = Path.Combine(Path.GetDirectoryName(setupRoot)!, $"{DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")}-update-{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(final);
        foreach (var (relative, hash) in inventory)
        {
            // The manifest, history and executable are written fresh for the target build, so only
            // the remaining files are copied.
            if (relative is "source-profile.json" or "update-history.json" || relative == "SecretOfTheStarsSNESRecomp.exe") continue;
            var source = Path.Combine(setupRoot, relative); var destination = Path.Combine(final, relative); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(source, destination, false);
            // A mismatch aborts before any selection change; the partly filled new folder is left
            // in place.
            if (PublicSetupService.HashFile(destination) != hash) throw new IOException("Profile copy verification failed. The old profile remains selected.");
        }
        stage?.Invoke("copied");
        // The executable comes from the "build" folder beside the target receipt, and copying
        // without overwrite fails if the file already exists.
        var exe = Path.Combine(final, "SecretOfTheStarsSNESRecomp.exe"); File.Copy(Path.Combine(Path.GetDirectoryName(target.ReceiptPath)!, "build", "SecretOfTheStarsSNESRecomp.exe"), exe, false);
        if (PublicSetupService.HashFile(exe) != target.ExecutableSha256) throw new IOException("New native executable copy did not verify.");
        var runtimePin = "7931b53c4968d9cf3fffeabf3e7f5f21d2ecf3a0";
        // The manifest binds the new profile to the target receipt and its hash, the validated ROM
        // path, the new executable hash and the fixed runtime pin, with the record's default
        // status.
        WriteJson(Path.Combine(final, "source-profile.json"), new SourceProfile(target.ReceiptPath, targetReceiptSha, rom, target.ExecutableSha256, runtimePin));
        // The prepared folder must load as ready before a history is written that would make it
        // eligible for rollback.
        var prepared = ProfileService.Load(root, final);
        if (!prepared.Readiness.Ready) throw new InvalidOperationException(prepared.Readiness.Message);
        var history = Path.Combine(final, HistoryName);
        // The stored values are the original selection, the hash of the old manifest taken from
        // the inventory, the old executable hash, the target receipt and its hash, and the full
        // old inventory. Rollback re-checks these values.
        WriteJson(history, new UpdateHistory(final, setupRoot, Convert.ToBase64String(originalSelection), inventory["source-profile.json"], old.ExecutableSha256, target.ReceiptPath, targetReceiptSha, inventory, DateTime.UtcNow));
        stage?.Invoke("ready");
        EnsureIdle(snapshot, running);
        // Any added, removed or rehashed file in the old profile cancels the update before the
        // selection moves.
        if (!SameInventory(inventory, Inventory(setupRoot))) throw new InvalidOperationException("Original profile changed during update. Its selection and data are preserved; retry after refreshing.");
        if (PublicSetupService.HashFile(target.ReceiptPath) != targetReceiptSha || PublicSetupService.CheckBuild(root, target.ReceiptPath).ExecutableSha256 != target.ExecutableSha256)
            throw new InvalidOperationException("Target compilation changed during update.");
        // The history hash in the new selection is what ReadHistory demands, so only a selection
        // written here offers a rollback.
        var updatedSelection = JsonSerializer.SerializeToUtf8Bytes(new { profile = final, history_sha256 = PublicSetupService.HashFile(history) }, JsonOptions);
        // Done last, so every earlier failure leaves the old profile selected.
        CommitSelection(root, originalSelection, updatedSelection);
        return final;
    }
    /// <summary>
    /// Returns null instead of throwing for the listed exception types, which covers a profile with
    /// no verifiable history. The version comes from re-checking the target receipt.
    /// </summary>
    public static ProfileUpdateHistory? GetRollback(string root, string profile)
    {
        try
        {
            var history = ReadHistory(root, profile);
            return new ProfileUpdateHistory(profile, history.PreviousProfile, PublicSetupService.CheckBuild(root, history.TargetReceiptPath).Version, Path.Combine(profile, HistoryName));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or JsonException or KeyNotFoundException or FormatException) { return null; }
    }
    public static string Rollback(ProfileSnapshot snapshot) => RollbackCore(snapshot, () => ProfileService.IsGameRunning(snapshot));
    /// <summary>
    /// beforeCommit runs after every check but before the final idle check and the byte-compare
    /// commit.
    /// </summary>
    internal static string RollbackCore(ProfileSnapshot snapshot, Func<bool> running, Action? beforeCommit = null)
    {
        EnsureIdle(snapshot, running);
        using var guard = AcquireBuildLock(snapshot.RootDirectory); using var selectionGuard = PublicSetupService.AcquireSelectionLock(snapshot.RootDirectory);
        // The current selection must name the snapshot's profile; these bytes become the compare
        // value at commit.
        var originalSelection = ReadSelection(snapshot.RootDirectory, snapshot.ProfileDirectory);
        if (File.Exists(Path.Combine(snapshot.ProfileDirectory, "companion-resume.state")))
            throw new InvalidOperationException("Finish the pending Resume launch before rolling back.");
        var history = ReadHistory(snapshot.RootDirectory, snapshot.ProfileDirectory);
        var previous = PublicSetupService.RequireInside(history.PreviousProfile, Path.Combine(snapshot.RootDirectory, "local", "companion-public", "profiles"));
        // The previous folder's manifest must hash to the value recorded at update time, so a
        // replaced folder at the same path is refused.
        if (PublicSetupService.HashFile(Path.Combine(previous, "source-profile.json")) != history.PreviousManifestSha256)
            throw new InvalidOperationException("Previous profile identity changed. Rollback refused; all files remain in place.");
        var previousSnapshot = ProfileService.Load(snapshot.RootDirectory, previous);
        // The previous profile must load ready, still declare the recorded executable hash, and
        // not be running.
        if (!previousSnapshot.Readiness.Ready || PublicSetupService.ReadProfile(previous).ExecutableSha256 != history.PreviousExecutableSha256 || ProfileService.IsGameRunning(previousSnapshot))
            throw new InvalidOperationException("Previous profile is unavailable, modified or running. Rollback refused.");
        var restoredSelection = Convert.FromBase64String(history.PreviousSelectionBase64);
        using var document = JsonDocument.Parse(restoredSelection);
        // Guards against history whose saved selection bytes point anywhere other than the
        // recorded previous folder.
        if (document.RootElement.GetProperty("profile").GetString() != previous) throw new InvalidOperationException("Previous selection history is inconsistent.");
        beforeCommit?.Invoke();
        EnsureIdle(snapshot, running);
        CommitSelection(snapshot.RootDirectory, originalSelection, restoredSelection);
        return previous;
    }
    /// <summary>
    /// Trusts the history file only if the current selection names this profile and carries a
    /// history_sha256 equal to the file's hash. The file's own Profile must also equal this path,
    /// and the target receipt must still hash as recorded.
    /// </summary>
    private static UpdateHistory ReadHistory(string root, string profile)
    {
        profile = PublicSetupService.RequireInside(profile, Path.Combine(root, "local", "companion-public", "profiles"));
        var currentSelection = ReadSelection(root, profile);
        var historyPath = Path.Combine(profile, HistoryName);
        PublicSetupService.RejectLinkedPath(historyPath);
        using var selection = JsonDocument.Parse(currentSelection);
        if (!selection.RootElement.TryGetProperty("history_sha256", out var expected) || !File.Exists(historyPath) || expected.GetString() != PublicSetupService.HashFile(historyPath))
            throw new InvalidOperationException("No verified previous source profile is available.");
        var history = JsonSerializer.Deserialize<UpdateHistory>(File.ReadAllBytes(historyPath)) ?? throw new InvalidOperationException("Update history is invalid.");
        if (history.Profile != profile || PublicSetupService.HashFile(history.TargetReceiptPath) != history.TargetReceiptSha256)
            throw new InvalidOperationException("Update history or compilation identity changed.");
        return history;
    }
    /// <summary>
    /// Throws unless the game is not running and every file recorded in the snapshot has the same
    /// existence and hash. The reloaded profile must also be ready and pass IsSourceProfile.
    /// </summary>
    private static void EnsureIdle(ProfileSnapshot snapshot, Func<bool> running)
    {
        if (running()) throw new InvalidOperationException("Close the game before changing its selected profile.");
        foreach (var file in snapshot.Files.Values)
        {
            PublicSetupService.RejectLinkedPath(file.Path);
            if (File.Exists(file.Path) != file.Exists || (file.Exists && PublicSetupService.HashFile(file.Path) != file.Sha256)) throw new InvalidOperationException("Profile inputs changed since they were loaded. Refresh before updating.");
        }
        if (!ProfileService.Load(snapshot.RootDirectory, snapshot.ProfileDirectory).Readiness.Ready || !PublicSetupService.IsSourceProfile(snapshot.ProfileDirectory))
            throw new InvalidOperationException("Choose a ready isolated source profile. Owner installations are not imported by this action.");
    }
    /// <summary>
    /// The stream is opened with FileShare.None, so a second open of build.lock fails while the
    /// caller keeps the returned stream.
    /// </summary>
    internal static FileStream AcquireBuildLock(string root)
    {
        var publicRoot = Path.Combine(root, "local", "companion-public"); PublicSetupService.RejectLinkedPath(publicRoot); Directory.CreateDirectory(publicRoot);
        var path = Path.Combine(publicRoot, "build.lock"); PublicSetupService.RejectLinkedPath(path);
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    /// <summary>
    /// Paths are compared as full paths, ignoring case, and the raw bytes are returned for exact
    /// comparison later.
    /// </summary>
    private static byte[] ReadSelection(string root, string expected)
    {
        var path = Path.Combine(root, "local", "companion-public", "setup.json"); PublicSetupService.RejectLinkedPath(path);
        var bytes = File.ReadAllBytes(path); using var document = JsonDocument.Parse(bytes);
        if (!string.Equals(Path.GetFullPath(document.RootElement.GetProperty("profile").GetString() ?? ""), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Another profile is selected. Refresh Setup before changing it.");
        return bytes;
    }
    /// <summary>
    /// Compares setup.json with the expected bytes twice, before writing the temp file and again
    /// just before File.Replace, to narrow the window for a concurrent change.
    /// </summary>
    private static void CommitSelection(string root, byte[] expected, byte[] replacement)
    {
        var selection = Path.Combine(root, "local", "companion-public", "setup.json"); PublicSetupService.RejectLinkedPath(selection);
        if (!File.ReadAllBytes(selection).AsSpan().SequenceEqual(expected)) throw new InvalidOperationException("Source selection changed during the operation. No selection was replaced.");
        var temp = selection + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Write-through plus Flush(true) puts the replacement on disk before it is swapped
            // into place.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(replacement); stream.Flush(true); }
            if (!File.ReadAllBytes(selection).AsSpan().SequenceEqual(expected)) throw new InvalidOperationException("Source selection changed before commit. The new profile is retained without selection.");
            File.Replace(temp, selection, null);
        }
        // A refused or failed commit leaves no temp file behind.
        finally { File.Delete(temp); }
    }
    /// <summary>
    /// Recurses through every subfolder and runs RejectLinkedPath on each folder and file. Keys are
    /// relative paths compared without case, so two names differing only in case make Add throw.
    /// </summary>
    internal static Dictionary<string, string> Inventory(string folder)
    {
        PublicSetupService.RejectLinkedPath(folder);
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Visit(string directory)
        {
            PublicSetupService.RejectLinkedPath(directory);
            foreach (var file in Directory.EnumerateFiles(directory)) { PublicSetupService.RejectLinkedPath(file); files.Add(Path.GetRelativePath(folder, file), PublicSetupService.HashFile(file)); }
            foreach (var child in Directory.EnumerateDirectories(directory)) Visit(child);
        }
        Visit(folder);
        return files;
    }
    /// <summary>
    /// Both a count difference and any missing key or differing hash return false, so added,
    /// removed and modified files are all caught.
    /// </summary>
    private static bool SameInventory(Dictionary<string, string> a, Dictionary<string, string> b) => a.Count == b.Count && a.All(file => b.TryGetValue(file.Key, out var value) && value == file.Value);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// CreateNew makes the write fail if the file already exists, so manifests and histories are
    /// never overwritten.
    /// </summary>
    private static void WriteJson<T>(string path, T value)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        JsonSerializer.Serialize(stream, value, JsonOptions); stream.Flush(true);
    }
    private static void CheckCompatibility(SourceProfile source, SourceBuild target, Dictionary<string, string> files, string profile)
    {
        if (source.ExecutableSha256 == target.ExecutableSha256) return;
        using var oldReceipt = JsonDocument.Parse(File.ReadAllBytes(source.ReceiptPath));
        using var newReceipt = JsonDocument.Parse(File.ReadAllBytes(target.ReceiptPath));
        // An unproven compatibility identity must fail closed rather than touch a user's recoverable checkpoints.
        if (!oldReceipt.RootElement.TryGetProperty("checkpoint_schema", out var oldSchema) ||
            !newReceipt.RootElement.TryGetProperty("checkpoint_schema", out var newSchema) ||
            oldSchema.TryGetProperty("identity", out var oldCheckpointIdentity) is not true ||
            newSchema.TryGetProperty("identity", out var newCheckpointIdentity) is not true ||
            oldCheckpointIdentity.GetString() != "sots-clean-foundation-v1" ||
            newCheckpointIdentity.GetString() != oldCheckpointIdentity.GetString() ||
            !newSchema.GetProperty("reads").EnumerateArray().Any(v => v.GetInt32() == oldSchema.GetProperty("writes").GetInt32()) ||
            !oldReceipt.RootElement.TryGetProperty("save_compatibility", out var oldSave) ||
            !newReceipt.RootElement.TryGetProperty("save_compatibility", out var newSave) ||
            oldSave.GetString() != "secret-of-the-stars-usa-sram-v1" ||
            newSave.GetString() != oldSave.GetString() ||
            !oldReceipt.RootElement.TryGetProperty("execution_state_abi_sha256", out var oldAbi) ||
            !newReceipt.RootElement.TryGetProperty("execution_state_abi_sha256", out var newAbi) ||
            oldAbi.GetString() is not { Length: 64 } oldAbiDigest ||
            !oldAbiDigest.All(c => Uri.IsHexDigit(c)) || newAbi.GetString() != oldAbiDigest)
            throw new InvalidOperationException("Changed native executables require matching declared save/checkpoint compatibility. Preserve this profile and use a fresh adoption when legacy receipt metadata is missing.");
        // The set of checkpoint versions the new build declares it can read, checked against each
        // save and state file below.
        var reads = newSchema.GetProperty("reads").EnumerateArray().Select(v => v.GetInt32()).ToHashSet();
        foreach (var file in files.Keys.Where(f => Path.GetExtension(f).Equals(".sav", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(f).Equals(".state", StringComparison.OrdinalIgnoreCase)))
        {
            var bytes = File.ReadAllBytes(Path.Combine(profile, file));
            var versions = new List<int>();
            // Scans every offset for the 32-bit little-endian marker and reads the next 32 bits as
            // a version. Files shorter than 8 bytes yield nothing. Exactly one match with a
            // readable version passes; zero or two matches reject the file. Example: a 12-byte
            // file with the marker at offset 0 yields the version stored in bytes 4 to 7.
            for (var offset = 0; offset <= bytes.Length - 8; offset++)
                if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset, 4)) == 0x53544F53) versions.Add((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 4, 4)));
            if (versions.Count != 1 || !reads.Contains(versions[0]))
                throw new InvalidOperationException("Checkpoint schema is unknown or incompatible: " + file);
        }
    }
}
public sealed record SourceBuild(string ReceiptPath, string Version, string ExecutableSha256, DateTime CreatedUtc)
{
    /// <summary>
    /// Shows the version, the creation time converted to local time in short general format, and a
    /// fixed note that the build is compiled but gameplay unqualified.
    /// </summary>
    public override string ToString() => $"{Version} · {CreatedUtc.ToLocalTime():g} · compiled, gameplay unqualified";
}
/// <summary>
/// Status defaults to "compiled_unqualified", which is what UpdateCore writes because it never
/// passes a status.
/// </summary>
internal sealed record SourceProfile(string ReceiptPath, string ReceiptSha256, string RomPath, string ExecutableSha256, string RuntimePin, string Status = "compiled_unqualified");
