/*
 * Calls ProfileService directly, without a separate process, on files under a temporary root.
 * Profile writes a config.ini into local/copy and returns that folder. Tree fingerprints every
 * file in a folder, so a refused apply can be shown to leave the folder unchanged. Changes always
 * go through Load, then ApplyCore with edited settings. The written config.ini is then compared as
 * exact text.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SecretOfTheStars.Companion.Core;

namespace SecretOfTheStars.Companion.Tests;

/// <summary>
/// The rules under loading, applying and launching a profile.
/// </summary>
public sealed class ProfileServiceTests : IDisposable
{
    private readonly Companion companion = new();

    public void Dispose() => companion.Dispose();

    private string Profile(string config)
    {
        companion.Write(Path.Combine("local", "copy", "config.ini"), config);
        return companion.PathOf("local", "copy");
    }

    /// <summary>
    /// Keys are full paths and values are Base64 SHA-256 hashes of the contents, so comparing two
    /// trees catches any added, removed or changed file.
    /// </summary>
    private static Dictionary<string, string> Tree(string folder) => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
        .ToDictionary(p => p, p => Convert.ToBase64String(SHA256.Create().ComputeHash(File.ReadAllBytes(p))));

    /// <summary>
    /// Each row gives the receipt's version, the setting to change, and the version the refusal
    /// must name. For example, with 0.2.5 and Map, a Map hotkey binding is set and the message must
    /// contain 0.2.6.
    /// </summary>
    [Theory]
    [InlineData("0.1.9", "XpMultiplierPercent", "0.2.0")]
    [InlineData("0.1.9", "MovementBoost", "0.2.0")]
    [InlineData("0.2.5", "NavigationMap", "0.2.6")]
    [InlineData("0.2.5", "Map", "0.2.6")]
    [InlineData("0.3.9", "JournalPossession", "0.4.0")]
    public void AChangeAboveTheNativeVersionRefusesNamingItAndWritesNothing(string version, string setting, string needed)
    {
        string profile = Profile("[Sound]\nVolume=70\n");
        companion.Write(Path.Combine("local", "evidence", "build-receipt.json"), JsonSerializer.Serialize(new { version }));
        var snapshot = ProfileService.Load(companion.Root, profile);
        var settings = snapshot.Settings.DeepCopy();
        // Volume changes in every case as well. A refusal must therefore block the whole apply,
        // not just the one setting that is too new.
        settings.Volume = 60;
        switch (setting)
        {
            case "XpMultiplierPercent": settings.XpMultiplierPercent = 200; break;
            case "NavigationMap": settings.NavigationMap = false; break;
            case "JournalPossession": settings.JournalPossession = false; break;
            // The hotkey rows (MovementBoost, Map) land here and bind that action to Ctrl+Q on the
            // keyboard and None on the controller.
            default: settings.HotkeyBindings[setting] = new HotkeyBinding("Ctrl+Q", "None"); break;
        }
        var before = Tree(profile);
        var result = ProfileService.ApplyCore(snapshot, settings, () => false);
        Assert.False(result.Success);
        Assert.Contains(needed, result.Message);
        Assert.Equal(before, Tree(profile));
    }

    /// <summary>
    /// In the empty config, Map gets its defaults M and Back+L3. When MovementBoost holds m and
    /// Journal holds L3+Back, both defaults count as taken, so the comparison ignores letter case
    /// and the order of buttons in a combination. An explicit Map=M is kept even though
    /// MovementBoost also uses M, while its missing controller binding still gets Back+L3.
    /// </summary>
    [Theory]
    [InlineData("", "M", "Back+L3")]
    [InlineData("[KeyMap]\nMovementBoost=m\n[GamepadMap]\nJournal=L3+Back\n", "None", "None")]
    [InlineData("[KeyMap]\nMap=M\nMovementBoost=M\n", "M", "Back+L3")]
    public void AMissingMapBindingTakesItsDefaultOnlyWhenItIsFree(string config, string keyboard, string controller)
    {
        var snapshot = ProfileService.Load(companion.Root, Profile(config));
        Assert.Equal(new HotkeyBinding(keyboard, controller), snapshot.Settings.HotkeyBindings["Map"]);
    }

    [Fact]
    public void TurningPlayerOnesGamepadOffReturnsItsSourceToTheKeyboard()
    {
        string profile = Profile("[Controller]\nSourceP1=2\nSourceP2=2\n[GamepadMap]\nEnableGamepad1=1\nEnableGamepad2=1\n");
        var snapshot = ProfileService.Load(companion.Root, profile);
        // The with-expression copies every other setting unchanged. Only player one's SourceP1
        // goes from 2 to 1 and EnableGamepad1 from 1 to 0; player two's lines stay as they were.
        var result = ProfileService.ApplyCore(snapshot, snapshot.Settings with { EnableGamepad = false }, () => false);
        Assert.True(result.Success, result.Message);
        Assert.Equal("[Controller]\nSourceP1=1\nSourceP2=2\n[GamepadMap]\nEnableGamepad1=0\nEnableGamepad2=1\n", File.ReadAllText(Path.Combine(profile, "config.ini")));
        Assert.False(result.Snapshot!.Settings.EnableGamepad);
    }

    [Fact]
    public void AnEmptyValueKeepsItsCommentAndUtf8TextStaysUtf8()
    {
        // Renderer holds only spaces and a comment, so it loads as an empty string. On apply, the
        // new value is inserted before the kept spacing and comment. Non-ASCII text must read back
        // unchanged.
        string profile = Profile("[Graphics]\nRenderer=  ; pick one\nDisplayAspect=café\n");
        var snapshot = ProfileService.Load(companion.Root, profile);
        Assert.Equal("", snapshot.Settings.Renderer);
        Assert.Equal("café", snapshot.Settings.DisplayAspect);
        var result = ProfileService.ApplyCore(snapshot, snapshot.Settings with { Renderer = "software", DisplayAspect = "4:3 naïve" }, () => false);
        Assert.True(result.Success, result.Message);
        Assert.Equal("[Graphics]\nRenderer=software  ; pick one\nDisplayAspect=4:3 naïve\n", File.ReadAllText(Path.Combine(profile, "config.ini")));
    }

    [Fact]
    public void LoadingAMissingProfileGivesDefaultsAndCreatesNothing()
    {
        // With no profile argument, Load uses local/player-foundation. The root must still be
        // empty afterwards, so Load writes nothing.
        var snapshot = ProfileService.Load(companion.Root);
        Assert.False(snapshot.Readiness.Ready);
        Assert.Equal(companion.PathOf("local", "player-foundation"), snapshot.ProfileDirectory);
        Assert.Equal(70, snapshot.Settings.Volume);
        Assert.Empty(Directory.EnumerateFileSystemEntries(companion.Root));
    }

    [Fact]
    public void LaunchingAProfileThatIsNotReadyIsRefused()
    {
        var snapshot = ProfileService.Load(companion.Root, Profile("[Sound]\nVolume=70\n"));
        // The exception's message must equal the readiness message exactly.
        var refusal = Assert.Throws<InvalidOperationException>(() => ProfileService.BuildLaunch(snapshot, new LaunchRequest(LaunchMode.Play)));
        Assert.Equal(snapshot.Readiness.Message, refusal.Message);
    }

    [Fact]
    public void AnOwnerInstallationIsReadyOnlyWithItsOwnedRom()
    {
        // The receipt names a ROM file that exists but has the wrong contents, and a helper script
        // is present. Readiness must still fail and name the ROM as the reason.
        string rom = companion.Write("game.sfc", "not the ROM");
        companion.Write(Path.Combine("tools", "Start-Foundation.ps1"), "# helper");
        companion.Write(Path.Combine("local", "evidence", "build-receipt.json"), JsonSerializer.Serialize(new { version = "0.3.6", rom }));
        var readiness = ProfileService.Load(companion.Root, Profile("")).Readiness;
        Assert.False(readiness.Ready);
        Assert.Contains("not the supported ROM", readiness.Message);
    }
}
