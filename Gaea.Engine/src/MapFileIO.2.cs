/*
 * Saves a map as 16-bit raw samples with a JSON ".meta" sidecar beside it, and loads the pair
 * back. For single-channel maps, SaveMap checks the value range in BuildOrchestrator.PreviewSize.
 * If that range is not 0 to 1, it remaps the map and records the range as Min and Max. LoadMap
 * reads those keys and applies RemapValueRange with the argument pairs swapped relative to
 * SaveMap. The sidecar also supplies the resolution and channel count needed to rebuild the map.
 */
using System.Collections.Generic;
using System.IO;

internal static class MapFileIO
{
    internal static void SaveMap(string path, DalsaTec.Gaea.Engine.Map map, params KeyValuePair<string, string>[] metadata)
    {
        // This stays true for multi-channel maps and for a 0 to 1 range, and then no Min or Max
        // keys are written.
        bool isUnitRange = true;
        if (map.NumberOfChannels == 1)
        {
            DalsaTec.Gaea.Engine.Fx.Float2 range = BuildOrchestrator.PreviewSize;
            if (range.X != 0f || range.Y != 1f)
            {
                isUnitRange = false;
                map = MapExtensions.RemapValueRange(map, 1f, 0f, range.Y, range.X);
            }
        }

        MapExport.SaveRawInt16(path, map);
        // Path.ChangeExtension swaps only the last extension, so "terrain.r16" pairs with
        // "terrain.meta".
        string text = Path.ChangeExtension(path, ".meta");
        DalsaTec.Gaea.Engine.Fx.Structure.Logic.MetaDictionary metaDictionary = new DalsaTec.Gaea.Engine.Fx.Structure.Logic.MetaDictionary();
        metaDictionary["Resolution"] = map.Resolution.X.ToString();
        metaDictionary["Channels"] = map.NumberOfChannels.ToString();
        metaDictionary["RenderIntent"] = map.Info.RenderIntent.ToString();
        if (!isUnitRange)
        {
            metaDictionary["Min"] = BuildOrchestrator.PreviewSize.X.ToString(System.Globalization.CultureInfo.CurrentCulture);
            metaDictionary["Max"] = BuildOrchestrator.PreviewSize.Y.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }

        // Caller metadata is added after the fixed keys, through Add rather than the indexer.
        foreach (KeyValuePair<string, string> keyValuePair in metadata)
        {
            metaDictionary.Add(keyValuePair.Key, keyValuePair.Value);
        }

        IoHelpers.WriteJsonAtomically(text, metaDictionary);
    }

    internal static DalsaTec.Gaea.Engine.Fx.Structure.Logic.MetaDictionary LoadMetadata(string path)
    {
        string metaPath = Path.ChangeExtension(path, ".meta");
        if (!File.Exists(metaPath))
        {
            // A null result tells LoadMap that no sidecar exists, and it then falls back to an
            // empty dictionary.
            return null;
        }

        return IoHelpers.LoadJsonOrDefault<DalsaTec.Gaea.Engine.Fx.Structure.Logic.MetaDictionary>(metaPath, new DalsaTec.Gaea.Engine.Fx.Structure.Logic.MetaDictionary()) as DalsaTec.Gaea.Engine.Fx.Structure.Logic.MetaDictionary;
    }

    internal static (DalsaTec.Gaea.Engine.Map, DalsaTec.Gaea.Engine.Fx.Structure.Logic.MetaDictionary) LoadMap(string path)
    {
        if (!File.Exists(path))
        {
            return (null, null);
        }

        DalsaTec.Gaea.Engine.Fx.Structure.Logic.MetaDictionary metaDictionary = LoadMetadata(path);
        if (metaDictionary == null)
        {
            metaDictionary = new DalsaTec.Gaea.Engine.Fx.Structure.Logic.MetaDictionary();
        }

        int resolution = metaDictionary.Resolution;
        int channels = metaDictionary.Channels;
        DalsaTec.Gaea.Engine.RenderIntent renderIntent = metaDictionary.RenderIntent;
        // Each sample is divided by 65535, so 0 becomes 0, 65535 becomes 1 and 32768 becomes about
        // 0.5. Without a sidecar, resolution and channels are the dictionary defaults.
        DalsaTec.Gaea.Engine.Map map = MapConversions.FromInterleaved(System.Array.ConvertAll(MapExport.LoadArray<ushort>(path), sample => sample / (float)ushort.MaxValue), resolution, channels);
        // Restoring the stored range also overwrites BuildOrchestrator.PreviewSize with that range,
        // so loading changes shared state.
        if (metaDictionary.Min != 0f || metaDictionary.Max != 1f)
        {
            BuildOrchestrator.PreviewSize = new DalsaTec.Gaea.Engine.Fx.Float2(metaDictionary.Min, metaDictionary.Max);
            map = MapExtensions.RemapValueRange(map, metaDictionary.Max, metaDictionary.Min, 1f, 0f);
        }

        map.Info.RenderIntent = renderIntent;
        return (map, metaDictionary);
    }
}
