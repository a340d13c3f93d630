/*
 * Runs the built program as a separate process through Companion.Run and checks each job's exit
 * code. It also checks the JSON report or PNG files each job leaves under the temporary root.
 * Reports are read back whole with Json.
 */
using System.Text.Json;

namespace SecretOfTheStars.Companion.Tests;

/// <summary>
/// Each of the program's command-line jobs, run from its start on input made here.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty root, which
    /// Dispose deletes.
    /// </summary>
    private readonly Companion companion = new();

    public void Dispose() => companion.Dispose();

    private static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    [Fact]
    public void WindowStartWritesAPassedVisibleReport()
    {
        string report = companion.PathOf("reports", "visible.json");
        Assert.Equal(0, companion.Run("--visible-test", report).ExitCode);
        var result = Json(report);
        Assert.True(result.GetProperty("passed").GetBoolean());
        Assert.Equal("Secret of the Stars Companion", result.GetProperty("title").GetString());
    }

    [Fact]
    public void SelfTestListsTheBackendChecks()
    {
        string report = companion.PathOf("self.json");
        Assert.Equal(0, companion.Run("--self-test", report).ExitCode);
        var result = Json(report);
        Assert.True(result.GetProperty("passed").GetBoolean());
        // Check names are compared as exact strings, so rewording this check in the program breaks
        // the test.
        Assert.Contains(result.GetProperty("checks").EnumerateArray(), c => c.GetString() == "partial apply rolls back to original bytes");
    }

    [Fact]
    public void CaptureWritesTheEightPagePictures()
    {
        Assert.Equal(0, companion.Run("--capture", companion.PathOf("captures")).ExitCode);
        // Each of the eight pages must exist as a PNG of at least 1120 by 760. The Bitmap is
        // disposed at once so the file is not held open when the root is deleted.
        foreach (string page in new[] { "play", "setup", "display", "audio", "controls", "hotkeys", "enhancements", "saves" })
            using (var picture = new Bitmap(companion.PathOf("captures", page + ".png")))
                Assert.True(picture.Width >= 1120 && picture.Height >= 760);
    }

    [Fact]
    public void UiTestAppliesItsChangeToTheCopiedProfile()
    {
        // The config has CRLF line endings and a comment line. Afterwards only Volume may differ,
        // going from 70 to 50, so the UI test's edit must keep every other byte.
        string config = companion.Write(Path.Combine("local", "copy", "config.ini"), "[Sound]\r\nVolume=70\r\n; kept\r\n");
        string report = companion.PathOf("ui.json");
        Assert.Equal(0, companion.Run("--ui-test", report, "--profile", companion.PathOf("local", "copy")).ExitCode);
        Assert.True(Json(report).GetProperty("passed").GetBoolean());
        Assert.Equal("[Sound]\r\nVolume=50\r\n; kept\r\n", File.ReadAllText(config));
    }

    [Fact]
    public void PublicSelfTestWithoutRomIsValidWithoutGameCases()
    {
        string output = companion.PathOf("public");
        Assert.Equal(0, companion.Run("--public-self-test", output).ExitCode);
        var report = Json(Path.Combine(output, "report.json"));
        Assert.True(report.GetProperty("valid").GetBoolean());
        Assert.False(report.GetProperty("issuedGameCases").GetBoolean());
    }

    [Fact]
    public void LaunchTestOfAnUnreadyProfileExitsOneAndSaysWhy()
    {
        // The default profile folder exists with a config but with no game build, so the launch
        // must fail with exit code 1 and explain why in the report's error field.
        companion.Write(Path.Combine("local", "player-foundation", "config.ini"), "[Sound]\nVolume=70\n");
        string report = companion.PathOf("launch.json");
        Assert.Equal(1, companion.Run("--launch-test", "Play", "--report", report).ExitCode);
        Assert.Contains("No installed game build was found", Json(report).GetProperty("error").GetString());
    }

    [Fact]
    public void PrepareRefusesAFileThatIsNotTheRomAndAMissingRom()
    {
        string notRom = companion.Write("game.sfc", "not a ROM");
        var refused = companion.Run("--recomplauncher-prepare", "--rom", notRom);
        Assert.Equal(1, refused.ExitCode);
        // Run returns standard output before standard error, so StartsWith checks that the first
        // thing printed is the progress line.
        Assert.StartsWith("progress 0.01 Checking your ROM", refused.Output);
        Assert.Contains("not the supported ROM", refused.Output);
        // Leaving out --rom entirely is also refused with exit code 1.
        var missing = companion.Run("--recomplauncher-prepare");
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("No ROM was given", missing.Output);
    }
}
