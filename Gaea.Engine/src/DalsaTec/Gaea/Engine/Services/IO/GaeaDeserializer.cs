/*
 * Resolves type names during Json.NET deserialization and writes GradientSample values as
 * three-number arrays. The binder hands both directions to Json.NET's default binder but rejects
 * unresolved types. The converter rounds on write and checks shape on read, so a round-tripped
 * sample keeps at most four decimal digits.
 */
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;
using System;

internal sealed class StrictTypeBinder : Newtonsoft.Json.Serialization.ISerializationBinder
{
    public Type BindToType(string assemblyName, string typeName)
    {
        var type = defaultBinder.BindToType(assemblyName, typeName);
        // A null result from the default binder becomes an exception naming the type and assembly,
        // so an unresolvable type stops deserialization here.
        if (type == null)
            throw new Newtonsoft.Json.JsonSerializationException($"Could not resolve type '{typeName}' in assembly {assemblyName}");
        return type;
    }
    public void BindToName(Type serializedType, out string assemblyName, out string typeName) => defaultBinder.BindToName(serializedType, out assemblyName, out typeName);
    readonly Newtonsoft.Json.Serialization.DefaultSerializationBinder defaultBinder = new Newtonsoft.Json.Serialization.DefaultSerializationBinder();
}

namespace DalsaTec.Gaea.Engine.Services.IO
{
    /// <summary>
    /// Serializes [GradientSample](DalsaTec.Gaea.Engine.Processing.ColorAnalysis.GradientSample) instances as `[L, A, B]` arrays for readability.
    /// </summary>
    public sealed class GradientSampleConverter : Newtonsoft.Json.JsonConverter<GradientSample>
    {
        public override void WriteJson(JsonWriter writer, GradientSample value, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            // Each component is rounded to four decimals, so 53.123456 is written as 53.1235 and
            // reads back as the rounded value.
            writer.WriteValue(Math.Round(value.L, 4));
            writer.WriteValue(Math.Round(value.A, 4));
            writer.WriteValue(Math.Round(value.B, 4));
            writer.WriteEndArray();
        }

        public override GradientSample ReadJson(JsonReader reader, Type objectType, GradientSample existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var arr = serializer.Deserialize<double[]>(reader) ?? throw new JsonSerializationException("Expected [L, A, B] array for GradientSample.");
            // A JSON null fails above; any other length, such as [50, 0], fails here rather than
            // defaulting missing components.
            if (arr.Length != 3)
                throw new JsonSerializationException("GradientSample requires exactly three components [L, A, B].");
            return new GradientSample(arr[0], arr[1], arr[2]);
        }
    }
}
