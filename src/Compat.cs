namespace SecretOfTheStars.Companion;

/// <summary>
/// What net48 lacks and Polyfill does not supply: the startup helper that newer Windows Forms
/// templates generate, and TimeSpan division.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class TimeSpanCompat
{
    extension(TimeSpan)
    {
        /// <summary>
        /// The ratio of the two tick counts, as TimeSpan division gives on newer runtimes.
        /// </summary>
        public static double operator /(TimeSpan left, TimeSpan right) => (double)left.Ticks / right.Ticks;
    }
}
