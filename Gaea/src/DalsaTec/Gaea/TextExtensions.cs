// Small string and number helpers the editor's files call as extension methods.
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea;

internal static class TextExtensions
{
    /// <summary>Equal, ignoring case.</summary>
    internal static bool IsSameAs(this string text, string other) =>
        string.Equals(text, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>The text with the user's account name taken out, for logs and reports.</summary>
    internal static string Scrub(this string text) =>
        string.IsNullOrEmpty(text) || string.IsNullOrEmpty(Environment.UserName)
            ? text
            : text.Replace(Environment.UserName, "<user>", StringComparison.OrdinalIgnoreCase);

    internal static string HideUsernameInPath(this string path) => path.Scrub();

    /// <summary>The text without its web links (http and https addresses), for the log.</summary>
    internal static string RemoveHyperlinks(this string text) =>
        System.Text.RegularExpressions.Regex.Replace(text, @"https?://\S+", string.Empty);

    /// <summary>The text in double quotes, as one command-line argument.</summary>
    internal static string Surround(this string text) => $"\"{text}\"";

    /// <summary>The text in double quotes when it holds white space, else as it is.</summary>
    internal static string QuoteIfNeeded(this string text) => text.Any(char.IsWhiteSpace) ? text.Surround() : text;

    /// <summary>A run of random lowercase letters and digits of the given length.</summary>
    internal static string RandomChars(this int length)
    {
        const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
        return new string(Enumerable.Range(0, length).Select(_ => chars[Random.Shared.Next(chars.Length)]).ToArray());
    }

    /// <summary>True when the text contains the search text, ignoring case.</summary>
    internal static bool IsSearchMatch(this string text, string search) =>
        text != null && search != null && text.Contains(search, StringComparison.OrdinalIgnoreCase);

    /// <summary>The number the text holds (invariant culture), or null when it holds none.</summary>
    internal static float? ToFloat(this string text) =>
        float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;

    internal static float? AsFloat(this string text) => text.ToFloat();

    /// <summary>The text on one line (line breaks become spaces), for logs.</summary>
    internal static string ToOneLine(this string text) => text?.ReplaceLineEndings(" ");

    /// <summary>Deletes the file at the path when it exists.</summary>
    internal static void DeleteFile(this string path)
    {
        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
    }

    /// <summary>A square resolution of the given edge length.</summary>
    internal static Resolution ToRes(this int edge) => new(edge);
}
