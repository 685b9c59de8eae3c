using DalsaTec.Gaea.Engine.IO;

namespace DalsaTec.Gaea.Engine;

internal static class FileHelper
{
    public static string Corrected(this string path)
    {
        // Resolution of the path is left wholly to FileService.FullPath.
        return Path.GetFullPath(path);
    }
}
