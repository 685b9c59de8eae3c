using System.IO;
using System.Runtime.CompilerServices;
using Serilog;

namespace DalsaTec.Gaea;

/// <summary>
/// Log helpers: L() names the calling method for a log line, IL() writes an action code from
/// ShellLogActions with its message.
/// </summary>
internal static class Debug
{
    /// <summary>
    /// "File.Member" of the caller, e.g. "ShellUI.UpdateUIScale".
    /// </summary>
    internal static string L([CallerMemberName] string member = "", [CallerFilePath] string file = "")
        => $"{Path.GetFileNameWithoutExtension(file)}.{member}";

    /// <summary>
    /// Logs an action code ("action-XXXXXX", optionally followed by ": detail") with the message
    /// ShellLogActions.Messages holds for it; the detail fills the message's placeholder.
    /// </summary>
    internal static void IL(string entry)
    {
        int colon = entry.IndexOf(": ", StringComparison.Ordinal);
        string code = colon < 0 ? entry : entry[..colon];
        string text = ShellLogActions.Messages.TryGetValue(code, out var message) ? message : code;
        if (colon < 0) Log.Information(text);
        else Log.Information(text.Contains('{') ? text : text + ": {Detail}", entry[(colon + 2)..]);
    }
}
