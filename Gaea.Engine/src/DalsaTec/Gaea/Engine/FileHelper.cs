using DalsaTec.Gaea.Engine.IO;

namespace DalsaTec.Gaea.Engine;

internal static class FileHelper
{
    public static string Corrected(this string path)
    {
        // Resolution of the path is left wholly to FileService.FullPath.
        return Path.GetFullPath(path);
    }

    /// <summary>Reads a heightmap file: enforceLinear reads it as colour channels, enforceLinearGamma linearizes it.</summary>
    public static Map LoadMap(string path, bool enforceLinear, bool enforceLinearGamma) => FileUtils.LoadHeightmap(path, enforceLinear, enforceLinearGamma);
}
