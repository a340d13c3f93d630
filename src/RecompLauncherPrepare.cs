/*
 * Console setup step that validates a ROM and reuses the selected profile if it is ready, current
 * and built from that same ROM. Otherwise it reuses a build matching the current source, or
 * compiles one, and selects a profile for it. Along the way it prints "progress <fraction> <text>"
 * lines. Run returns 0 on success and 1 after printing a message, and any exception inside it
 * becomes that failure. A previous ready profile for the same ROM is updated to keep its saves;
 * every other case adopts a new profile.
 */
using System.Diagnostics;
using System.Text.Json;
using SecretOfTheStars.Companion.Core;

namespace SecretOfTheStars.Companion;

/// <summary>Source-build setup phase that reports progress on the console.</summary>
internal static class RecompLauncherPrepare
{
    /// <summary>
    /// Each name must resolve on PATH before a compile starts. The check is skipped when a matching
    /// build already exists.
    /// </summary>
    private static readonly string[] Tools =
    [
        "git", "python", "cargo", "cmake", "ninja", "clang"
    ];
    // Expected time is a progress estimate only; the build is never stopped
    // on a timer.
    private static readonly TimeSpan Expected = TimeSpan.FromMinutes(30);

    public static int Run(string root, string? rom)
    {
        try
        {
            Report(.01, "Checking your ROM");
            if (string.IsNullOrWhiteSpace(rom)) return Fail("No ROM was given. Choose your clean, unheadered Secret of the Stars (USA) ROM.");
            rom = PublicSetupService.ValidateRom(rom);
            // Counts as already built only when the selected profile is ready, its receipt matches
            // the current source, and its recorded ROM path equals this ROM.
            var current = Current(root);
            if (current is not null && SameRom(current, rom))
            {
                Report(1, "Already built");
                return 0;
            }

            var selected = PublicSetupService.GetSelectedProfile(root);
            // previous falls back to the selected profile when it is ready but no longer current,
            // so Select can still carry its saves forward.
            var previous = current
                ?? (selected is null ? null : TryLoad(root, selected));
            // Only a discovered build whose receipt matches the current source is reused.
            var build = PublicSetupService.DiscoverBuilds(root).FirstOrDefault(b => PublicSetupService.MatchesCurrentSource(root, b.ReceiptPath));
            string receipt;
            if (build is not null)
            {
                Report(.9, "Using the build already in this folder");
                receipt = build.ReceiptPath;
            }
            else
            {
                var missing = Tools.Where(tool => FindOnPath(tool) is null).ToArray();
                if (missing.Length > 0)
                    return Fail($"Missing build tools: {string.Join(", ", missing)}. Install Git, Python 3.11+, Rust (rustup), CMake, Ninja and LLVM Clang, add them to PATH, then run setup again. See BUILDING.md.");
                Report(.03, "Building the game from your ROM. This takes 15 to 30 minutes the first time.");
                var started = Stopwatch.StartNew();
                var progress = new InlineProgress(line =>
                {
                    // Elapsed time over the 30-minute estimate maps to a fraction from 0.03 up to
                    // a cap of 0.93. After 15 minutes, for example, the fraction is 0.03 + 0.9 ×
                    // 0.5 = 0.48. Lines longer than 110 characters are cut and end with "...".
                    Report(Math.Min(.93, .03 + (.9 * Math.Min(1.0, started.Elapsed / Expected))), line.Length > 110 ? line[..110] + "..." : line);
                });
                receipt = PublicSetupService.CompileAsync(root, rom, progress).GetAwaiter().GetResult();
            }

            Report(.95, "Selecting the new build");
            var profile = Select(root, receipt, rom, previous);
            Report(1, "Ready: " + Path.GetFileName(profile));
            return 0;
        }
        catch (Exception exception)
        {
            return Fail(exception.Message);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the selection is missing, unreadable, not ready, or
    /// built from other source.
    /// </summary>
    private static ProfileSnapshot? Current(string root)
    {
        var selected = PublicSetupService.GetSelectedProfile(root);
        if (selected is null) return null;
        try
        {
            var snapshot = ProfileService.Load(root, selected);
            if (!snapshot.Readiness.Ready) return null;
            // A profile whose receipt no longer matches the current source
            // is not treated as current.
            var profile = PublicSetupService.ReadProfile(selected);
            return PublicSetupService.MatchesCurrentSource(root, profile.ReceiptPath) ? snapshot : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The profile's recorded ROM path is made full, while rom is compared as given, ignoring case.
    /// </summary>
    private static bool SameRom(ProfileSnapshot snapshot, string rom)
        => string.Equals(Path.GetFullPath(PublicSetupService.ReadProfile(snapshot.ProfileDirectory).RomPath), rom, StringComparison.OrdinalIgnoreCase);

    private static string Select(string root, string receipt, string rom, ProfileSnapshot? previous)
    {
        // If the update fails with an I/O or state error, the message is printed and a fresh
        // profile is adopted instead. The old profile stays on disk.
        if (previous is not null && SameRom(previous, rom))
            try { return ProfileUpdateService.Update(previous, receipt); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                Console.WriteLine("Saves were not carried over (" + ex.Message + "). The previous profile stays in local/companion-public/profiles.");
            }
        return PublicSetupService.AdoptBuild(root, receipt, rom);
    }

    private static ProfileSnapshot? TryLoad(string root, string profile)
    {
        try
        {
            var snapshot = ProfileService.Load(root, profile);
            return snapshot.Readiness.Ready ? snapshot : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
            return null;
        }
    }

    private static string? FindOnPath(string tool)
    {
        var variable = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Each PATH entry is tried with .exe, .cmd, .bat and no suffix, in that order. Surrounding
        // quotes are removed, and entries that form invalid paths are skipped.
        foreach (var directory in variable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        foreach (var suffix in new[] { ".exe", ".cmd", ".bat", "" })
        {
            try
            {
                var candidate = Path.Combine(directory.Trim('"'), tool + suffix);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// The fraction is printed with two decimals in invariant culture, and line breaks in the text
    /// become spaces, keeping each report on one line.
    /// </summary>
    private static void Report(double fraction, string text)
        => Console.WriteLine("progress " + fraction.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + text.Replace('\r', ' ').Replace('\n', ' '));

    private static int Fail(string message)
    {
        Console.WriteLine(message);
        return 1;
    }
}
