// Clean: removes the editor's old logs, autosaves and thumbnails.
using System.IO;

namespace DalsaTec.Gaea;

internal static class Clean
{
    /// <summary>Deletes the files of the folder (and of its subfolders when allSubDirs) last written more than the days ago.</summary>
    internal static void RemoveOldFiles(string folder, int days, bool allSubDirs)
    {
        if (!Directory.Exists(folder)) return;
        var cutoff = DateTime.Now.AddDays(-days);
        foreach (var file in Directory.EnumerateFiles(folder, "*", allSubDirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
        {
            if (File.GetLastWriteTime(file) >= cutoff) continue;
            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
                // A file still open (the running session's own) stays until the next start.
            }
        }
    }
}
