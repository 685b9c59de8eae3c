/*
 * Compares two JSON forms of one project, before and after upgrading, and records the differences
 * as a flat list of entries plus a separate list of nodes kept as dummy placeholders. Compare
 * pairs terrains by Id and then nodes by id inside each terrain. For each pair it notes type
 * changes, changed properties, added or missing ports and lost or rewired links through Add. Kind
 * and NeedsAttention sort the finished entries into categories, and HasWarnings combines them with
 * the dummies. SerializePayload and ReadPayload send the whole report through JSON with one shared
 * settings object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalsaTec.Gaea.Engine.Services.IO
{
    /// <summary>
    /// The lists and metadata are public settable properties so the JSON serializer can fill them
    /// when a payload is read.
    /// </summary>
    public sealed class MigrationReport
    {
        /// <summary>
        /// Action is free text that Kind classifies by substring; TerrainId and NodeId are null for
        /// entries about the whole project.
        /// </summary>
        public sealed record Entry(
            string TerrainId,
            int? NodeId,
            string? NodeName,
            string Action,
            string? Description,
            bool Warning = false)
        {
            /// <summary>
            /// Compare never sets this; ReadPayload copies it onto the dummy record it builds from
            /// an ADVICE entry.
            /// </summary>
            public string? ToolboxCategory { get; init; }
        }

        /// <summary>
        /// CompleteSnapshot is true when OriginalJson is the full node taken from the older
        /// project, and false when it was rebuilt from the node's stored RawJson text.
        /// </summary>
        public sealed record DummyEntry(
            string TerrainId,
            int NodeId,
            string? NodeName,
            string? OriginalType,
            string? Reason,
            string? OriginalJson,
            bool CompleteSnapshot)
        {
            public string? ToolboxCategory { get; init; }
        }

        public List<DummyEntry> Dummies { get; set; } = [];

        /// <summary>
        /// Appends in call order with no duplicate check, so one node can get several entries, one
        /// per kind of change found.
        /// </summary>
        public void Add(
            string? terrainId,
            int? nodeId,
            string? name,
            string action,
            string description,
            bool warning = false)
        {
            Entries.Add(new Entry(terrainId, nodeId, name, action, description, warning));
        }
    
        /// <summary>
        /// Only terrains and nodes present in both projects are compared, so anything that exists
        /// on just one side produces no entry.
        /// </summary>
        internal static MigrationReport Compare(JObject initial, JObject final)
        {
            var report = new MigrationReport { ProjectId = (string) initial["Id"], OriginalVersion = (string) (initial["Meta"]?["File"] ?? initial["Meta"]?["InternalMeta"]) };
            // A terrain without an Id is keyed by the empty string, and two initial terrains with
            // the same key make ToDictionary throw.
            var initialTerrains = Terrains(initial).ToDictionary(t => (string) t["Id"] ?? "", StringComparer.Ordinal);
            foreach (var finalTerrain in Terrains(final))
            {
                var terrainId = (string) finalTerrain["Id"] ?? "";
                if (!initialTerrains.TryGetValue(terrainId, out var initialTerrain))
                    continue;
                // Initial nodes are keyed by their Id, and duplicate ids make ToDictionary throw.
                var initialNodes = Nodes(initialTerrain["Properties"]).Where(n => n["Id"] is not null).ToDictionary(n => n["Id"]!.Value<int>());
                foreach (var finalNode in Nodes(finalTerrain["Properties"]))
                {
                    var finalNodeId = finalNode["Id"]?.Value<int>();
                    if (finalNodeId is null || !initialNodes.TryGetValue(finalNodeId.Value, out var initialNode))
                        continue;
                    // A node without a Name is reported under its short type name.
                    var nodeName = (string) finalNode["Name"] ?? NodeType(finalNode);
                    var actualType = NodeType(initialNode);
                    var expectedType = NodeType(finalNode);
                    if (expectedType == "GaeaDummyNode")
                    {
                        var originalType = (string) finalNode["OriginalType"] ?? (string) initialNode["$type"];
                        var rawJson = (string) finalNode["RawJson"];
                        var reason = StringTable.Lookup(24097);
                        // The reason defaults to a table string; when RawJson contains the
                        // separator text, the part before it, trimmed, replaces the default.
                        if (!string.IsNullOrWhiteSpace(rawJson))
                        {
                            var separator = rawJson.IndexOf(StringTable.Lookup(24476), StringComparison.Ordinal);
                            if (separator >= 0)
                                reason = rawJson.Substring(0, separator).Trim();
                        }
                        // If the older node was not already a dummy, its full JSON is available
                        // and is kept as is; otherwise the text is rebuilt from RawJson.
                        var completeSnapshot = actualType != "GaeaDummyNode";
                        var originalJson = completeSnapshot ? initialNode.ToString(Newtonsoft.Json.Formatting.Indented) : ResolveRawJson(finalNode, rawJson);
                        report.Dummies.Add(new DummyEntry(terrainId, finalNodeId.Value, nodeName, originalType, reason, originalJson, completeSnapshot));
                    }
                    // A node that became a dummy is reported as a warning; any other type change
                    // reads like "Old -> New".
                    if (actualType != expectedType)
                        report.Add(terrainId, finalNodeId.Value, nodeName, expectedType == "GaeaDummyNode" ? "stored as a Dummy" : "type modernised", expectedType == "GaeaDummyNode" ? actualType + StringTable.Lookup(9894) : $"{actualType} -> {expectedType}", expectedType == "GaeaDummyNode");
                    // A property present on one side only counts as changed, because DeepEquals of
                    // a missing and a present token is false.
                    var changed = initialNode.Properties().Select(p => p.Name).Union(finalNode.Properties().Select(p => p.Name))
                        .Where(n => !n.StartsWith("DummyInfo") && n is not "TypeSnapshot" and not "OriginalType" and not "PortCompatibility" and not "EnabledItemChecks")
                        .Where(n => !JToken.DeepEquals(initialNode[n], finalNode[n])).ToArray();
                    // Property differences of dummies are left out, since the dummy record already
                    // holds the node's original JSON.
                    if (changed.Length > 0 && expectedType != "GaeaDummyNode")
                        report.Add(terrainId, finalNodeId.Value, nodeName, "properties rebuilt", string.Join(", ", changed), false);
                    var initialPorts = Ports(initialNode).ToArray();
                    var finalPorts = Ports(finalNode).ToArray();
                    // Ports are matched by Name only, within the same node.
                    foreach (var port in finalPorts)
                    {
                        var portName = (string) port["Name"];
                        if (!initialPorts.Any(p => (string) p["Name"] == portName))
                            report.Add(terrainId, finalNodeId.Value, nodeName, "port added", portName, false);
                    }
                    foreach (var port in initialPorts)
                    {
                        var portName = (string) port["Name"];
                        if (!finalPorts.Any(p => (string) p["Name"] == portName))
                            report.Add(terrainId, finalNodeId.Value, nodeName, StringTable.Lookup(10576), portName, false);
                        // Only a Connections value that is a single object is checked; a missing
                        // value or an array is skipped.
                        if (port["Connections"] is not JObject connection)
                            continue;
                        // The link counts as kept if an identical connection object sits on any
                        // final port of this node, not necessarily the port with the same name.
                        var exists = finalPorts.Any(p => p["Connections"] is JObject c && JToken.DeepEquals(connection, c));
                        if (!exists)
                        {
                            // Rewired means some final connection still points at the same NodeId
                            // and PortName while other fields differ; only links that are not
                            // rewired get the warning flag.
                            var rewired = finalPorts.Any(p => p["Connections"] is JObject c && JToken.DeepEquals(connection["NodeId"], c["NodeId"]) && JToken.DeepEquals(connection["PortName"], c["PortName"]));
                            report.Add(terrainId, finalNodeId.Value, nodeName, rewired ? "link rewired" : "link removed", $"{connection[StringTable.Lookup(12770)]}.{connection[StringTable.Lookup(13316)]} -> {connection[StringTable.Lookup(13352)]}.{connection[StringTable.Lookup(14315)]}", !rewired);
                        }
                    }
                    // Reported only when the colour differs and the final node has one, so a
                    // colour dropped by the upgrade gives no entry.
                    if (!JToken.DeepEquals(initialNode["FavoriteColor"], finalNode["FavoriteColor"]) && finalNode["FavoriteColor"] is not null)
                        report.Add(terrainId, finalNodeId.Value, nodeName, "favourite colour restored", "detected against the bundled catalogue", false);
                }

                var terrainKey = StringTable.Lookup(15382);
                // A difference under this terrain-level key yields one entry with no node id or
                // name.
                if (!JToken.DeepEquals(initialTerrain[terrainKey], finalTerrain[terrainKey]))
                    report.Add(terrainId, null, null, StringTable.Lookup(16040), StringTable.Lookup(16254), false);
            }

            var initialSettings = initial["Meta"];
            var finalSettings = final["Meta"];
            // A missing Meta on both sides compares equal, because DeepEquals treats two nulls as
            // equal.
            if (!JToken.DeepEquals(initialSettings?["FavoriteColor"], finalSettings?["FavoriteColor"]))
                report.Add(null, null, null, "settings metadata changed", "layer library / asset packs", false);
            return report;
        }

        /// <summary>
        /// The stored text is parsed first as it stands, then wrapped in braces as a bare property
        /// list; when it is blank or both parses fail, a small object is built from the node's $id
        /// and Items, with the stored text as $type.
        /// </summary>
        private static string ResolveRawJson(JObject node, string? stored)
        {
            if (!string.IsNullOrWhiteSpace(stored))
            {
                var marker = stored.IndexOf("\"$type\":", StringComparison.Ordinal);
                if (marker >= 0)
                    stored = stored[marker..];
                // JToken.Parse signals malformed text with JsonReaderException, which derives from
                // JsonException, so the second attempt runs.
                try { return JToken.Parse(stored).ToString(Newtonsoft.Json.Formatting.Indented); }
                catch (JsonException)
                {
                    try { return JObject.Parse("{" + stored + "}").ToString(Newtonsoft.Json.Formatting.Indented); }
                    catch (JsonException) { }
                }
            }
            var fallback = new JObject
            {
                ["$id"] = node["$id"]?.DeepClone(),
                ["$type"] = stored,
                ["Items"] = node["Items"]?.DeepClone()
            };
            return fallback.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Reduces an assembly-qualified name to its class name: "A.B.Terrain, Lib" splits at the
        /// comma to "A.B.Terrain", and the last dot segment gives "Terrain"; a missing $type gives
        /// "".
        /// </summary>
        private static string NodeType(JObject node)
        {
            var type = (string?) node["$type"] ?? "";
            return type.Split(',', StringSplitOptions.None)[0].Split('.', StringSplitOptions.None).Last();
        }

        /// <summary>
        /// Reuses the Items unwrapping in Ports to read the Graph entries, then takes one
        /// sub-object from each and drops any value that is not an object.
        /// </summary>
        private static IEnumerable<JObject> Terrains(JObject project) => Ports(project["Graph"]).Select(t => t[StringTable.Lookup(16699)]).OfType<JObject>();
        private static IEnumerable<JObject> Nodes(JToken? value)
        {
            // A Properties value that is not an object gives no nodes; otherwise only properties
            // whose names start with "terrain_" and hold objects are nodes.
            if (value is not JObject graph)
                return [];
            return graph.Properties().Where(p => p.Name.StartsWith("terrain_")).Select(p => p.Value).OfType<JObject>();
        }
        private static IEnumerable<JObject> Ports(JObject node) => Ports(node["Ports"]);
        /// <summary>
        /// Accepts either an array or an object wrapping the array under Items; any other shape
        /// gives an empty sequence.
        /// </summary>
        private static IEnumerable<JObject> Ports(JToken? value)
        {
            if (value is JObject container)
                value = container["Items"];
            if (value is null)
                return [];
            if (value is JArray array)
                return array.OfType<JObject>();
            return [];
        }
        
        public static MigrationReport ReadPayload(string json)
        {
            var serializer = Newtonsoft.Json.JsonSerializer.Create(PayloadSettings);
            using var textReader = new StringReader(json);
            using var reader = new Newtonsoft.Json.JsonTextReader(textReader) { MaxDepth = PayloadSettings.MaxDepth };
            // Reading uses the shared settings, and the same depth limit is also set on the
            // reader, so deep nesting fails during parsing.
            var report = serializer.Deserialize<MigrationReport>(reader) ?? throw new InvalidDataException("The package migration report is empty.");
            if (report.Entries is null || report.Entries.Any(e => e is null))
                throw new InvalidDataException("The package migration report contains an invalid entry.");
            // A payload with no Dummies field gets an empty list, while a missing Entries list is
            // rejected above.
            report.Dummies ??= [];
            if (report.Dummies.Any(d => d is null))
                throw new InvalidDataException("The package migration report contains an invalid entry.");
            // For each ADVICE entry (matched ordinally and case-sensitively) that has a node id, a
            // dummy record is added unless one already exists for that terrain and node.
            foreach (var entry in report.Entries.Where(e => string.Equals(e.Action, "ADVICE", StringComparison.Ordinal) && e.NodeId.HasValue))
            {
                if (!report.Dummies.Any(d => d.TerrainId == entry.TerrainId && d.NodeId == entry.NodeId!.Value))
                    report.Dummies.Add(new DummyEntry(entry.TerrainId!, entry.NodeId!.Value, entry.NodeName, null, entry.Description, null, true) { ToolboxCategory = entry.ToolboxCategory });
            }
            return report;
        }

        public string SerializePayload()
        {
            var serializer = Newtonsoft.Json.JsonSerializer.Create(PayloadSettings);
            // The invariant culture keeps the text writer's formatting independent of the
            // machine's locale.
            using var textWriter = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using var writer = new Newtonsoft.Json.JsonTextWriter(textWriter);
            serializer.Serialize(writer, this);
            // Flushing before reading the StringWriter ensures every buffered token is in the
            // returned string.
            writer.Flush();
            return textWriter.ToString();
        }

        /// <summary>
        /// No type names are written or honoured and metadata properties are not read, so payloads
        /// map only onto the declared types; nesting past 32 levels fails.
        /// </summary>
        private static readonly Newtonsoft.Json.JsonSerializerSettings PayloadSettings = new()
        {
            TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
            MetadataPropertyHandling = Newtonsoft.Json.MetadataPropertyHandling.Ignore,
            MaxDepth = 32
        };

        /// <summary>
        /// The first matching check wins, and every substring test ignores case. For example, "port
        /// added" is Cosmetic and "link removed" is Graph even with Warning set. "stored as a
        /// Dummy" with Warning is Attention, and "link rewired" or "type modernised" without
        /// Warning fall through to Dependency.
        /// </summary>
        public static string Kind(Entry entry)
        {
            var action = entry.Action ?? "";
            if (action.Contains("added", StringComparison.OrdinalIgnoreCase) || action.Contains("upgrade", StringComparison.OrdinalIgnoreCase)
                || action.Contains("versioned", StringComparison.OrdinalIgnoreCase) || action.Contains("icon", StringComparison.OrdinalIgnoreCase))
                return "Cosmetic";
            if (action.Contains("dependency", StringComparison.OrdinalIgnoreCase))
                return "Dependency";
            if (action.Contains("Graph", StringComparison.OrdinalIgnoreCase) || action.Contains("removed", StringComparison.OrdinalIgnoreCase))
                return "Graph";
            if (action.Contains("State", StringComparison.OrdinalIgnoreCase))
                return "State";
            if (entry.Warning)
                return "Attention";
            if (action.Contains("migrated", StringComparison.OrdinalIgnoreCase))
                return "Schema";
            return "Dependency";
        }

        /// <summary>
        /// Graph entries are flagged even without the Warning flag, so any action containing
        /// "removed" needs attention.
        /// </summary>
        public static bool NeedsAttention(Entry e) => e.Warning || Kind(e) is "Graph" or "Attention";

        public bool HasChanges => Entries.Count > 0;
        /// <summary>
        /// True whenever a dummy exists, even if every entry is cosmetic.
        /// </summary>
        public bool HasWarnings => Dummies.Count > 0 || Entries.Any(NeedsAttention);
        public List<Entry> Entries { get; set; } = [];
        /// <summary>
        /// Set to local time when the report is created; reading a payload replaces it with the
        /// stored value if one is present.
        /// </summary>
        public DateTimeOffset Created { get; set; } = DateTimeOffset.Now;
        public string? ProjectId { get; set; }
        public string? OriginalName { get; set; }
        public string? OriginalVersion { get; set; }
    }
}
