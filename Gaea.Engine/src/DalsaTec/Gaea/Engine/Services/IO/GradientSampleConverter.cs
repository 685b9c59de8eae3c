/*
 * Writes each gradient sample as a three-number JSON array in L, a, b order and reads the same
 * shape back. This keeps saved gradients compact.
 */
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Engine.Services.IO;

public sealed class GradientSampleConverter : JsonConverter<ColorAnalysis.GradientSample>
{
    public override void WriteJson(JsonWriter writer, ColorAnalysis.GradientSample value, JsonSerializer serializer)
    {
        writer.WriteStartArray();
        // Rounding to four decimals keeps the text short and makes a write-then-read lossy; for
        // example, 53.123456 is stored as 53.1235.
        writer.WriteValue(Math.Round(value.L, 4));
        writer.WriteValue(Math.Round(value.A, 4));
        writer.WriteValue(Math.Round(value.B, 4));
        writer.WriteEndArray();
    }

    public override ColorAnalysis.GradientSample ReadJson(JsonReader reader, Type objectType, ColorAnalysis.GradientSample existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var values = serializer.Deserialize<double[]>(reader) ?? throw new JsonSerializationException("Missing gradient sample values.");
        // Two or four numbers are rejected rather than padded or truncated, so a malformed sample
        // fails the whole deserialization.
        if (values.Length != 3)
            throw new JsonSerializationException("Expected [L, a, b] gradient sample values.");

        return new ColorAnalysis.GradientSample(values[0], values[1], values[2]);
    }
}
