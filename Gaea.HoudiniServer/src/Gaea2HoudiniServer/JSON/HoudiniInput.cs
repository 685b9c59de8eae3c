/*
 * Maps a JSON object with a label, version, tab, input list and parameter list onto typed classes.
 * Json.NET converts it both ways, and both directions pass the same global Converter.Settings
 * object, so reading and writing share one configuration.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Gaea2HoudiniServer.JSON
{
    public class HoudiniInput
    {
        /// <summary>
        /// Every property ignores nulls, so a null member is left out of the written JSON rather
        /// than written as null.
        /// </summary>
        [JsonProperty("Label", NullValueHandling = NullValueHandling.Ignore)]
        public string Label { get; set; }

        [JsonProperty("Version", NullValueHandling = NullValueHandling.Ignore)]
        public string Version { get; set; }

        [JsonProperty("Inputs", NullValueHandling = NullValueHandling.Ignore)]
        public Input[] Inputs { get; set; }

        [JsonProperty("Tab", NullValueHandling = NullValueHandling.Ignore)]
        public string Tab { get; set; }

        [JsonProperty("Parms", NullValueHandling = NullValueHandling.Ignore)]
        public Parm[] Parms { get; set; }

        public static HoudiniInput FromJson(string json)
        {
            return JsonConvert.DeserializeObject<HoudiniInput>(json, global::Converter.Settings);
        }
    }

    public class Input
    {
        [JsonProperty("Index", NullValueHandling = NullValueHandling.Ignore)]
        public long? Index { get; set; }

        [JsonProperty("Label", NullValueHandling = NullValueHandling.Ignore)]
        public string Label { get; set; }
    }

    public class Parm
    {
        [JsonProperty("Name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        /// <summary>
        /// Nullable, so a missing key stays null instead of becoming 0, and such a parameter is
        /// written back without its Value key.
        /// </summary>
        [JsonProperty("Value", NullValueHandling = NullValueHandling.Ignore)]
        public double? Value { get; set; }
    }

    public static class Serialize
    {
        public static string ToJson(this HoudiniInput self) => JsonConvert.SerializeObject(self, global::Converter.Settings);
    }
}
