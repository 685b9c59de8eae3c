/*
 * Describes one release entry of the update feed and converts between JSON text and Manifest
 * objects. ArrayFromJson parses a whole feed, FromJson parses a single entry, and ToJson writes an
 * array back. All three go through Converter.Settings, so reading and writing share one
 * configuration.
 */
using Newtonsoft.Json;
using System;

namespace Gaea.Formats
{
    public class Manifest
    {
        [JsonProperty("Version", NullValueHandling = NullValueHandling.Ignore)]
        public string Version { get; set; }

        /// <summary>
        /// Size and PatchSize are nullable so an entry without them stays null, and the
        /// NullValueHandling.Ignore setting leaves them out when writing; ParseStringConverter
        /// decides how their JSON values map to long.
        /// </summary>
        [JsonProperty("Size", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ParseStringConverter))]
        public long? Size { get; set; }

        [JsonProperty("PatchSize", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ParseStringConverter))]
        public long? PatchSize { get; set; }

        [JsonProperty("ReleaseType", NullValueHandling = NullValueHandling.Ignore)]
        public string ReleaseType { get; set; }

        [JsonProperty("ReleaseDate", NullValueHandling = NullValueHandling.Ignore)]
        public string ReleaseDate { get; set; }

        [JsonProperty("URL", NullValueHandling = NullValueHandling.Ignore)]
        public Uri Url { get; set; }

        [JsonProperty("PatchURL", NullValueHandling = NullValueHandling.Ignore)]
        public Uri PatchUrl { get; set; }

        [JsonProperty("Description", NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; set; }

        [JsonProperty("Article", NullValueHandling = NullValueHandling.Ignore)]
        public string Article { get; set; }

        /// <summary>
        /// The JSON literal null yields a null array, and malformed text throws a JsonException
        /// from Json.NET instead of returning a partial result.
        /// </summary>
        public static Manifest[] ArrayFromJson(string json) => JsonConvert.DeserializeObject<Manifest[]>(json, Gaea.Formats.Converter.Settings);

        public static Manifest FromJson(string json) => JsonConvert.DeserializeObject<Manifest>(json, Gaea.Formats.Converter.Settings);
    }

    public static class Serialize
    {
        public static string ToJson(this Manifest[] self) => JsonConvert.SerializeObject(self, Gaea.Formats.Converter.Settings);
    }
}
