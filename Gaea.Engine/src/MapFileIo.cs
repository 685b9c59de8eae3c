/*
 * Saves and loads raw map samples together with a JSON metadata file stored beside them. SaveMap
 * may remap a single-channel map by the shared bucket scale before writing it. It then records the
 * resolution, channel count, render intent, the scale values when they were used, and any caller
 * pairs. LoadMap reads the samples back and shapes them with that metadata. When the stored range
 * is not 0 to 1, it remaps the values and updates the shared scale, so both methods read or write
 * BuildOrchestrator.BucketScale.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Structure.Logic;

internal static class MapFileIo
{
    internal static void SaveMap(string path, Map map, params KeyValuePair<string, string>[] metadata)
    {
        var rescaled = false;

        if (map.NumberOfChannels == 1)
        {
            var scale = BuildOrchestrator.BucketScale;
            // Only a scale other than X 0 and Y 1 triggers a remap, so the default range writes
            // the samples unchanged and adds no range keys.
            if (scale.X != 0f || scale.Y != 1f)
            {
                rescaled = true;
                map = MapFlip.Remap(map, 1f, 0f, scale.Y, scale.X);
            }
        }

        ExportHelpers.SaveRawSampleOne(path, map);

        // The metadata path keeps the sample file's name and changes only its extension.
        var metadataPath = Path.ChangeExtension(path, StringTable.Lookup(17154));
        var meta = new MetaDictionary();
        meta[StringTable.Lookup(17211)] = map.Resolution.X.ToString();
        meta[StringTable.Lookup(17186)] = map.NumberOfChannels.ToString();
        meta[StringTable.Lookup(17236)] = map.Info.RenderIntent.ToString();

        if (rescaled)
        {
            meta[StringTable.Lookup(17784)] = BuildOrchestrator.BucketScale.X.ToString(CultureInfo.CurrentCulture);
            meta[StringTable.Lookup(18838)] = BuildOrchestrator.BucketScale.Y.ToString(CultureInfo.CurrentCulture);
        }

        foreach (var pair in metadata)
            meta.Add(pair.Key, pair.Value);

        FileUtils.SaveJsonAtomic(metadataPath, meta);
    }

    internal static MetaDictionary LoadMetadata(string path)
    {
        var metadataPath = Path.ChangeExtension(path, StringTable.Lookup(19082));
        // A missing metadata file gives null instead of an empty dictionary; LoadMap replaces that
        // null with defaults.
        if (!File.Exists(metadataPath))
            return null;

        return FileUtils.DeserializeJsonOrDefault<MetaDictionary>(metadataPath, new MetaDictionary()) as MetaDictionary;
    }

    internal static (Map Map, MetaDictionary Metadata) LoadMap(string path)
    {
        // A missing sample file returns a pair of nulls without reading metadata or touching
        // BucketScale.
        if (!File.Exists(path))
            return (null, null);

        var metadata = LoadMetadata(path) ?? new MetaDictionary();
        var resolution = metadata.Resolution;
        var channels = metadata.Channels;
        var renderIntent = metadata.RenderIntent;

        var map = MapExtensions.ToMapInterleaved(System.Array.ConvertAll(ExportHelpers.LoadArray<ushort>(path), sample => sample / (float)ushort.MaxValue), resolution, channels);

        if (metadata.Min != 0f || metadata.Max != 1f)
        {
            BuildOrchestrator.BucketScale = new Float2(metadata.Min, metadata.Max);
            map = MapFlip.Remap(map, metadata.Max, metadata.Min, 1f, 0f);
        }

        map.Info.RenderIntent = renderIntent;
        return (map, metadata);
    }
}
