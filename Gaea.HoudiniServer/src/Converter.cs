using Newtonsoft.Json;

/// <summary>
/// Shared settings for the JSON exchanged with the Houdini server: "$"-prefixed keys are read as
/// ordinary properties and date-like text stays text, so a message reads back as it was written.
/// </summary>
internal static class Converter
{
    public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
    };
}
