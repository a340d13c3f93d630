namespace SecretOfTheStars.Companion;

// Reports progress synchronously on the calling thread, so every line is handled in order
// before the build result is checked.
internal sealed class InlineProgress(Action<string> action) : IProgress<string>
{
    public void Report(string value) => action(value);
}
