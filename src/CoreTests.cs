using System.Text.Json;
using SecretOfTheStars.Companion.Core;

namespace SecretOfTheStars.Companion;

/// <summary>
/// The --self-test mode: runs the backend self-tests, which throw on the first failure, and
/// reports the checks that passed.
/// </summary>
internal static class CoreTests
{
    public static int Run(string root, string report)
    {
        var checks = BackendSelfTests.Run();
        File.WriteAllText(report, JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
        return 0;
    }
}
