/*
 * Checks a ROM by size and SHA-256, finds source builds by their receipts, and turns a build into
 * a new profile folder whose path is recorded in setup.json. BuildAsync runs the whole path:
 * ValidateRom, then CompileAsync runs a Python script into a new folder under local/source-builds,
 * then AdoptBuild checks that build again, copies and re-hashes its files into a new profile,
 * writes source-profile.json, and replaces setup.json while holding the selection lock. The
 * selection readers and DiscoverBuilds turn unusable files into a problem message or a skipped
 * build. Paths are kept inside their folders with RequireInside, and RejectLinkedPath refuses
 * reparse points before files are read or written.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace SecretOfTheStars.Companion.Core;

/// <summary>
/// Source setup from the player's own ROM: the ROM check, the local source builds, adopting a
/// build into a new isolated profile, and the selection in local/companion-public/setup.json.
/// </summary>
public static class PublicSetupService
{
    /// <summary>
    /// 1,572,864 bytes is 1536 × 1024.
    /// </summary>
    private const long RomSize = 1_572_864;
    private const string RomSha256 = "7da4a3cfa5de4bb4722a6e2a42c26aae322b5e668f1645d8c870fb99e6080600";
    private const string RomAdvice = "Choose your clean, unheadered Secret of the Stars (USA) ROM.";
    private const string Executable = "SecretOfTheStarsSNESRecomp.exe";
    private const string ReceiptName = "source-build-receipt.json";

    /// <summary>
    /// Lowercase hexadecimal SHA-256 of the file's bytes.
    /// </summary>
    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // The hex is lowercase because ValidateRom compares it with RomSha256 by exact string
        // inequality. CheckBuild's comparison ignores case.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Accepts only the clean, unheadered USA release, checked by size and SHA-256, and returns
    /// its full path.
    /// </summary>
    public static string ValidateRom(string path)
    {
        // A blank choice throws InvalidOperationException and a missing file throws IOException,
        // so callers can tell the two cases apart.
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("No ROM was chosen. " + RomAdvice);
        string full = Path.GetFullPath(path);
        if (!File.Exists(full)) throw new IOException("The ROM file was not found. " + RomAdvice);
        // The || short-circuits, so a file of the wrong size is rejected without being hashed.
        if (new FileInfo(full).Length != RomSize || HashFile(full) != RomSha256)
            throw new InvalidOperationException("This file is not the supported ROM. " + RomAdvice);
        return full;
    }

    /// <summary>
    /// Returns the full path when it lies strictly inside parent, ignoring case.
    /// </summary>
    public static string RequireInside(string path, string parent)
    {
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        // Trimming the separator and then appending one keeps sibling folders out. With parent
        // C:\r\profiles, the container is "C:\r\profiles\", so C:\r\profiles2\a fails the prefix
        // test, and so does C:\r\profiles itself.
        string container = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(container, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{full} is not inside {container}.");
        return full;
    }

    /// <summary>
    /// An existing path that is a symbolic link or junction is refused.
    /// </summary>
    public static void RejectLinkedPath(string path)
    {
        // Existence is tested first because GetAttributes throws on a missing path. A path that
        // does not exist passes.
        if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Linked paths are not used: " + path);
    }

    /// <summary>
    /// A new folder's name: the UTC time and eight random hexadecimal digits.
    /// </summary>
    internal static string NewFolderName() => $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}";

    public static bool IsSourceProfile(string directory) => File.Exists(Path.Combine(directory, "source-profile.json"));

    internal static SourceProfile ReadProfile(string directory)
    {
        string manifest = Path.Combine(directory, "source-profile.json");
        RejectLinkedPath(manifest);
        // A manifest holding the JSON literal null deserializes to null and is reported as empty.
        return JsonSerializer.Deserialize<SourceProfile>(File.ReadAllBytes(manifest)) ?? throw new InvalidOperationException("The source profile manifest is empty.");
    }

    /// <summary>
    /// Each call parses setup.json again.
    /// </summary>
    public static string? GetSelectedProfile(string root) => ReadSelection(root).Profile;

    public static string? GetSelectionProblem(string root) => ReadSelection(root).Problem;

    /// <summary>
    /// A missing setup.json is no selection and no problem. Anything unusable is no selection with
    /// a problem, and the file is left as it is.
    /// </summary>
    private static (string? Profile, string? Problem) ReadSelection(string root)
    {
        string setup = Path.Combine(root, "local", "companion-public", "setup.json");
        if (!File.Exists(setup)) return (null, null);
        try
        {
            RejectLinkedPath(setup);
            using var document = JsonDocument.Parse(File.ReadAllBytes(setup));
            // A missing "profile" key throws KeyNotFoundException. A non-string value throws
            // InvalidOperationException, and a null value becomes "", which GetFullPath rejects
            // with ArgumentException. A path outside profiles fails RequireInside. The filter
            // below catches all of these.
            string profile = RequireInside(document.RootElement.GetProperty("profile").GetString() ?? "", Path.Combine(root, "local", "companion-public", "profiles"));
            return Directory.Exists(profile) ? (profile, null) : (null, "The selected profile folder is missing: " + profile + ". Choose a build on Setup.");
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException or KeyNotFoundException or ArgumentException)
        {
            return (null, "The saved profile selection could not be used: " + exception.Message + " Choose a build on Setup.");
        }
    }

    /// <summary>
    /// Held while the selection is read and replaced; a second holder gets an IOException.
    /// </summary>
    public static FileStream AcquireSelectionLock(string root)
    {
        string folder = Path.Combine(root, "local", "companion-public");
        RejectLinkedPath(folder);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "selection.lock");
        RejectLinkedPath(path);
        // FileShare.None makes the open handle exclusive, and disposing the stream releases it.
        // The lock file itself is left on disk.
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Valid builds under local/source-builds, newest first.
    /// </summary>
    public static IReadOnlyList<SourceBuild> DiscoverBuilds(string root)
    {
        string folder = Path.Combine(root, "local", "source-builds");
        if (!Directory.Exists(folder)) return Array.Empty<SourceBuild>();
        var builds = new List<SourceBuild>();
        foreach (string directory in Directory.EnumerateDirectories(folder))
        {
            string receipt = Path.Combine(directory, ReceiptName);
            // A folder without a receipt is skipped without a message.
            if (!File.Exists(receipt)) continue;
            try { builds.Add(CheckBuild(root, receipt)); }
            catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException or KeyNotFoundException or FormatException) { }
        }
        // Builds are ordered by the receipt's created_utc, not by folder time.
        return builds.OrderByDescending(b => b.CreatedUtc).ToArray();
    }

    /// <summary>
    /// The receipt must lie inside local/source-builds, and build/SecretOfTheStarsSNESRecomp.exe
    /// beside it must have the hash the receipt records.
    /// </summary>
    public static SourceBuild CheckBuild(string root, string receiptPath)
    {
        // A receipt outside local/source-builds throws InvalidOperationException here.
        string receipt = RequireInside(receiptPath, Path.Combine(root, "local", "source-builds"));
        RejectLinkedPath(receipt);
        using var document = JsonDocument.Parse(File.ReadAllBytes(receipt));
        var fields = document.RootElement;
        string version = fields.GetProperty("version").GetString() ?? "";
        // The version must parse as System.Version. For example, "1.2" passes and "v1" does not.
        if (!Version.TryParse(version, out _)) throw new InvalidOperationException("The build receipt has no valid version: " + receipt);
        // The executable's location comes from the receipt's folder, not from anything the receipt
        // says.
        string executable = Path.Combine(Path.GetDirectoryName(receipt)!, "build", Executable);
        RejectLinkedPath(executable);
        // A missing executable is not opened, so it ends in the same mismatch error as a changed
        // one.
        string hash = File.Exists(executable) ? HashFile(executable) : "";
        if (!string.Equals(hash, fields.GetProperty("executable_sha256").GetString(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The build's executable is missing or does not match its receipt: " + receipt);
        return new SourceBuild(receipt, version, hash, fields.GetProperty("created_utc").GetDateTimeOffset().UtcDateTime);
    }

    /// <summary>
    /// True when the receipt's source_revision is the root's current git commit.
    /// </summary>
    public static bool MatchesCurrentSource(string root, string receiptPath)
    {
        try
        {
            string? revision;
            // The receipt is parsed in its own using block, so the document is released before git
            // starts.
            using (var document = JsonDocument.Parse(File.ReadAllBytes(receiptPath)))
                revision = document.RootElement.GetProperty("source_revision").GetString();
            var git = new ProcessStartInfo("git") { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            git.ArgumentList.Add("rev-parse");
            git.ArgumentList.Add("HEAD");
            // If git cannot be started, Process.Start throws Win32Exception, which the filter
            // below turns into false.
            using var process = Process.Start(git) ?? throw new IOException("git did not start.");
            // Stderr is drained asynchronously while stdout is read, so neither pipe can fill up
            // and stall git.
            var error = process.StandardError.ReadToEndAsync();
            string head = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            error.GetAwaiter().GetResult();
            // A match needs exit code 0 and a non-empty revision, and the commit ids are compared
            // ignoring case.
            return process.ExitCode == 0 && !string.IsNullOrEmpty(revision) && string.Equals(head, revision, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException or KeyNotFoundException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Creates a new profile with the build's executable and settings files and an empty saves
    /// folder, verifies every copy, then selects it. Returns the profile folder.
    /// </summary>
    public static string AdoptBuild(string root, string receiptPath, string rom)
    {
        // The full ROM path returned here is what the manifest records.
        rom = ValidateRom(rom);
        // The build is checked again here, so the executable is re-hashed at adoption time.
        var build = CheckBuild(root, receiptPath);
        // Recording the receipt's hash ties the profile to those exact receipt bytes.
        string receiptSha256 = HashFile(build.ReceiptPath);
        string buildFolder = Path.GetDirectoryName(build.ReceiptPath)!;
        string profiles = Path.Combine(root, "local", "companion-public", "profiles");
        RejectLinkedPath(Path.GetDirectoryName(profiles)!);
        RejectLinkedPath(profiles);
        string profile = Path.Combine(profiles, NewFolderName());
        // This one call creates the new profile folder and its empty saves folder.
        Directory.CreateDirectory(Path.Combine(profile, "saves"));
        void Copy(string source, string target, string sha256)
        {
            RejectLinkedPath(source);
            // Overwrite is false, so an existing target throws IOException. Each copy is then
            // re-hashed against the expected value.
            File.Copy(source, target, false);
            if (HashFile(target) != sha256) throw new IOException("A copied build file did not verify: " + target);
        }
        Copy(Path.Combine(buildFolder, "build", Executable), Path.Combine(profile, Executable), build.ExecutableSha256);
        foreach (string name in new[] { "config.ini", "foundation.ini", "keybinds.ini" })
        {
            string source = Path.Combine(buildFolder, "profile", name);
            // The settings files are optional. Their expected hash is taken from the source just
            // before copying, so the check only shows the copy matches its source.
            if (File.Exists(source)) Copy(source, Path.Combine(profile, name), HashFile(source));
        }
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new SourceProfile(build.ReceiptPath, receiptSha256, rom, build.ExecutableSha256, "7931b53c4968d9cf3fffeabf3e7f5f21d2ecf3a0"));
        string manifestPath = Path.Combine(profile, "source-profile.json");
        // CreateNew throws if a manifest is already there.
        using (var stream = new FileStream(manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(manifest, 0, manifest.Length);
        if (!File.ReadAllBytes(manifestPath).AsSpan().SequenceEqual(manifest)) throw new IOException("The source profile manifest did not verify.");
        // If another holder has the lock, the IOException propagates, and the new profile exists
        // but is not selected.
        using (AcquireSelectionLock(root))
        {
            string setup = Path.Combine(root, "local", "companion-public", "setup.json");
            RejectLinkedPath(setup);
            // The temp file sits beside setup.json, so Replace or Move stays on the same volume.
            // The GUID keeps concurrent temp names apart.
            string temp = setup + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The anonymous object serializes as {"profile": "..."}, the key ReadSelection
                // looks up.
                File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(new { profile }));
                if (File.Exists(setup)) File.Replace(temp, setup, null);
                else File.Move(temp, setup);
            }
            finally { File.Delete(temp); }
        }
        return profile;
    }

    /// <summary>
    /// Runs the foundation's build script on the ROM into a new folder under local/source-builds
    /// and returns its receipt. Every output line goes to progress; cancelling stops the script's
    /// whole process tree.
    /// </summary>
    public static async Task<string> CompileAsync(string root, string rom, IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        // This check runs before any folder is created.
        cancellationToken.ThrowIfCancellationRequested();
        string builds = Path.Combine(root, "local", "source-builds");
        RejectLinkedPath(builds);
        Directory.CreateDirectory(builds);
        // Only the path is chosen here. The script is given it as --output.
        string output = Path.Combine(builds, NewFolderName());
        // This is held until the method returns, after the script has exited.
        using var buildLock = ProfileUpdateService.AcquireBuildLock(root);
        var info = new ProcessStartInfo("python") { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        // ArgumentList quotes each argument separately, so paths with spaces stay whole.
        foreach (string argument in new[] { Path.Combine(root, "tools", "build_public_foundation.py"), "--rom", rom, "--output", output })
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new IOException("The build script did not start.");
        // This keeps the last 12 output lines for the failure message.
        var last = new Queue<string>();
        async Task Read(StreamReader reader)
        {
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                progress?.Report(line);
                // Both readers run at once and share the queue, hence the lock. Progress may
                // therefore be reported from two threads.
                lock (last) { last.Enqueue(line); if (last.Count > 12) last.Dequeue(); }
            }
        }
        // Kill(true) ends the whole process tree. Its errors, such as the process having already
        // exited, are ignored. Disposing the registration after the wait stops a late cancellation
        // from killing anything.
        using (cancellationToken.Register(() => { try { process.Kill(true); } catch (Exception exception) when (exception is InvalidOperationException or AggregateException or System.ComponentModel.Win32Exception) { } }))
        {
            // Both streams are read to their end before the exit is awaited.
            await Task.WhenAll(Read(process.StandardOutput), Read(process.StandardError)).ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);
        }
        // Cancellation is checked before the exit code, so a killed script surfaces as
        // OperationCanceledException rather than a build failure.
        cancellationToken.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"The source build failed with exit code {process.ExitCode}.{Environment.NewLine}{string.Join(Environment.NewLine, last)}");
        // The receipt is not checked here. AdoptBuild checks it through CheckBuild.
        return Path.Combine(output, ReceiptName);
    }

    /// <summary>
    /// Checks the ROM, compiles, and adopts the new build; returns the selected profile.
    /// </summary>
    public static async Task<string> BuildAsync(string root, string rom, IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        // Validating first means a wrong ROM fails before the script starts. AdoptBuild validates
        // it again.
        rom = ValidateRom(rom);
        string receipt = await CompileAsync(root, rom, progress, cancellationToken).ConfigureAwait(false);
        return AdoptBuild(root, receipt, rom);
    }
}
