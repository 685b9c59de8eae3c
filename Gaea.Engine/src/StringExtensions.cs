/// <summary>
/// String extension methods.
/// </summary>
internal static class StringExtensions
{
    /// <summary>
    /// Sanitizes a string for transport.
    /// </summary>
    public static string Sanitize(this string s)
    {
        // The result is whatever CompressToBase64 produces, not the original text.
        return IoHelpers.CompressToBase64(s);
    }
}
