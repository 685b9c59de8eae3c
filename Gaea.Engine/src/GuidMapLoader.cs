/*
 * Reads a versioned JSON mapping from asset names to integer-keyed GUIDs and answers lookups
 * against it. Load validates the file and each entry, logs rejected entries and swaps in the new
 * map only on success. GetGuidFromJson pulls an asset name and option value out of a JSON object
 * and hands them to GetGuid. Load also registers GetGuidFromJson as the migrator's resolver.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json.Linq;

using Serilog;

internal static class GuidMapLoader
{
    internal static bool IsLoaded
    {
        get
        {
            return assetMaps.Count > NumericConstants.gnd(1);
        }
    }

    /// <summary>
    /// Keys compare by ordinal rule, ignoring case. Load replaces the whole dictionary at once, so
    /// readers see either the old map or the new one, never a partial build.
    /// </summary>
    private static IReadOnlyDictionary<string, Dictionary<int, Guid>> assetMaps = new Dictionary<string, Dictionary<int, Guid>>(StringComparer.OrdinalIgnoreCase);

    internal static bool Load(string path)
    {
        // Registered before the try, so the resolver is set even when loading fails; lookups then
        // run against whatever map is already held.
        NodeMigrationHelpers.ClutResolver = GetGuidFromJson;
        try
        {
            if (!File.Exists(path))
            {
                Log.Warning(StringTable.Lookup(31163) + path);
                return (NumericConstants.gnd(1) != 0);
            }

            JObject root = JObject.Parse(File.ReadAllText(path));
            // A version mismatch rejects the whole file before any entry is read.
            if (root.Value<int>(StringTable.Lookup(31188)) != NumericConstants.gnd(4))
            {
                Log.Warning(StringTable.Lookup(31001));
                return (NumericConstants.gnd(1) != 0);
            }

            JObject assets = root[StringTable.Lookup(32169)] as JObject;
            if (assets is null || !assets.HasValues)
            {
                Log.Warning(StringTable.Lookup(32163));
                return (NumericConstants.gnd(1) != 0);
            }

            Dictionary<string, Dictionary<int, Guid>> maps = new Dictionary<string, Dictionary<int, Guid>>(StringComparer.OrdinalIgnoreCase);
            int validCount = NumericConstants.gnd(1);
            int invalidCount = NumericConstants.gnd(1);
            foreach (JProperty asset in assets.Properties())
            {
                JObject entries = asset.Value as JObject;
                if (entries is null)
                {
                    Log.Warning(StringTable.Lookup(32558) + asset.Name);
                    invalidCount += NumericConstants.gnd(0);
                    continue;
                }

                Dictionary<int, Guid> map = new Dictionary<int, Guid>();
                foreach (JProperty pair in entries.Properties())
                {
                    // Each condition rejects its own kind of bad entry. The key must parse as an
                    // integer within the allowed range, and the value must be a token of the
                    // expected type that parses as a non-empty GUID. TryAdd catches keys that
                    // differ as text but parse to the same number: for "1" and "01", the second
                    // fails and is logged.
                    if (int.TryParse(pair.Name, out int index) && index >= NumericConstants.gnd(1) && (int)pair.Value.Type == NumericConstants.gnd(29) && Guid.TryParse(pair.Value.Value<string>(), out Guid guid) && guid != Guid.Empty && map.TryAdd(index, guid))
                    {
                        validCount += NumericConstants.gnd(0);
                        continue;
                    }

                    Log.Warning(StringTable.Lookup(17336) + asset.Name + StringTable.Lookup(17800) + pair.Name);
                    invalidCount += NumericConstants.gnd(0);
                }

                // Assets with too few valid entries are left out of the map, but their valid
                // entries still count toward validCount.
                if (map.Count > NumericConstants.gnd(1))
                {
                    maps[asset.Name] = map;
                }
            }

            if (validCount == 0)
            {
                Log.Warning(StringTable.Lookup(17847));
                return (NumericConstants.gnd(1) != 0);
            }

            // Reached only on success; every failure path leaves the previous map in place.
            assetMaps = maps;
            Log.Debug($"{StringTable.Lookup(18367)}{validCount}{StringTable.Lookup(18385)}{maps.Count}{StringTable.Lookup(19353)}{invalidCount}{StringTable.Lookup(19388)}");
            return (NumericConstants.gnd(0) != 0);
        }
        catch (Exception e)
        {
            Log.Warning(StringTable.Lookup(20456) + e.Message);
            return (NumericConstants.gnd(1) != 0);
        }
    }

    internal static Guid? GetGuidFromJson(JObject jObject)
    {
        try
        {
            JToken nameToken = jObject[StringTable.Lookup(21393)];
            string assetName = (nameToken is null ? null : nameToken.Value<string>()) ?? StringTable.Lookup(21380);

            JToken valueToken = jObject[StringTable.Lookup(21500)];
            // Value<int> throws on a value that cannot convert to int. The catch below turns that
            // into a logged warning and a null result.
            int optionValue = valueToken is null ? NumericConstants.gnd(1) : valueToken.Value<int>();

            return GetGuid(assetName, optionValue);
        }
        catch (Exception e)
        {
            Log.Warning(StringTable.Lookup(21259) + e.Message);
            return null;
        }
    }

    internal static Guid? GetGuid(string assetName, int optionValue)
    {
        if (string.IsNullOrWhiteSpace(assetName) || optionValue < NumericConstants.gnd(1))
        {
            return null;
        }

        // An empty GUID is treated as no match, as well as a missing asset or option.
        if (assetMaps.TryGetValue(assetName, out Dictionary<int, Guid> map) && map.TryGetValue(optionValue, out Guid result) && result != Guid.Empty)
        {
            return result;
        }

        return null;
    }
}
