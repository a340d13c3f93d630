/*
 * Immutable data types shared by the core and its callers: launch requests, apply results, save
 * listings and a profile snapshot. The snapshot's members can only be set inside this assembly, so
 * outside code can read one but not fill it in.
 */
namespace SecretOfTheStars.Companion.Core;

public sealed record HotkeyBinding(string Keyboard, string Controller);

public sealed record ReadinessInfo(bool Ready, string Message);

public sealed record SaveEntry(
    string Label,
    string Path,
    DateTime LastWriteTimeUtc,
    long Size)
{
    /// <summary>
    /// The hash is not a constructor parameter, so it has to be set with an object initializer or a
    /// with-expression.
    /// </summary>
    internal string Sha256 { get; init; } = "";
}

public sealed record LaunchRequest(LaunchMode Mode, string? SavePath = null);

public sealed record ApplyResult(
    bool Success,
    string Message,
    ProfileSnapshot? Snapshot = null,
    string? BackupDirectory = null);

public sealed class ProfileSnapshot
{
    public string RootDirectory { get; internal init; } = "";
    public string ProfileDirectory { get; internal init; } = "";
    public GameSettings Settings { get; internal init; } = new();
    internal GameSettings OriginalSettings { get; init; } = new();
    internal IReadOnlyDictionary<string, FileIdentity> Files { get; init; } = new Dictionary<string, FileIdentity>();
    /// <summary>
    /// A snapshot reports not ready until loading code assigns a real readiness.
    /// </summary>
    public ReadinessInfo Readiness { get; internal init; } = new(false, "Not loaded.");
    public IReadOnlyList<SaveEntry> Saves { get; internal init; } = Array.Empty<SaveEntry>();
}

internal sealed record FileIdentity(string Path, bool Exists, string Sha256, byte[]? Bytes);
