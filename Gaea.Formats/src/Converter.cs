/*
 * Shared Json.NET settings that Manifest's parse and serialize helpers all pass to JsonConvert.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Globalization;

namespace Gaea.Formats
{
    internal static class Converter
    {
        /// <summary>
        /// DateParseHandling.None keeps date-like text such as ReleaseDate as the raw string, and
        /// Ignore makes fields like $type or $id read as plain data.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
            }
        };
    }
}
