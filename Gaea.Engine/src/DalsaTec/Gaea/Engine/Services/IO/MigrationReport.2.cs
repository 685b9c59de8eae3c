/*
 * Records the outcome of migrating a project as a list of action entries and a list of nodes that
 * ended up as Dummy nodes, and moves that record to and from JSON. BuildReport walks two project
 * documents terrain by terrain and node by node, pairing them by id. For each pair it appends
 * entries for type changes, changed properties, lost or gained list elements, changed element
 * bodies and changed data, plus a Dummy row with a JSON snapshot. Kind and NeedsAttention classify
 * entries afterwards, and HasWarnings combines them with the Dummy list. SerializePayload and
 * ReadPayload round-trip the report with shared settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalsaTec.Gaea.Engine.Services.IO;

/// <summary>
/// Records the actions taken while migrating a project and the nodes that were
/// replaced with Dummy nodes.
/// </summary>
public sealed class MigrationReport
{
    /// <summary>
    /// Shared by SerializePayload and ReadPayload. With TypeNameHandling.None the CLR type is never
    /// taken from the JSON, and MaxDepth caps nesting at 32 levels.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        TypeNameHandling     = TypeNameHandling.None,
        MetadataPropertyHandling = MetadataPropertyHandling.ReadAhead,
        MaxDepth = 32
    };

    /// <summary>
    /// One migration action taken. Serialized as part of the report payload; the
    /// record is therefore a DTO with an init-only surface.
    /// </summary>
    public sealed record Entry(
        string TerrainId,
        int? NodeId,
        string NodeName,
        string Action,
        string Description,
        bool Warning = false)
    {
        /// <summary>
        /// This is not a constructor parameter, so Add and BuildReport leave it null. ReadPayload
        /// copies it onto any Dummy rows it backfills from entries.
        /// </summary>
        public string ToolboxCategory { get; init; }
    }

    /// <summary>
    /// A node that required a Dummy, together with the JSON snapshot of the original node.
    /// </summary>
    public sealed record DummyEntry(
        string TerrainId,
        int NodeId,
        string NodeName,
        string OriginalType,
        string Reason,
        string OriginalJson,
        bool CompleteSnapshot)
    {
        /// <summary>
        /// This is init-only, and none of the shown builders set it, so only deserialized or
        /// backfilled rows carry a value.
        /// </summary>
        public string ToolboxCategory { get; init; }
    }

    /// <summary>
    /// Settable so the deserializer can replace the list. A payload may therefore leave it null,
    /// which ReadPayload turns back into an empty list.
    /// </summary>
    public List<DummyEntry> Dummies { get; set; } = [];
    public string              ProjectId      { get; set; }
    public string              OriginalName   { get; set; }
    public string              OriginalVersion { get; set; }
    /// <summary>
    /// Defaults to the local time of construction. A deserialized report takes the stored value
    /// instead when the payload has one.
    /// </summary>
    public DateTimeOffset      Created        { get; set; } = DateTimeOffset.Now;
    public List<Entry>         Entries        { get; set; } = [];

    /// <summary>Migration actions were taken for at least one node or the project.</summary>
    public bool HasChanges => Entries.Count > 0;

    /// <summary>
    /// Something needs follow-up: Dummy nodes, or entries that need attention.
    /// </summary>
    public bool HasWarnings => Dummies.Count > 0 || Entries.Any(NeedsAttention);

    /// <summary>
    /// Appends an entry (node-level, or project-level when <paramref name="nodeId"/> is null).
    /// </summary>
    public void Add(string terrainId, int? nodeId, string name, string action, string description, bool warning = false)
        => Entries.Add(new(terrainId, nodeId, name, action, description, warning));

    /// <summary>
    /// Compares the nodes of two project documents and reports changed node types,
    /// changed properties, list elements and the nodes that were replaced with Dummy nodes.
    /// </summary>
    internal static MigrationReport BuildReport(JObject raw, JObject expected)
    {
        // Keys and labels all come from ResourceStrings lookups. The lookups for node and terrain
        // ids below use different numbers than this one.
        string idKey = ResourceStrings.LookupString(32519);
        string nodesKey = ResourceStrings.LookupString(17202);
        string nameKey = ResourceStrings.LookupString(17739);
        string dummyType = ResourceStrings.LookupString(17785);

        // ProjectId and OriginalVersion are read from the raw document only. The version falls
        // back to a second property of the same parent when the first is missing.
        var report = new MigrationReport { ProjectId = (string)raw[idKey] };
        report.OriginalVersion = (string)(raw[ResourceStrings.LookupString(17314)]?[ResourceStrings.LookupString(17345)] ?? raw[ResourceStrings.LookupString(17314)]?[ResourceStrings.LookupString(17154)]);
        // Terrains of the raw document are keyed by a string id, with a missing id mapped to "".
        // Two raw terrains with the same id make ToDictionary throw.
        Dictionary<string, JObject> expectedTerrains = ExplicitTerrains(raw).ToDictionary(t => (string)t[ResourceStrings.LookupString(16924)] ?? "", StringComparer.Ordinal);
        // Only terrains of the expected document that match a raw terrain by id are compared.
        // Terrains present only in raw produce no entries.
        foreach (var actual in ExplicitTerrains(expected))
        {
            string id = (string)actual[idKey] ?? "";
            if (!expectedTerrains.TryGetValue(id, out var original))
                continue;
            // Raw nodes are keyed by an int, and a duplicate id throws. In this loop "before" is
            // the expected document's node and "after" is the raw node with the same id.
            var originalNodes = NodeObjects(original[nodesKey]).ToDictionary(n => (int)n[ResourceStrings.LookupString(18684)]);
            foreach (var before in NodeObjects(actual[nodesKey]))
            {
                // Nodes with no id, or with no raw counterpart, are skipped silently.
                int? nodeIdValue = before[idKey]?.Value<int>();
                if (!nodeIdValue.HasValue)
                    continue;
                int nodeId = nodeIdValue.Value;
                if (!originalNodes.TryGetValue(nodeId, out var after))
                    continue;

                // The name falls back to the short type name, so an unnamed node is still
                // identifiable in the report.
                string name = (string)before[nameKey] ?? TypeName(before);
                string afterType = TypeName(after);
                string beforeType = TypeName(before);

                if (beforeType == dummyType)
                {
                    // The original type prefers the expected node's own property and falls back to
                    // a property of the raw node.
                    string originalType = (string)before[ResourceStrings.LookupString(17781)] ?? (string)after[ResourceStrings.LookupString(18076)];
                    string reasonText = (string)before[ResourceStrings.LookupString(18069)];
                    string reason = ResourceStrings.LookupString(18104);
                    if (!string.IsNullOrWhiteSpace(reasonText))
                    {
                        // The reason is the trimmed text before the marker. Without a marker, or
                        // with blank text, the default looked-up reason stands.
                        int index = reasonText.IndexOf(ResourceStrings.LookupString(18819), StringComparison.Ordinal);
                        if (index >= 0)
                            reason = reasonText.Substring(0, index).Trim();
                    }
                    // The snapshot is complete only when the raw node is not itself a Dummy; its
                    // full JSON is then kept. Otherwise the JSON is rebuilt from the reason text
                    // by RestoreSnapshot.
                    bool complete = afterType != dummyType;
                    string json = complete ? after.ToString(Formatting.Indented) : RestoreSnapshot(before, reasonText);
                    report.Dummies.Add(new DummyEntry(id, nodeId, name, originalType, reason, json, complete));
                }

                // A type change is flagged as a warning only when the expected node is a Dummy.
                // That case also gets its own action and description.
                if (afterType != beforeType)
                    report.Add(id, nodeId, name,
                        beforeType == dummyType ? ResourceStrings.LookupString(18858) : ResourceStrings.LookupString(18873),
                        beforeType == dummyType ? afterType + ResourceStrings.LookupString(18890) : afterType + ResourceStrings.LookupString(18900) + beforeType,
                        beforeType == dummyType);

                // Takes the union of property names from both nodes, so a key present on only one
                // side counts as changed. Keys with the excluded prefix and four excluded names
                // are never compared.
                var changed = after.Properties().Select(p => p.Name)
                    .Union(before.Properties().Select(p => p.Name))
                    .Where(key => !key.StartsWith(ResourceStrings.LookupString(18687))
                                  && key != ResourceStrings.LookupString(18677)
                                  && key != ResourceStrings.LookupString(18667)
                                  && key != ResourceStrings.LookupString(18457)
                                  && key != ResourceStrings.LookupString(18441))
                    .Where(key => !JToken.DeepEquals(after[key], before[key]))
                    .ToArray();
                // Property changes are not reported for Dummy nodes, because their properties no
                // longer describe the original node.
                if (changed.Length > 0 && beforeType != dummyType)
                    report.Add(id, nodeId, name, ResourceStrings.LookupString(18716), string.Join(ResourceStrings.LookupString(18695), changed));

                // Each list element is matched by name so that items lost or gained in the
                // migration are reported even when the surrounding list survived.
                var newElements = ListElements(after).ToArray();
                // Both arrays are materialized once, because each element below is checked against
                // the whole other array.
                var oldElements = ListElements(before).ToArray();
                foreach (var old in oldElements)
                {
                    string elementName = (string)old[nameKey];
                    if (!newElements.Any(e => (string)e[ResourceStrings.LookupString(17000)] == elementName))
                        report.Add(id, nodeId, name, ResourceStrings.LookupString(18723), elementName);
                }
                foreach (var @new in newElements)
                {
                    string elementName = (string)@new[nameKey];
                    if (!oldElements.Any(e => (string)e[ResourceStrings.LookupString(17300)] == elementName))
                        report.Add(id, nodeId, name, ResourceStrings.LookupString(18766), elementName);
                    // A body that deep-equals any old element's body is unchanged. Otherwise
                    // sameShape asks whether some old body matches it on two sub-keys; if none
                    // does, the entry is a warning.
                    if (@new[ResourceStrings.LookupString(18792)] is JObject body
                        && !oldElements.Any(e => e[ResourceStrings.LookupString(17903)] is JObject other && JToken.DeepEquals(body, other)))
                    {
                        bool sameShape = oldElements.Any(e => e[ResourceStrings.LookupString(18493)] is JObject other
                                                              && JToken.DeepEquals(body[ResourceStrings.LookupString(18466)], other[ResourceStrings.LookupString(18466)])
                                                              && JToken.DeepEquals(body[ResourceStrings.LookupString(20324)], other[ResourceStrings.LookupString(20324)]));
                        string separator = ResourceStrings.LookupString(19139);
                        // The description joins four body values with the separator, using the
                        // same joining text as the type-change description.
                        string description = $"{body[ResourceStrings.LookupString(19147)]}{separator}{body[ResourceStrings.LookupString(19172)]}{ResourceStrings.LookupString(18900)}{body[ResourceStrings.LookupString(18962)]}{separator}{body[ResourceStrings.LookupString(18957)]}";
                        report.Add(id, nodeId, name, sameShape ? ResourceStrings.LookupString(19116) : ResourceStrings.LookupString(19079), description, !sameShape);
                    }
                }

                string dataKey = ResourceStrings.LookupString(19002);
                // Data changes are reported only when the expected node has data. Data that
                // appears only on the raw side is ignored.
                if (!JToken.DeepEquals(after[dataKey], before[dataKey]) && before[dataKey] != null)
                    report.Add(id, nodeId, name, ResourceStrings.LookupString(18976), ResourceStrings.LookupString(19027), true);
            }

            // This terrain-level comparison runs once per matched terrain and is recorded with a
            // null node id.
            if (!JToken.DeepEquals(original[ResourceStrings.LookupString(19347)], actual[ResourceStrings.LookupString(19347)]))
                report.Add(id, null, null, ResourceStrings.LookupString(19332), ResourceStrings.LookupString(19382));
        }
        // This project-level comparison is recorded with a null terrain and a null node and is
        // always a warning.
        if (!JToken.DeepEquals(raw[ResourceStrings.LookupString(17314)]?[ResourceStrings.LookupString(19002)], expected[ResourceStrings.LookupString(17314)]?[ResourceStrings.LookupString(19002)]))
            report.Add(null, null, null, ResourceStrings.LookupString(19405), ResourceStrings.LookupString(19221), true);
        return report;
    }

    /// <summary>
    /// Rebuilds the original JSON of a Dummy node from its stored reason text, or wraps
    /// the text in a minimal object when it cannot be parsed.
    /// </summary>
    private static string RestoreSnapshot(JObject node, string reasonText)
    {
        // Blank text skips both parse attempts and goes straight to the minimal object.
        if (!string.IsNullOrWhiteSpace(reasonText))
        {
            int index = reasonText.IndexOf(ResourceStrings.LookupString(8691), StringComparison.Ordinal);
            // Everything up to and including the character at the marker's index is dropped before
            // parsing.
            if (index >= 0)
                reasonText = reasonText.Substring(index + 1);
            try
            {
                return JToken.Parse(reasonText).ToString(Formatting.Indented);
            }
            catch (JsonException)
            {
                try
                {
                    // On a second failure the exception is swallowed, and the code falls through
                    // to the minimal object below.
                    return JObject.Parse(ResourceStrings.LookupString(9499) + reasonText + ResourceStrings.LookupString(9481)).ToString(Formatting.Indented);
                }
                catch (JsonException)
                {
                }
            }
        }

        var snapshot = new JObject();
        string headKey = ResourceStrings.LookupString(9483);
        // Only two properties of the node are copied, each as a deep clone, plus the possibly
        // trimmed reason text.
        snapshot[headKey] = node[headKey]?.DeepClone();
        snapshot[ResourceStrings.LookupString(9581)] = reasonText;
        string tailKey = ResourceStrings.LookupString(9885);
        snapshot[tailKey] = node[tailKey]?.DeepClone();
        return snapshot.ToString(Formatting.Indented);
    }

    private static string TypeName(JObject o)
    {
        string type = (string)o[ResourceStrings.LookupString(10476)] ?? ResourceStrings.LookupString(10271);
        // This keeps the part before the first comma, then its last dot-separated segment. For
        // example, "A.B.C, Lib" yields "C".
        return type.Split(',', StringSplitOptions.None)[0].Split('.', StringSplitOptions.None).Last();
    }

    /// <summary>
    /// The terrain list may be a bare array or an object wrapping one. Each element contributes its
    /// nested object, and elements without one are dropped.
    /// </summary>
    private static IEnumerable<JObject> ExplicitTerrains(JObject raw)
        => ListElements(raw[ResourceStrings.LookupString(10297)]).Select(t => t[ResourceStrings.LookupString(18474)]).OfType<JObject>();

    /// <summary>
    /// A non-object yields nothing. Properties whose names start with the excluded prefix are
    /// skipped, as are values that are not objects.
    /// </summary>
    private static IEnumerable<JObject> NodeObjects(JToken token)
    {
        if (token is not JObject container)
            return Enumerable.Empty<JObject>();
        return container.Properties()
            .Where(p => !p.Name.StartsWith(ResourceStrings.LookupString(18522)))
            .Select(p => p.Value)
            .OfType<JObject>();
    }

    /// <summary>
    /// Reads one property of the node, then applies the same array-or-wrapper rule as the overload
    /// below.
    /// </summary>
    private static IEnumerable<JObject> ListElements(JObject parameters) => ListElements(parameters[ResourceStrings.LookupString(10281)]);

    private static IEnumerable<JObject> ListElements(JToken token)
    {
        var wrapper = token as JObject;
        // An object must hold the array under a looked-up key, while any other token must be the
        // array itself. Anything else, including null, gives an empty sequence.
        if ((wrapper != null ? wrapper[ResourceStrings.LookupString(10323)] : token) is not JArray array)
            return Enumerable.Empty<JObject>();
        return array.OfType<JObject>();
    }

    /// <summary>
    /// Classifies an entry by the wording of its action.
    /// </summary>
    public static string Kind(Entry entry)
    {
        // A null action is treated as empty. The checks then run in order and the first match
        // wins.
        string action = entry.Action ?? "";
        if (action.Contains(ResourceStrings.LookupString(11882), StringComparison.OrdinalIgnoreCase)
            || action.Contains(ResourceStrings.LookupString(12189), StringComparison.OrdinalIgnoreCase)
            || action.Contains(ResourceStrings.LookupString(12726), StringComparison.OrdinalIgnoreCase)
            || action.Contains(ResourceStrings.LookupString(12752), StringComparison.OrdinalIgnoreCase))
            return ResourceStrings.LookupString(12789);
        if (action.Contains(ResourceStrings.LookupString(12781), StringComparison.OrdinalIgnoreCase))
            return ResourceStrings.LookupString(12568);
        if (action.Contains(ResourceStrings.LookupString(12562), StringComparison.OrdinalIgnoreCase)
            || action.Contains(ResourceStrings.LookupString(12594), StringComparison.OrdinalIgnoreCase))
            return ResourceStrings.LookupString(12562);
        if (action.Contains(ResourceStrings.LookupString(12588), StringComparison.OrdinalIgnoreCase))
            return ResourceStrings.LookupString(12588);
        // Warning is checked only after the first four groups. A warning entry whose action
        // matches none of them returns the warning kind even if it also contains the next text.
        if (entry.Warning)
            return ResourceStrings.LookupString(12631);
        if (action.Contains(ResourceStrings.LookupString(16079), StringComparison.OrdinalIgnoreCase))
            return ResourceStrings.LookupString(16120);
        return ResourceStrings.LookupString(12568);
    }

    /// <summary>True when an entry needs follow-up attention.</summary>
    public static bool NeedsAttention(Entry e)
    {
        if (e.Warning)
            return true;
        string kind = Kind(e);
        // A non-warning entry needs attention only when Kind returns one of two looked-up values.
        return kind == ResourceStrings.LookupString(1062) || kind == ResourceStrings.LookupString(1118);
    }

    /// <summary>
    /// Serializes the report to JSON so that <see cref="ReadPayload"/> can read it back.
    /// </summary>
    public string SerializePayload()
    {
        // The text writer uses the invariant culture. Flush moves any buffered text into the
        // StringWriter before it is read.
        var serializer = JsonSerializer.Create(JsonSettings);
        using var sw = new StringWriter(CultureInfo.InvariantCulture);
        using var j = new JsonTextWriter(sw);
        serializer.Serialize(j, this);
        j.Flush();
        return sw.ToString();
    }

    /// <summary>
    /// Reads a report from its JSON payload.
    /// </summary>
    /// <exception cref="InvalidDataException">The payload was missing or malformed.</exception>
    public static MigrationReport ReadPayload(string json)
    {
        // Every failure, including null input, malformed JSON and a literal null model, surfaces
        // as InvalidDataException.
        if (json == null)
            throw new InvalidDataException(ResourceStrings.LookupString(10340));
        var serializer = JsonSerializer.Create(JsonSettings);
        using var sr = new StringReader(json);
        using var j = new JsonTextReader(sr) { MaxDepth = 32 };
        MigrationReport model;
        try
        {
            model = serializer.Deserialize<MigrationReport>(j);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(ResourceStrings.LookupString(10340), ex);
        }
        if (model == null)
            throw new InvalidDataException(ResourceStrings.LookupString(10340));
        // These null checks must come first, because the backfill below reads fields of every
        // entry and every Dummy row.
        if (model.Entries == null || model.Entries.Any(e => e == null))
            throw new InvalidDataException(ResourceStrings.LookupString(10647));
        model.Dummies ??= [];
        if (model.Dummies.Any(e => e == null)) throw new InvalidDataException(ResourceStrings.LookupString(10657));

        // Backfill Dummy rows for node entries of the Dummy action that have no row yet.
        var fromEntries = model.Entries
            .Where(e => e.Action == ResourceStrings.LookupString(20664) && e.NodeId.HasValue);
        // A Dummy row is backfilled only when none exists for the same terrain and node. The
        // entry's description becomes the reason, with no original type, no JSON and an incomplete
        // snapshot.
        foreach (var e in fromEntries)
            if (!model.Dummies.Any(d => d.TerrainId == e.TerrainId && d.NodeId == e.NodeId.Value))
                model.Dummies.Add(new DummyEntry(e.TerrainId, e.NodeId.Value, e.NodeName, null, e.Description, null, false) { ToolboxCategory = e.ToolboxCategory });
        return model;
    }
}
