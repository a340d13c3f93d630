/*
 * Exercises PublicSetupService's static helpers against files laid out under a temporary root.
 * Build fakes a finished source build whose receipt records the executable's hash, so editing the
 * executable afterwards makes that receipt stale. The compile tests replace
 * tools/build_public_foundation.py with small Python scripts to drive CompileAsync through
 * success, failure, cancellation and its lock. The last test creates a git repository in the root
 * to compare commits.
 */
using System.Diagnostics;
using System.Text.Json;
using SecretOfTheStars.Companion.Core;

namespace SecretOfTheStars.Companion.Tests;

/// <summary>
/// The rules under source setup: the ROM check, the source builds, the selection and its lock.
/// </summary>
public sealed class PublicSetupServiceTests : IDisposable
{
    private readonly Companion companion = new();

    public void Dispose() => companion.Dispose();

    /// <summary>
    /// A source build as the foundation's build script leaves it: a receipt beside build/ with the
    /// executable's hash.
    /// </summary>
    private string Build(string name, DateTime created, string folder = "source-builds")
    {
        // "native " plus the name gives each build's executable different bytes, and so a
        // different hash.
        string executable = companion.Write(Path.Combine("local", folder, name, "build", "SecretOfTheStarsSNESRecomp.exe"), "native " + name);
        companion.Write(Path.Combine("local", folder, name, "profile", "config.ini"), "[Sound]\nVolume=70\n");
        // Returns the receipt's path. created_utc uses the round-trip format, so the exact time
        // reads back for the ordering checks.
        return companion.Write(Path.Combine("local", folder, name, "source-build-receipt.json"), JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["version"] = "0.3.6",
            ["created_utc"] = created.ToString("o"),
            ["executable_sha256"] = PublicSetupService.HashFile(executable),
            ["source_revision"] = "0123456789abcdef0123456789abcdef01234567",
        }));
    }

    /// <summary>
    /// Both a 3-byte file and a larger zero-filled file must be refused with the message naming the
    /// expected ROM.
    /// </summary>
    [Theory]
    [InlineData(3)]
    [InlineData(1_572_864)]
    public void OnlyTheOwnedRomPassesItsCheck(int size)
    {
        string file = companion.PathOf("game.sfc");
        File.WriteAllBytes(file, new byte[size]);
        var refusal = Assert.Throws<InvalidOperationException>(() => PublicSetupService.ValidateRom(file));
        Assert.Contains("Choose your clean, unheadered Secret of the Stars (USA) ROM", refusal.Message);
    }

    [Fact]
    public void BuildsAreCheckedAgainstTheirReceiptsAndListedNewestFirst()
    {
        string older = Build("older", new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        string newer = Build("newer", new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc));
        string changed = Build("changed", new DateTime(2026, 7, 1, 0, 0, 0, DateTimeKind.Utc));
        // Appended after the receipt was written, so this executable's hash no longer matches its
        // receipt.
        File.AppendAllText(companion.PathOf("local", "source-builds", "changed", "build", "SecretOfTheStarsSNESRecomp.exe"), "patched");
        // This receipt is valid but sits under local/evidence instead of local/source-builds, and
        // CheckBuild must still reject it.
        string outside = Build("outside", new DateTime(2026, 8, 1, 0, 0, 0, DateTimeKind.Utc), "evidence");

        var build = PublicSetupService.CheckBuild(companion.Root, newer);
        Assert.Equal(("0.3.6", new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc)), (build.Version, build.CreatedUtc));
        Assert.Throws<InvalidOperationException>(() => PublicSetupService.CheckBuild(companion.Root, changed));
        Assert.Throws<InvalidOperationException>(() => PublicSetupService.CheckBuild(companion.Root, outside));
        // Discovery must leave out both "changed" (stale hash) and "outside" (wrong folder), even
        // though they are the newest. The two valid builds then come newest first: newer, then
        // older.
        Assert.Equal(new[] { newer, older }, PublicSetupService.DiscoverBuilds(companion.Root).Select(b => b.ReceiptPath));
    }

    [Fact]
    public void AdoptionRefusesAFileThatIsNotTheRomBeforeCreatingAnything()
    {
        string receipt = Build("build", DateTime.UtcNow);
        string rom = companion.Write("game.sfc", "not the ROM");
        // The ROM check must run before anything is created: no local/companion-public folder may
        // exist afterwards.
        Assert.Throws<InvalidOperationException>(() => PublicSetupService.AdoptBuild(companion.Root, receipt, rom));
        Assert.False(Directory.Exists(companion.PathOf("local", "companion-public")));
    }

    [Fact]
    public void ASourceProfileIsReadyOnlyWithItsReceiptExecutableAndOwnedRom()
    {
        // Sets up an adopted profile: a copy of the build's executable plus a source-profile.json
        // that records the receipt's hash and the executable's hash. Every part matches except the
        // ROM, which has the wrong contents.
        string receipt = Build("build", DateTime.UtcNow);
        string profile = companion.PathOf("local", "companion-public", "profiles", "adopted");
        Directory.CreateDirectory(profile);
        File.Copy(companion.PathOf("local", "source-builds", "build", "build", "SecretOfTheStarsSNESRecomp.exe"), Path.Combine(profile, "SecretOfTheStarsSNESRecomp.exe"));
        var build = PublicSetupService.CheckBuild(companion.Root, receipt);
        File.WriteAllText(Path.Combine(profile, "source-profile.json"), JsonSerializer.Serialize(new
        {
            ReceiptPath = receipt, ReceiptSha256 = PublicSetupService.HashFile(receipt), RomPath = companion.Write("game.sfc", "not the ROM"),
            build.ExecutableSha256, RuntimePin = "7931b53c4968d9cf3fffeabf3e7f5f21d2ecf3a0",
        }));
        Assert.Contains("not the supported ROM", ProfileService.Load(companion.Root, profile).Readiness.Message);
        // One added newline changes the receipt's hash away from the recorded ReceiptSha256, so
        // readiness must now name the receipt.
        File.AppendAllText(receipt, "\n");
        Assert.Contains("receipt", ProfileService.Load(companion.Root, profile).Readiness.Message);
    }

    [Fact]
    public void AMalformedSelectionIsAProblemAndIsLeftAsItIs()
    {
        // With no setup.json at all, there is no selection problem.
        Assert.Null(PublicSetupService.GetSelectionProblem(companion.Root));
        string setup = companion.Write(Path.Combine("local", "companion-public", "setup.json"), "{not json");
        Assert.Null(PublicSetupService.GetSelectedProfile(companion.Root));
        Assert.NotNull(PublicSetupService.GetSelectionProblem(companion.Root));
        // The malformed file must be neither rewritten nor deleted.
        Assert.Equal("{not json", File.ReadAllText(setup));
    }

    [Fact]
    public void TheSelectionLockHasOneHolderAtATime()
    {
        // While the first lock is held, a second acquire must throw an IOException. The Dispose
        // inside the lambda releases the second lock only if it was wrongly granted.
        using (PublicSetupService.AcquireSelectionLock(companion.Root))
            Assert.ThrowsAny<IOException>(() => PublicSetupService.AcquireSelectionLock(companion.Root).Dispose());
        // Once released, the lock can be taken again.
        PublicSetupService.AcquireSelectionLock(companion.Root).Dispose();
    }

    [Fact]
    public void ALinkedFolderIsRefused()
    {
        string target = companion.PathOf("target");
        Directory.CreateDirectory(target);
        string link = companion.PathOf("link");
        // Makes a symbolic link with ln. RejectLinkedPath must throw for the link and accept the
        // real folder it points to.
        Process.Start(new ProcessStartInfo("ln", $"-s \"{target}\" \"{link}\"") { UseShellExecute = false })!.WaitForExit();
        Assert.Throws<IOException>(() => PublicSetupService.RejectLinkedPath(link));
        PublicSetupService.RejectLinkedPath(target);
    }

    /// <summary>
    /// Collects reported lines. The list is locked so that concurrent Report calls cannot corrupt
    /// it.
    /// </summary>
    private sealed class Lines : IProgress<string>
    {
        public List<string> Seen { get; } = new();
        public void Report(string value) { lock (Seen) Seen.Add(value); }
    }

    [Fact]
    public async Task ACompilationRunsTheBuildScriptAndReturnsItsReceipt()
    {
        // The fake script creates the --output folder and writes the --rom argument into the
        // receipt. The ROM path below contains a space, so the receipt shows whether the argument
        // arrived in one piece.
        companion.Write(Path.Combine("tools", "build_public_foundation.py"),
            "import sys, os\nargs = sys.argv[1:]\nout = args[args.index('--output') + 1]\nos.makedirs(out)\n" +
            "open(os.path.join(out, 'source-build-receipt.json'), 'w').write(args[args.index('--rom') + 1])\nprint('built')\n");
        var lines = new Lines();
        string receipt = await PublicSetupService.CompileAsync(companion.Root, "/roms/my game.sfc", lines);
        // The receipt's folder must sit directly inside local/source-builds.
        Assert.Equal(companion.PathOf("local", "source-builds"), Path.GetDirectoryName(Path.GetDirectoryName(receipt)));
        Assert.Equal("/roms/my game.sfc", File.ReadAllText(receipt));
        Assert.Equal(new[] { "built" }, lines.Seen);
    }

    [Fact]
    public async Task AFailedCompilationReportsBothStreamsAndItsLastLines()
    {
        companion.Write(Path.Combine("tools", "build_public_foundation.py"),
            "import sys\nfor i in range(3000):\n print('out', i)\n print('err', i, file=sys.stderr)\nraise SystemExit(3)\n");
        var lines = new Lines();
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => PublicSetupService.CompileAsync(companion.Root, "game.sfc", lines));
        Assert.Equal(6000, lines.Seen.Count);
        Assert.Contains("exit code 3", failure.Message);
        Assert.Matches("(out|err) [0-9]+", failure.Message);
    }

    [Fact]
    public async Task ACancelledCompilationStopsTheScript()
    {
        companion.Write(Path.Combine("tools", "build_public_foundation.py"), "import time\nprint('started', flush=True)\ntime.sleep(120)\n");
        var watch = Stopwatch.StartNew();
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        // The script sleeps 120 seconds and the token cancels after 1. Finishing well under 30
        // seconds shows that cancelling stops the script rather than waiting for it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PublicSetupService.CompileAsync(companion.Root, "game.sfc", null, cancellation.Token));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task ARunningCompilationHoldsTheBuildLock()
    {
        companion.Write(Path.Combine("tools", "build_public_foundation.py"), "import time\ntime.sleep(2)\n");
        // Not awaited, so this script's 2-second sleep is still running when the second compile
        // starts. The second compile must fail with an IOException. The third succeeds only if the
        // first released the lock when it finished.
        Task<string> first = PublicSetupService.CompileAsync(companion.Root, "game.sfc", null);
        await Assert.ThrowsAnyAsync<IOException>(() => PublicSetupService.CompileAsync(companion.Root, "game.sfc", null));
        await first;
        await PublicSetupService.CompileAsync(companion.Root, "game.sfc", null);
    }

    [Fact]
    public void ABuildMatchesTheSourceOnlyAtItsRecordedCommit()
    {
        // Passes a user name and email on every call, so commits work without any git
        // configuration on the machine.
        void Git(string arguments)
        {
            using var git = Process.Start(new ProcessStartInfo("git", "-c user.name=test -c user.email=test@localhost " + arguments) { WorkingDirectory = companion.Root, UseShellExecute = false })!;
            git.WaitForExit();
        }
        Git("init -q");
        Git("commit -q --allow-empty -m first");
        var head = Process.Start(new ProcessStartInfo("git", "rev-parse HEAD") { WorkingDirectory = companion.Root, UseShellExecute = false, RedirectStandardOutput = true })!;
        string revision = head.StandardOutput.ReadToEnd().Trim();
        // The receipt records the current HEAD as its source_revision.
        string receipt = companion.Write("receipt.json", JsonSerializer.Serialize(new { source_revision = revision }));
        Assert.True(PublicSetupService.MatchesCurrentSource(companion.Root, receipt));
        Git("commit -q --allow-empty -m second");
        // The new commit moves HEAD away from the recorded revision, so the build no longer
        // matches.
        Assert.False(PublicSetupService.MatchesCurrentSource(companion.Root, receipt));
    }
}
