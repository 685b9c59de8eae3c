// String helpers the build and terminal files call as extension methods.
namespace DalsaTec.Gaea;

internal static class TextExtensionsbuild
{
    /// <summary>The text without its ANSI colour escape sequences (ESC[31m ...), for the log.</summary>
    internal static string StripColors(this string text) =>
        System.Text.RegularExpressions.Regex.Replace(text, "\\x1b\\[[0-9;]*m", string.Empty);
}
