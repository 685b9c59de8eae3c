using Serilog;

/// <summary>
/// Formats and logs exceptions and long texts for the log, with user paths sanitized.
/// </summary>
internal static class ExceptionFormatter
{
    internal static string Format(Exception ex) => StringExtensions.Sanitize(ex.ToString());

    /// <summary>Logs the exception as an error under the message.</summary>
    internal static void Format(Exception ex, string message) => Log.Error("{Message}: {Exception}", message, Format(ex));

    internal static string Format(string text, int maxLength) => Truncate(text, maxLength);

    internal static void Report(Exception ex, string message) => Format(ex, message);

    /// <summary>True when more than the given number of seconds has passed since the time.</summary>
    internal static bool IsExpired(DateTime since, double seconds) => (DateTime.Now - since).TotalSeconds > seconds;

    internal static string Truncate(string text, int maxLength) =>
        text == null || text.Length <= maxLength ? text : text[..maxLength];
}
