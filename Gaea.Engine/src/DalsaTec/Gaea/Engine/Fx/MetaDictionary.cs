/*
 * Holds a map file's metadata as string pairs, with parsed, typed read-only properties layered on
 * top. Each property reads one looked-up key, and most fall back to a default when the key is
 * missing or does not parse. Cache.Reload uses the Guid value as the node and cache thumbprint.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// Dictionary containing metadata for Gaea map files.
    /// </summary>
    public class MetaDictionary: Dictionary<string, string>
    {
        public MetaDictionary()
        {
            // Five default entries are seeded at construction. Values loaded later with the same
            // keys overwrite them.
            this[StringTable.Lookup(12429)] = StringTable.Lookup(13703);
            this[StringTable.Lookup(13776)] = StringTable.Lookup(14160);
            this[StringTable.Lookup(14847)] = StringTable.Lookup(15594);
            this[StringTable.Lookup(15738)] = StringTable.Lookup(15733);
            this[StringTable.Lookup(16141)] = StringTable.Lookup(13703);
        }

        /// <summary>
        /// Gets the parsed GUID from the metadata dictionary, or generates a new one if not present.
        /// </summary>
        [JsonIgnore]
        internal Guid Guid
        {
            get
            {
                // Reading Guid changes the dictionary: a missing entry is filled with a new random
                // guid, so later reads return that same value rather than a fresh one each time.
                if (!ContainsKey(StringTable.Lookup(16196)))
                    this[StringTable.Lookup(16196)] = System.Guid.NewGuid().ToString();

                // A value that is present but cannot be parsed gives Guid.Empty rather than a new
                // guid.
                return !System.Guid.TryParse(this[StringTable.Lookup(16196)], out var value) ? System.Guid.Empty : value;
            }
        }

        /// <summary>
        /// Gets the parsed resolution value from the metadata dictionary.
        /// </summary>
        [JsonIgnore]
        internal int Resolution => !int.TryParse(this[StringTable.Lookup(136)], out var value) ? 0 : value;

        /// <summary>
        /// Gets the parsed channels value from the metadata dictionary.
        /// </summary>
        [JsonIgnore]
        internal int Channels => !int.TryParse(this[StringTable.Lookup(191)], out var value) ? 0 : value;

        /// <summary>
        /// Gets the parsed minimum height value from the metadata dictionary.
        /// </summary>
        [JsonIgnore]
        internal float Min
        {
            get
            {
                // A missing key and an unparsable value both give the same fallback constant. Max
                // below does the same with its own constant.
                if (!ContainsKey(StringTable.Lookup(436)))
                    return NumericConstants.GetFloat(7);
                return !float.TryParse(this[StringTable.Lookup(436)], out var value) ? NumericConstants.GetFloat(7) : value;
            }
        }

        /// <summary>
        /// Gets the parsed maximum height value from the metadata dictionary.
        /// </summary>
        [JsonIgnore]
        internal float Max
        {
            get
            {
                if (!ContainsKey(StringTable.Lookup(258)))
                    return NumericConstants.GetFloat(1);
                return !float.TryParse(this[StringTable.Lookup(258)], out var value) ? NumericConstants.GetFloat(1) : value;
            }
        }

        /// <summary>
        /// Gets the parsed render intent from the metadata dictionary.
        /// </summary>
        [JsonIgnore]
        internal RenderIntent RenderIntent
        {
            get
            {
                try
                {
                    // Enum.Parse accepts member names and numeric strings. A missing key or an
                    // unrecognised value throws, and the catch below turns that into All.
                    return (RenderIntent)Enum.Parse(typeof(RenderIntent), this[StringTable.Lookup(536)]);
                }
                catch (Exception _)
                {
                    return RenderIntent.All;
                }
            }
        }

    }
}
