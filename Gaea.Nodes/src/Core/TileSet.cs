/* The set of tile files a TileInput node reads: found from one sample file, named by x/y coordinates (x01_y02) or by a running index (tile_5). */
using System.Text.RegularExpressions;

namespace DalsaTec.Gaea.Nodes;

internal static class TileSet
{
    private static readonly Regex XPattern = new(@"[xX]\d+"), YPattern = new(@"[yY]\d+"), IndexPattern = new(@"\d+$");

    internal static string[]? Files;
    internal static string BaseName = "", Extension = "", NameFormat = "", XToken = "", YToken = "";
    internal static bool UsesIndex;
    internal static int MinX, MaxX, MinY, MaxY, XRange, YRange;

    internal static void Reset()
    {
        Files = null;
        BaseName = Extension = NameFormat = XToken = YToken = "";
        UsesIndex = false;
        MinX = MaxX = MinY = MaxY = XRange = YRange = 0;
    }

    internal static bool IsIndexed(string file)
    {
        var name = Path.GetFileNameWithoutExtension(file);
        return !XPattern.IsMatch(name) && IndexPattern.IsMatch(name);
    }

    /// <summary>Every file beside the sample with its extension and its name with the numbers changed.</summary>
    internal static string[] FindFiles(string sample)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(sample))!;
        var name = Path.GetFileNameWithoutExtension(sample);
        Extension = Path.GetExtension(sample);
        BaseName = Path.Combine(dir, name);
        UsesIndex = IsIndexed(sample);
        string pattern;
        if (UsesIndex)
        {
            NameFormat = IndexPattern.Replace(name, "{0}");
            pattern = "^" + Regex.Escape(IndexPattern.Replace(name, "")) + @"\d+$";
        }
        else
        {
            XToken = XPattern.Match(name).Value;
            YToken = YPattern.Match(name).Value;
            NameFormat = name.Replace(XToken, "{x}").Replace(YToken, "{y}");
            pattern = "^" + Regex.Escape(NameFormat).Replace(@"\{x}", @"[xX]\d+").Replace(@"\{y}", @"[yY]\d+") + "$";
        }
        var match = new Regex(pattern);
        return Directory.GetFiles(dir, "*" + Extension)
            .Where(f => match.IsMatch(Path.GetFileNameWithoutExtension(f)))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static int Side => Math.Max(1, (int)Math.Round(Math.Sqrt(Files?.Length ?? 1)));

    internal static int GetIndex(int x, int y) => y * Side + x;

    internal static (int x, int y) GetCoordinates(int index) => (index % Side, index / Side);

    /// <summary>The smallest and largest x and y the coordinate-named files carry.</summary>
    internal static void FindBounds()
    {
        MinX = MinY = int.MaxValue;
        MaxX = MaxY = int.MinValue;
        foreach (var f in Files ?? [])
        {
            var name = Path.GetFileNameWithoutExtension(f);
            int x = int.Parse(XPattern.Match(name).Value[1..]), y = int.Parse(YPattern.Match(name).Value[1..]);
            MinX = Math.Min(MinX, x); MaxX = Math.Max(MaxX, x);
            MinY = Math.Min(MinY, y); MaxY = Math.Max(MaxY, y);
        }
    }
}
