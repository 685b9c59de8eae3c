/* Map measures and the bucket-map write the export nodes (Unity) call and the tree held nowhere. */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes;

/// <summary>A map with its measured lowest and highest value.</summary>
internal readonly record struct MapStatistics(Map Map, float Min, float Max)
{
    internal static MapStatistics Measure(Map map)
    {
        map.GetMinMax(out var min, out var max);
        return new MapStatistics(map, min, max);
    }

    internal static void Measure(Map map, out float min, out float max) => map.GetMinMax(out min, out max);

    // Rescales the measured map onto 0..1 by its measured range (a flat map gives 0).
    internal static Map Reduce(MapStatistics s) => s.Map.Each(x => s.Max > s.Min ? (x - s.Min) / (s.Max - s.Min) : 0f);
}

internal static partial class MapTools
{
    extension(Map)
    {
        // entry is "manifest path\nId:Name:port:Y:X": appends the record to the manifest and writes the map beside it as Id-Name-port-Y-X, float (T float) or 16-bit samples.
        internal static void ExportMap<T>(string entry, Map map) where T : struct
        {
            int split = entry.IndexOf('\n');
            string manifest = entry[..split], record = entry[(split + 1)..];
            File.AppendAllText(manifest, record + "\n");
            string path = Path.Combine(Path.GetDirectoryName(manifest) ?? "", record.Replace(':', '-'));
            if (typeof(T) == typeof(float)) ExportHelpers.SaveRawDefault(path, map);
            else ExportHelpers.SaveRawAlt(path, map);
        }
    }
}
