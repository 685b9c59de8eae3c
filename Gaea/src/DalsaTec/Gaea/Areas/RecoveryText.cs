// RecoveryText: the readable form of a node's RecoveredData (the JSON notes the loader leaves when it repairs a project file).
using Newtonsoft.Json.Linq;

namespace DalsaTec.Gaea.Areas;

internal static class RecoveryText
{
    /// <summary>
    /// One line per recovery note: its plain values joined with " · " (the removed data itself, an
    /// object, is left out). Text that is not JSON is shown as it is.
    /// </summary>
    internal static string GetTelemetryFriendlyName(string recoveredData)
    {
        JToken token;
        try { token = JToken.Parse(recoveredData); }
        catch (Newtonsoft.Json.JsonReaderException) { return recoveredData; }

        var notes = token is JArray array ? array.ToArray() : [token];
        return string.Join(Environment.NewLine, notes.Select(note => note is JObject o
            ? string.Join(" · ", o.Properties().Where(p => p.Value is JValue { Value: not null }).Select(p => p.Value.ToString()))
            : note.ToString()));
    }
}
