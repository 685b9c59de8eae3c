using Newtonsoft.Json;
using System;

namespace Gaea.Formats
{
    /// <summary>
    /// Reads a size that the feed writes as a quoted number ("1234") into a long, and writes it back
    /// the same way.
    /// </summary>
    internal class ParseStringConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(long) || t == typeof(long?);

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var value = serializer.Deserialize<string>(reader);
            if (long.TryParse(value, out long number))
            {
                return number;
            }
            throw new JsonSerializationException("Cannot unmarshal type long");
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }
            serializer.Serialize(writer, ((long)untypedValue).ToString());
        }
    }
}
