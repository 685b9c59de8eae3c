// PathHelper: the file-name pieces the Shell builds screenshot names and module checks from.
using System.IO;

namespace DalsaTec.Gaea;

internal static class PathHelper
{
    /// <summary>The file's name without folder and extension ("Untitled" when there is no file).</summary>
    internal static string GetFileTitle(string path) =>
        string.IsNullOrEmpty(path) ? "Untitled" : Path.GetFileNameWithoutExtension(path);

    /// <summary>The local time as a file-name part, e.g. 2026-12-18_16-05-09.</summary>
    internal static string Timestamp() => DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

    /// <summary>True when the path lies in one of the folders.</summary>
    internal static bool PathHasRoot(string path, IEnumerable<string> roots) =>
        roots.Any(root => !string.IsNullOrEmpty(root) &&
                          Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), StringComparison.OrdinalIgnoreCase));
}
