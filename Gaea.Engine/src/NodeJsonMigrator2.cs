/*
 * Upgrades project JSON text. It parses the text, runs the document migration only when the graph
 * version is legacy, and then always runs recovery. When the input has a particular top-level
 * property, it also compares a pre-migration copy with the result to build a report. Helpers later
 * rewrite node identifiers through remap results, tag unrecognised nodes with a snapshot of their
 * settings, and move nested unrecognised objects into a serialized values list. The settable
 * resolver and warning handler are static and shared, so every migration reads whatever was last
 * assigned.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Engine.Services.IO;

internal static partial class NodeJsonMigrator2
{
    internal const string DummyNodeType = "DalsaTec.Gaea.Nodes.Dummy, Gaea.Nodes";
    private const string Gaea2NodeNamespace = "DalsaTec.Gaea.Nodes.";

    internal static Func<JObject, Guid?>? ClutResolver { get; set; }
    internal static Action<string>? WarningHandler { get; set; }

    internal static string MigrateText(string json) => MigrateTextOnly(json);

    internal static string MigrateTextOnly(string json) => MigrateTextWithReport(json, out _);

    /// <summary>
    /// The report stays null unless the original document had the property checked below. Output is
    /// always compact, with no indentation.
    /// </summary>
    internal static string MigrateTextWithReport(string json, out MigrationReport? report)
    {
        report = null;

        JToken token;
        // Disabling date parsing keeps date-like strings as plain strings, so they are written
        // back exactly as read.
        using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
        {
            token = JToken.Load(reader);
        }

        // A root that is an array or a scalar is not treated as a project, and the original text
        // is returned unchanged.
        if (token is not JObject gaea1Project)
            return json;

        // The deep clone is a frozen pre-migration copy for the report, unaffected by any in-place
        // edits made later.
        var originalProject = gaea1Project[StringTable.Lookup(30594)] is not null
            ? (JObject)gaea1Project.DeepClone()
            : null;

        if (NodeJsonMigrator.IsLegacyGraphVersion(gaea1Project))
        {
            var context = new Gaea2NodeMigration.Context
            {
                AllowLossyMigration = true,
                ResolveCLUT = ClutResolver,
                Warning = WarningHandler
            };

            gaea1Project = NodeJsonMigrator.MigrateDocument(gaea1Project, context);
        }

        JsonRecovery.RecoverJson(gaea1Project);

        if (originalProject is not null)
            report = MigrationReport.Compare(originalProject, gaea1Project);

        return gaea1Project.ToString(Formatting.None);
    }

    /// <summary>
    /// Returns true only when both nested objects exist and the first of the two version properties
    /// that is present parses as a version with major number 2. A missing or unparsable version
    /// gives false.
    /// </summary>
    internal static bool IsVersionFourNode(JObject gaea1Project)
    {
        if (gaea1Project[StringTable.Lookup(31106)] is not JObject gaea2Project ||
            gaea1Project[StringTable.Lookup(31197)] is not JObject gaea1Nodes)
            return false;

        var version = gaea2Project[StringTable.Lookup(32185)]?.Value<string>()
            ?? gaea2Project[StringTable.Lookup(32709)]?.Value<string>();

        return Version.TryParse(version, out var result) && result.Major == 2;
    }

    private static void fixChannelReferences(JObject gaea1Project, Gaea2NodeMigration.Context migrationContext)
    {
        var nodesArray = gaea1Project[StringTable.Lookup(16569)]?[StringTable.Lookup(16547)] as JArray
            ?? throw new JsonSerializationException("Unable to find nodes while fixing channel references.");

        foreach (var node in nodesArray.OfType<JObject>())
        {
            if (node[StringTable.Lookup(16402)]?[StringTable.Lookup(16442)] is JObject transformNode)
                fixChannelReferenceProperties(transformNode, migrationContext);
        }
    }

    private static IEnumerable<JObject> enumerateTransformNodes(JObject gaea1Project)
    {
        var nodesArray = gaea1Project[StringTable.Lookup(20272)]?[StringTable.Lookup(20317)] as JArray;
        return nodesArray is null ? [] : nodesArray.OfType<JObject>();
    }

    /// <summary>
    /// Rewrites each transform node's identifier through the remap result: types containing "OutG"
    /// use the output mapping, and all others use the input mapping.
    /// </summary>
    private static void fixOutputRefValues(JObject project, Gaea2NodeMigration.Result result)
    {
        var seenNodeIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in enumerateTransformNodes(project))
        {
            var nodeId = node[StringTable.Lookup(20706)]?.Value<string>();
            if (nodeId is null) continue;
            var type = node[StringTable.Lookup(20711)]?.Value<string>() ?? "";
            var newId = type.Contains("OutG", StringComparison.Ordinal)
                ? result.RemapOutput(nodeId)
                : result.RemapInput(nodeId);
            // The collision check runs before the unchanged-id shortcut, so an id that maps to
            // itself still collides with another node remapped onto it.
            if (!seenNodeIds.Add(newId))
                throw new JsonSerializationException(
                    $"Discrete mode ID collision: ID {newId} is shared by multiple nodes. " +
                    $"This can corrupt node linkages. Please reassign node IDs.");
            if (newId == nodeId) continue;
            node[StringTable.Lookup(20706)] = newId;
            // The secondary property follows the new id only when it is absent or still equals the
            // old id. For example, when id 5 becomes 12, a secondary value of 5 becomes 12, but a
            // value of 7 is left alone.
            if (node[StringTable.Lookup(21075)] is not null && node[StringTable.Lookup(21075)]?.Value<string>() != nodeId)
                continue;
            node[StringTable.Lookup(21075)] = newId;
        }
    }

    private static void remapRefValue(JObject node, string idKey, string valueKey,
        Dictionary<int, Gaea2NodeMigration.Result> results, bool isInput)
    {
        // Nothing changes when the device number is missing, has no remap result, or the value
        // property is absent.
        var oldDeviceNumber = node[idKey]?.Value<int>();
        if (!oldDeviceNumber.HasValue || !results.TryGetValue(oldDeviceNumber.Value, out var r))
            return;
        var oldValue = node[valueKey]?.Value<string>();
        if (oldValue is null) return;
        node[valueKey] = isInput ? r.RemapInput(oldValue) : r.RemapOutput(oldValue);
    }

    internal static void ApplyNodeFixups(JToken project)
    {
        // A token that is not a container yields no nodes.
        var containers = project as JContainer;
        var nodes = containers is not null
            ? containers.DescendantsAndSelf().OfType<JObject>().ToArray()
            : [];

        for (int nodeIndex = 0; nodeIndex < nodes.Length; nodeIndex++)
        {
            var node = nodes[nodeIndex];
            var nodeType = node[StringTable.Lookup(21919)]?.Value<string>();
            if (!isNodeTypeName(nodeType))
                continue;
            if (node[StringTable.Lookup(21909)] is null || node[StringTable.Lookup(21899)] is null)
                continue;

            if (!isKnownNodeType(nodeType))
                MarkMigrated(node);
        }
    }

    internal static void MarkMigrated(JObject node, string? oldValue = null)
    {
        // The marker check makes repeat calls a no-op, so a node keeps the snapshot from its first
        // migration.
        var currentV = node[StringTable.Lookup(22152)]?.Value<string>();
        if (currentV == StringTable.Lookup(22150)) return;

        // The indented object text has its outer braces stripped and is trimmed, leaving only the
        // property lines. For example, {"a":1} becomes "a": 1. The length guard covers text
        // shorter than two characters.
        var snapshot = copyUserProperties(node).ToString(Formatting.Indented);
        snapshot = snapshot.Length < 2
            ? snapshot
            : snapshot.Substring(1, snapshot.Length - 2).Trim();

        // The previous marker value is read before it is overwritten, so it is preserved in a
        // separate property.
        node[StringTable.Lookup(22231)] = currentV;
        // A non-blank oldValue is placed in front of the snapshot between two fixed strings.
        node[StringTable.Lookup(22271)] = string.IsNullOrWhiteSpace(oldValue)
            ? snapshot
            : StringTable.Lookup(22593) + oldValue + StringTable.Lookup(22641) + snapshot;
        node[StringTable.Lookup(22152)] = StringTable.Lookup(22150);
    }

    private static JObject copyUserProperties(JObject node)
    {
        // Deep clones keep the snapshot independent of later edits to the node.
        var copy = new JObject();
        foreach (var property in node.Properties())
        {
            var name = property.Name;
            var skip = name.StartsWith(StringTable.Lookup(23022), StringComparison.Ordinal)
                || name == StringTable.Lookup(22801)
                || name == StringTable.Lookup(24162)
                || name == StringTable.Lookup(24479)
                || name == StringTable.Lookup(24501);
            if (!skip)
                copy[name] = property.Value.DeepClone();
        }
        return copy;
    }

    private static bool isNodeTypeName(string? typeName)
    {
        if (typeName is null)
            return false;
        return typeName.StartsWith(StringTable.Lookup(8197), StringComparison.Ordinal);
    }

    internal static void MigrateNestedNodes(JObject node)
    {
        var migrated = new JArray();
        // Candidates are collected before any removal. The ancestor check then skips objects
        // nested inside a candidate already detached earlier in this loop, because their ancestor
        // chain no longer reaches the node.
        var candidates = node.Descendants().OfType<JObject>()
            .Where(o => o[StringTable.Lookup(12563)] is not null)
            .ToArray();

        for (int index = 0; index < candidates.Length; index++)
        {
            var candidate = candidates[index];
            if (!candidate.Ancestors().Contains(node))
                continue;

            var typeName = candidate[StringTable.Lookup(9461)]?.Value<string>();
            // Objects with a blank type are kept in place, as are known types, objects under
            // certain property names, and objects containing either of two legacy properties
            // anywhere within them.
            if (string.IsNullOrWhiteSpace(typeName) || isKnownNodeType(typeName)
                || isInsideSkippedProperty(candidate, node) || hasLegacyDescendants(candidate))
                continue;

            migrated.Add(new JObject
            {
                [StringTable.Lookup(9232)] = candidate.Path,
                [StringTable.Lookup(10070)] = typeName,
                [StringTable.Lookup(10050)] = StringTable.Lookup(10099),
                [StringTable.Lookup(10396)] = candidate.DeepClone()
            });

            switch (candidate.Parent)
            {
                case JProperty property:
                    property.Remove();
                    break;
                case JArray:
                    // Inside an array the object is replaced with null rather than removed, so
                    // sibling indices and the paths recorded for later candidates stay valid.
                    candidate.Replace(JValue.CreateNull());
                    break;
            }
        }

        // When nothing moved, the values property is left untouched.
        if (migrated.Count == 0)
            return;

        appendValues(node, migrated);
    }

    private static bool hasLegacyDescendants(JObject node) =>
        node.DescendantsAndSelf().OfType<JObject>()
            .Any(o => o[StringTable.Lookup(12589)] is not null || o[StringTable.Lookup(13347)] is not null);

    private static bool isInsideSkippedProperty(JObject node, JObject root) =>
        node.Ancestors()
            .TakeWhile(ancestor => !ReferenceEquals(ancestor, root))
            .OfType<JProperty>()
            .Any(p => p.Name == StringTable.Lookup(13418)
                || p.Name == StringTable.Lookup(13714)
                || p.Name == StringTable.Lookup(13707));

    private static void appendValues(JObject node, JArray jArray)
    {
        // An existing value that parses as a JSON array gets the new entries appended after its
        // own. The result is always stored back as a compact string.
        var values = node[StringTable.Lookup(10738)]?.Value<string>();
        if (values != null) {
            try {
                var valuesArray = JArray.Parse(values);
                if (valuesArray != null)
                {
                    foreach (var token in jArray)
                        valuesArray.Add(token.DeepClone());

                    jArray = valuesArray;
                }
            } catch (JsonException) {
                // Unparsable existing text is not discarded. It is kept as the first entry,
                // wrapped in an object with a fixed marker.
                jArray.Insert(0, new JObject
                {
                    [StringTable.Lookup(11411)] = StringTable.Lookup(11847),
                    [StringTable.Lookup(12188)] = values
                });
            }
        }
        node[StringTable.Lookup(10738)] = jArray.ToString(Formatting.None);
    }
}
