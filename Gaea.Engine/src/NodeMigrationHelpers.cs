/*
 * Rewrites parsed Gaea graph JSON in place. An object document that NodeJsonMigration reports as
 * legacy is migrated with the static CLUT resolver and warning handler. Every object document is
 * then sanitized and reindented. The other helpers work on the same JObject tree. They rename node
 * paths and connection ports from per-node migration results, and turn Gaea node objects into
 * dummy nodes that keep their data as text. They also move unsupported typed objects into a
 * LostLegacyDummies string on the graph. ClutResolver and WarningHandler are static, so they must
 * be set before migration runs for the context to receive them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Engine.Services.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Applies Gaea 2 node migrations to parsed graph JSON.
/// </summary>
internal static partial class NodeMigrationHelpers
{
    internal const string DummyNodeTypeName = "DalsaTec.Gaea.Nodes.Dummy, Gaea.Nodes";
    private const string NodeTypePrefix = "DalsaTec.Gaea.Nodes.";
    internal static Func<JObject, Guid?> ClutResolver { get; set; }
    internal static Action<string> WarningHandler { get; set; }

    internal static string MigrateText(string json)
    {
        return MigrateTextWithoutReport(json);
    }

    internal static string MigrateTextWithoutReport(string json)
    {
        return MigrateTextWithReport(json, out _);
    }

    /// <summary>
    /// The report stays null unless the document is an object with a "magic" key. The returned text
    /// is always indented JSON, except when the root is not an object.
    /// </summary>
    internal static string MigrateTextWithReport(string json, out MigrationReport report)
    {
        report = null;
        Newtonsoft.Json.Linq.JToken token;
        using (var stringReader = new StringReader(json))
        using (var jsonReader = new JsonTextReader(stringReader))
        {
            // Without this, date-like strings would be parsed into DateTime values and written
            // back in a different format.
            jsonReader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
            token = JToken.Load(jsonReader);
        }
        if (!(token is JObject document))
            return json;
        // The deep clone is taken before migration and sanitizing, so the report compares the
        // untouched input with the final document.
        var original = document["magic"] != null ? (JObject)document.DeepClone() : null;
        if (NodeJsonMigration.IsLegacyVersion(document))
        {
            var context = new Gaea2NodeMigration.Context
            {
                AllowLossyMigration = false,
                ResolveCLUT = ClutResolver,
                Warning = WarningHandler
            };
            document = NodeJsonMigration.MigrateGraph(document, context);
        }

        JsonReferenceSanitizer.CleanDocument(document);
        if (original != null)
            report = MigrationReport.Compare(original, document);
        return document.ToString(Newtonsoft.Json.Formatting.Indented);
    }

    /// <summary>
    /// Missing build or metadata objects, or an unparsable version, count as version three. Only a
    /// parsed major other than 3, such as "2.1.0", returns false.
    /// </summary>
    internal static bool IsMajorVersionThree(Newtonsoft.Json.Linq.JObject document)
    {
        if (!(document["build"] is JObject build) || !(document["metadata"] is JObject))
            return true;
        Newtonsoft.Json.Linq.JToken versionToken = build["gaeaversion"];
        var versionText = versionToken == null ? null : versionToken.Value<string>();
        // "gaeaversion" takes priority; "product_version" is read only when it is absent or null.
        if (versionText == null)
        {
            Newtonsoft.Json.Linq.JToken productVersionToken = build["product_version"];
            versionText = productVersionToken == null ? null : productVersionToken.Value<string>();
        }
        if (System.Version.TryParse(versionText, out var version))
            return version.Major == 3;
        return true;
    }

    private static void MigrateNodeList(JObject graph, Gaea2NodeMigration.Context context)
    {
        Newtonsoft.Json.Linq.JToken nodes = graph["nodes"];
        Newtonsoft.Json.Linq.JToken nodeListToken = nodes == null ? null : nodes["nodeList"];
        // Unlike GetNodeList, a missing node list is an error here rather than an empty sequence.
        var nodeList = nodeListToken as JArray ?? throw new JsonSerializationException("Legacy Gaea 2 graph is missing nodes.nodeList.");
        foreach (var entry in nodeList.OfType<JObject>())
        {
            Newtonsoft.Json.Linq.JToken node = entry["node"];
            Newtonsoft.Json.Linq.JToken typeToken = node == null ? null : node["$type"];
            var nodeData = typeToken as JObject;
            // Only entries whose node's "$type" value is itself an object are migrated; string or
            // missing values are skipped.
            if (nodeData != null)
                MigrateNode(nodeData, context);
        }
    }

    private static IEnumerable<JObject> GetNodeList(JObject graph)
    {
        Newtonsoft.Json.Linq.JToken nodes = graph["nodes"];
        Newtonsoft.Json.Linq.JToken nodeListToken = nodes == null ? null : nodes["nodeList"];
        return nodeListToken is not JArray nodeList ? Enumerable.Empty<JObject>() : nodeList.OfType<JObject>();
    }

    private static void RemapNodePaths(JObject graph, Gaea2NodeMigration.Result result)
    {
        // Ordinal comparison means paths differing only in case count as distinct.
        var usedPaths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in GetNodeList(graph))
        {
            Newtonsoft.Json.Linq.JToken pathToken = node["nodePath"];
            var oldPath = pathToken == null ? null : pathToken.Value<string>();
            if (oldPath == null)
                continue;
            Newtonsoft.Json.Linq.JToken typeToken = node["$type"];
            var typeName = (typeToken == null ? null : typeToken.Value<string>()) ?? "";
            // A type name containing "OutputNode" in any case selects the output mapping; every
            // other node, including one with no type, uses the input mapping.
            var newPath = typeName.Contains("OutputNode", StringComparison.OrdinalIgnoreCase) ? result.RemapOutput(oldPath) : result.RemapInput(oldPath);
            // The duplicate check also covers unchanged paths, so two nodes sharing a path throw
            // even when neither is renamed.
            if (!usedPaths.Add(newPath))
                throw new JsonSerializationException($"Gaea 2 migration mapped multiple nodes to '{newPath}'.");
            if (newPath == oldPath)
                continue;
            node["nodePath"] = newPath;
            // outputNodePath follows the rename only when it held the same old path; a different
            // or missing value is left as is.
            if (node["outputNodePath"] == null)
                continue;
            Newtonsoft.Json.Linq.JToken outputToken = node["outputNodePath"];
            var outputPath = outputToken == null ? null : outputToken.Value<string>();
            if (outputPath != oldPath)
                continue;
            node["outputNodePath"] = newPath;
        }
    }

    private static void RemapConnection(JObject connection, string idKey, string portKey, Dictionary<int, Gaea2NodeMigration.Result> results, bool isInput)
    {
        Newtonsoft.Json.Linq.JToken idToken = connection[idKey];
        var id = idToken == null ? null : idToken.Value<int?>();
        // Connections whose node id is absent, null or has no migration result are left unchanged,
        // as are those with no port value.
        if (id == null || !results.TryGetValue(id.Value, out var result))
            return;
        Newtonsoft.Json.Linq.JToken portToken = connection[portKey];
        var port = portToken == null ? null : portToken.Value<string>();
        if (port == null)
            return;
        connection[portKey] = isInput ? result.RemapInput(port) : result.RemapOutput(port);
    }

    internal static void NormalizeDescendants(Newtonsoft.Json.Linq.JToken root)
    {
        var container = root as JContainer;
        // The objects are copied to an array first because ArchiveNode changes the tree during the
        // loop. A non-container root yields nothing.
        foreach (var node in container != null ? container.DescendantsAndSelf().OfType<JObject>().ToArray() : Array.Empty<JObject>())
        {
            Newtonsoft.Json.Linq.JToken typeToken = node["$type"];
            var typeName = typeToken == null ? null : typeToken.Value<string>();
            // Nodes are archived only when the "$type" value is a Gaea node type that is not
            // supported and both connection keys are present.
            if (!IsGaeaNodeType(typeName) || node["inputNodeIds"] == null || node["outputNodeId"] == null || IsSupportedNodeType(typeName))
                continue;
            ArchiveNode(node);
        }
    }

    internal static void ArchiveNode(Newtonsoft.Json.Linq.JObject node, string reason = null)
    {
        Newtonsoft.Json.Linq.JToken typeToken = node["$type"];
        var typeName = typeToken == null ? null : typeToken.Value<string>();
        // An already archived node is left alone, so archiving twice does not wrap its data again.
        if (typeName == "DalsaTec.Gaea.Nodes.Dummy, Gaea.Nodes")
            return;
        var rawData = CopyArchivableProperties(node).ToString().Trim();
        // The outer braces of the serialized object are stripped, leaving just the indented
        // properties. An empty object serializes to "{}" (length 2) and is kept whole.
        rawData = rawData.Length < 3 ? rawData : rawData[1..^1].Trim();
        node["DummyType"] = typeName;
        // With reason "x", RawData starts with "{Reason:x}" on its own line, followed by the
        // properties.
        node["RawData"] = string.IsNullOrWhiteSpace(reason) ? rawData : $"{{Reason:{reason}}}\n{rawData}";
        node["$type"] = "DalsaTec.Gaea.Nodes.Dummy, Gaea.Nodes";
    }

    private static JObject CopyArchivableProperties(JObject node)
    {
        var copy = new JObject();
        foreach (var property in node.Properties())
        {
            // Properties beginning with "$", such as "$type" and "$id", are Json.NET metadata and
            // are never archived.
            var skip = property.Name.StartsWith("$", StringComparison.Ordinal);
            if (!skip)
            {
                var name = property.Name;
                skip = name == "autoVersionSkipped"
                    || name == "dummyCreated"
                    || name == "Feature"
                    || name == "FeatureElectable"
                    || name == "UIElements";
            }

            if (!skip)
                copy[property.Name] = property.Value.DeepClone();
        }

        return copy;
    }

    private static bool IsGaeaNodeType(string typeName)
    {
        return typeName != null && typeName.StartsWith("DalsaTec.Gaea.Nodes.", StringComparison.Ordinal);
    }

    internal static void CollectUnsupportedNodes(JObject graph)
    {
        var lostNodes = new JArray();
        // The list is taken up front and excludes the graph itself. Candidates therefore may
        // already be detached when their turn comes.
        var candidates = graph.Descendants().OfType<JObject>().Where(candidate => candidate["$type"] != null).ToArray();
        for (var i = 0; i < candidates.Length; ++i)
        {
            var candidate = candidates[i];
            // A candidate inside an object removed earlier in this loop no longer has the graph as
            // an ancestor and is skipped, so it is not recorded twice.
            if (!candidate.Ancestors().Contains(graph))
                continue;
            Newtonsoft.Json.Linq.JToken typeToken = candidate["$type"];
            var typeName = typeToken == null ? null : typeToken.Value<string>();
            // Objects holding a nodePath or node key anywhere inside, or under the three root
            // properties named by ResourceStrings, stay in place for migration.
            if (string.IsNullOrWhiteSpace(typeName) || IsSupportedNodeType(typeName) || IsInsideRootProperty(candidate, graph) || ContainsMigratableContent(candidate))
                continue;
            lostNodes.Add(new JObject
            {
                ["path"] = candidate.Path,
                ["$type"] = typeName,
                ["reason"] = "unsupported-type",
                ["node"] = candidate.DeepClone()
            });
            Newtonsoft.Json.Linq.JContainer parent = candidate.Parent;
            var parentProperty = parent as JProperty;
            // Removing a property deletes the key. An array element becomes null instead, so the
            // positions of its siblings, and the paths already recorded for them, stay valid.
            if (parentProperty != null)
                parentProperty.Remove();
            else if (parent is JArray)
                candidate.Replace(JValue.CreateNull());
        }

        if (lostNodes.Count == 0)
            return;
        AppendLostLegacyDummies(graph, lostNodes);
    }

    private static bool ContainsMigratableContent(JObject node)
    {
        return node.DescendantsAndSelf().OfType<JObject>()
            .Any(candidate => candidate["nodePath"] != null || candidate["node"] != null);
    }

    private static bool IsInsideRootProperty(JObject node, JObject root)
    {
        return node.Ancestors().TakeWhile(ancestor => ancestor != root).OfType<JProperty>()
            .Any(property => property.Name == ResourceStrings.LookupString(32694)
                || property.Name == ResourceStrings.LookupString(16965)
                || property.Name == ResourceStrings.LookupString(17020));
    }

    private static void AppendLostLegacyDummies(JObject graph, JArray lostNodes)
    {
        Newtonsoft.Json.Linq.JToken existingToken = graph["LostLegacyDummies"];
        var existing = existingToken == null ? null : existingToken.Value<string>();
        // A previous LostLegacyDummies value is stored as JSON text, so it is parsed and the new
        // entries are appended after the old ones.
        if (existing != null)
        {
            try
            {
                var merged = JArray.Parse(existing);
                if (merged != null)
                {
                    foreach (Newtonsoft.Json.Linq.JToken lostNode in lostNodes)
                        merged.Add(lostNode.DeepClone());
                    lostNodes = merged;
                }
            }
            catch (JsonException)
            {
                // When the stored text does not parse as an array, it is kept verbatim as RawData
                // inside a new entry at index 1. This is valid because lostNodes holds at least
                // one entry.
                lostNodes.Insert(1, new JObject
                {
                    ["$type"] = "Gaea.Nodes.ColorMapPreset",
                    ["RawData"] = existing
                });
            }
        }

        // The list is stored as an indented string rather than a JSON array, matching the form
        // that is parsed back above.
        graph["LostLegacyDummies"] = lostNodes.ToString(Newtonsoft.Json.Formatting.Indented);
    }
}
