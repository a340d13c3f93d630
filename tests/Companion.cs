using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecretOfTheStars.Companion.Tests;

/// <summary>
/// A temporary root folder for one test, and the built program run in it the way a user runs it.
/// </summary>
public sealed class Companion : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "sots-companion-tests-" + Guid.NewGuid().ToString("N"));

    public Companion() => Directory.CreateDirectory(Root);

    public string PathOf(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());

    public string Write(string relative, string text)
    {
        string path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Runs the Companion under Mono with --root set to this folder; returns the exit code and
    /// what it printed.
    /// </summary>
    public (int ExitCode, string Output) Run(params string[] arguments)
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "SecretOfTheStars.Companion.exe");
        var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe, "--root", Root }.Concat(arguments).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Root,
        };
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(string.Join(" ", arguments)); }
        return (process.ExitCode, output + error.Result);
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); }
        catch (IOException) { }
    }
}
