// Sends the files of a folder to the Recycle Bin (the artifact cleanup's "safe action").
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace DalsaTec.Gaea;

internal static class SendToBin
{
    /// <summary>Sends the files in <paramref name="dir"/> older than <paramref name="days"/> days (0: all) to the Recycle Bin.</summary>
    internal static void SendDirToBin(string dir, int days, bool includeSubfolders)
    {
        if (!Directory.Exists(dir)) return;
        var cutoff = DateTime.Now.AddDays(-days);
        foreach (var file in Directory.EnumerateFiles(dir, "*", includeSubfolders ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly).ToArray())
        {
            if (days == 0 || File.GetLastWriteTime(file) < cutoff)
                FileSystem.DeleteFile(file, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }
    }
}
