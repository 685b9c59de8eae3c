/*
 * Upgrades a legacy graph JSON tree in place. MigrateGraph first checks the saved version under
 * settings. It then rewrites zoom text across the whole tree, and for each network definition it
 * normalizes the settings entries and node port behaviors before running per-node migration
 * through Gaea2NodeMigration. Migration results are keyed by node index, so a second pass can
 * rename ports on migrated nodes and on links that point at them. A node whose migration throws is
 * restored and turned into a placeholder, and references to skipped types are detached and
 * recorded on their node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Engine.Services.IO;

internal static class NodeJsonMigration
{
    /// <summary>
    /// Assembly-qualified type written into the structure field of a node whose migration failed,
    /// so the node loads as a placeholder.
    /// </summary>
    private const string DummyType = "DalsaTec.Gaea.Nodes.Dummy, Gaea.Nodes";

    /// <summary>
    /// Prefers LegacyVersion and falls back to LastSavedVersion. A missing settings object, absent
    /// fields, unparseable text or any other major version all give false.
    /// </summary>
    internal static bool IsLegacyVersion(JObject root)
    {
        var features = root["settings"];
        var raw = features?["LegacyVersion"]?.Value<string>()
            ?? features?["LastSavedVersion"]?.Value<string>();
        return Version.TryParse(raw, out var version) && version.Major == ResourceArrays.GetInt32(3);
    }

    internal static JObject MigrateGraph(JObject root, Gaea2NodeMigration.Context context)
    {
        // Non-legacy trees come back as the same, unmodified instance.
        if (!IsLegacyVersion(root))
            return root;

        NormalizeLegacyZoomDescriptions(root);
        // Ports accepts either an array or an object holding a "data" array, so both shapes of the
        // networks value are walked.
        foreach (var network in Ports(root["networks"]))
        {
            var definition = network["definition"] as JObject;
            if (definition is null) continue;
            NormalizeDefinition(definition);
            if (definition["nodes"] is not JObject nodes) continue;
            foreach (var node in nodes.Properties()
                .Where(p => !p.Name.StartsWith("node "))
                .Select(p => p.Value)
                .OfType<JObject>())
            {
                NormalizePortBehaviors(node);
            }
            // Runs after every node in this network has been normalized, so migration already sees
            // the added port flags.
            MigrateBehaviors(nodes, context);
        }

        return root;
    }

    /// <summary>
    /// Only object-valued settings whose names lack the "port " prefix are touched. A behavior of
    /// the configured token type becomes a clamped integer, and one fixed key is removed; removing
    /// an absent key has no effect.
    /// </summary>
    private static void NormalizeDefinition(JObject definition)
    {
        if (definition["settings"] is not JObject settings) return;
        var remap = settings.Properties()
            .Where(p => !p.Name.StartsWith("port "))
            .Select(p => p.Value)
            .OfType<JObject>();
        foreach (var port in remap)
        {
            if (port["behavior"] is { } behavior && behavior.Type == (JTokenType)ResourceArrays.GetInt32(30))
                port["behavior"] = ParseBehavior(port["behavior"]!.Value<string>());
            port.Remove(ResourceStrings.LookupString(22800));
        }
    }

    /// <summary>
    /// Null or non-numeric text gives 0, and numbers are clamped to the range 0 through the
    /// configured bound, so "-5" becomes 0.
    /// </summary>
    private static int ParseBehavior(string? value)
    {
        return int.TryParse(value, out int parsed) ? Math.Clamp(parsed, 0, ResourceArrays.GetInt32(22)) : 0;
    }

    /// <summary>
    /// Visits every object, the root included. Replace changes every occurrence, so "--zoom-in"
    /// becomes "--zoomin". The name is changed only when it is exactly "zoom file".
    /// </summary>
    private static void NormalizeLegacyZoomDescriptions(JObject root)
    {
        foreach (var token in ((JContainer)root).DescendantsAndSelf().OfType<JObject>())
        {
            string? text = token["text"]?.Value<string>();
            if (text is null || !text.StartsWith("--zoom-", StringComparison.Ordinal)) continue;
            token["text"] = text.Replace("--zoom-", "--zoom");
            if (token["name"]?.Value<string>() == "zoom file")
                token["name"] = "zoom.gaea";
        }
    }

    /// <summary>
    /// Only a missing port key is set to true. Present values, including false or a JSON null, are
    /// kept because the indexer returns a JValue for them.
    /// </summary>
    private static void NormalizePortBehaviors(JObject node)
    {
        if (node[ResourceStrings.LookupString(23630)]?.Value<string>() == ResourceStrings.LookupString(23657))
            node.Remove(ResourceStrings.LookupString(23630));
        foreach (var behavior in Ports(node["behaviors"]))
        {
            if (behavior["port"] is null)
                behavior["port"] = true;
        }
    }

    /// <summary>
    /// Works in two passes so that every node's result is known before any reference to it is
    /// renamed. The candidate array is a snapshot taken before anything is edited.
    /// </summary>
    private static void MigrateBehaviors(JObject nodes, Gaea2NodeMigration.Context context)
    {
        var results = new Dictionary<int, Gaea2NodeMigration.Result>();
        var candidates = nodes.Properties()
            .Where(p => !p.Name.StartsWith("node "))
            .Select(p => p.Value)
            .OfType<JObject>()
            .Where(link => link[ResourceStrings.LookupString(32010)] != null)
            .ToArray();
        foreach (var link in candidates)
        {
            string? structureName = link["structure"]?.Value<string>();
            // Deep copy taken before migration, so a throwing Migrate that has partly edited link
            // can be rolled back.
            var node = (JObject)link.DeepClone();
            try
            {
                var result = Gaea2NodeMigration.Migrate(link, context, "structure");
                // A result is dropped when the node has no integer index. A duplicate index keeps
                // the later result.
                if (result is not null && link["index"]?.Value<int>() is int nodeId)
                    results[nodeId] = result;
            }
            catch (Exception error)
            {
                // Restores the original properties before the failure is recorded, so
                // PreserveFailure copies unmigrated data.
                link.ReplaceAll(node.Properties());
                PreserveFailure(link, error.Message);
                context.Warning?.Invoke($"Preserved Gaea 1 node '{structureName}' without port migration: {error.Message}");
            }
        }
        foreach (var link in candidates)
        {
            // A missing index looks up -1, so the node's own ports are left alone, while links in
            // its properties are still rewritten.
            results.TryGetValue(link["index"]?.Value<int>() ?? -1, out var result);
            foreach (var data in Ports(link["data"]))
            {
                if (result is not null)
                    UpdatePort(data, result);
                if (data["properties"] is JObject properties)
                    UpdatePorts(properties, results);
            }
        }
        // Runs after renaming. Its exceptions are not caught here and leave MigrateGraph.
        RemoveSkippedReferences(candidates, context);
    }

    private static void RemoveSkippedReferences(JObject[] nodes, Gaea2NodeMigration.Context context)
    {
        // Split always returns at least one element, so [0] exists even when the separator is
        // absent. An empty id set makes the method a no-op.
        var referencedIds = nodes
            .Where(node => node[ResourceStrings.LookupString(32060)]?.Value<string>()
                ?.Split((char)ResourceArrays.GetInt32(142), StringSplitOptions.None)[0].Trim() == ResourceStrings.LookupString(32034))
            .Where(node => node[ResourceStrings.LookupString(32275)] != null)
            .Select(node => node[ResourceStrings.LookupString(32308)]!.Value<int>())
            .ToHashSet();
        if (referencedIds.Count == 0) return;

        foreach (var node in nodes)
        {
            foreach (var port in Ports(node[ResourceStrings.LookupString(8762)]).ToArray())
            {
                if (port[ResourceStrings.LookupString(8744)] is not JObject source ||
                    source[ResourceStrings.LookupString(8743)]?.Value<int>() is not int sourceId ||
                    !referencedIds.Contains(sourceId) ||
                    !IsSkippedType(source[ResourceStrings.LookupString(8788)]?.Value<string>())) continue;
                // The record is appended before the check and the removal, so it captures the
                // source's path and content while the source is still attached.
                AppendPreservedRecord(node, ResourceStrings.LookupString(8773), source);
                // Throws when any object outside source refers to a name defined inside it, which
                // stops the whole migration.
                EnsureNoExternalReferences(source);
                port.Remove(ResourceStrings.LookupString(8744));
                context.Warning?.Invoke(
                    $"{ResourceStrings.LookupString(8807)}{sourceId}{ResourceStrings.LookupString(9139)}{source[ResourceStrings.LookupString(8788)]}{ResourceStrings.LookupString(9133)}{source[ResourceStrings.LookupString(9178)]}{ResourceStrings.LookupString(9139)}{source[ResourceStrings.LookupString(9173)]}");
            }
        }

        foreach (var node in nodes.Where(node =>
            node[ResourceStrings.LookupString(32278)]?.Value<int>() is int id && referencedIds.Contains(id)))
        {
            // ToArray is needed because port.Remove detaches the port from the array being walked.
            foreach (var port in Ports(node[ResourceStrings.LookupString(8762)]).ToArray())
            {
                if (!IsSkippedType(port[ResourceStrings.LookupString(9156)]?.Value<string>())) continue;
                AppendPreservedRecord(node, ResourceStrings.LookupString(9201), port);
                EnsureNoExternalReferences(port);
                port.Remove();
            }
        }
    }

    /// <summary>
    /// Collects names from one key inside scope, then searches the whole document for objects
    /// outside scope whose other key holds one of those names. The first such object causes a
    /// throw.
    /// </summary>
    private static void EnsureNoExternalReferences(JObject scope)
    {
        var names = scope.DescendantsAndSelf().OfType<JObject>()
            .Select(item => item[ResourceStrings.LookupString(32311)]?.Value<string>())
            .Where(name => name != null)
            .ToHashSet(StringComparer.Ordinal);
        if (names.Count == 0 || scope.Root is not JContainer root) return;
        if (root.Descendants().OfType<JObject>().Any(item =>
                item[ResourceStrings.LookupString(32301)]?.Value<string>() is string name &&
                names.Contains(name) &&
                !ReferenceEquals(item, scope) &&
                !item.Ancestors().Any(ancestor => ReferenceEquals(ancestor, scope))))
        {
            throw new JsonSerializationException(ResourceStrings.LookupString(10108) + scope.Path + ResourceStrings.LookupString(12086));
        }
    }

    /// <summary>
    /// Records live as a compact JSON string in one node field and are parsed, appended to and
    /// written back on each call. Unparseable text, including valid JSON that is not an array, is
    /// kept as a first record of a fixed kind, so nothing is lost.
    /// </summary>
    private static void AppendPreservedRecord(JObject node, string kind, JObject item)
    {
        string? text = node[ResourceStrings.LookupString(13114)]?.Value<string>();
        JArray records;
        try
        {
            records = string.IsNullOrWhiteSpace(text) ? new JArray() : JArray.Parse(text);
        }
        catch (JsonException)
        {
            records = new JArray(new JObject
            {
                [ResourceStrings.LookupString(13089)] = ResourceStrings.LookupString(16241),
                [ResourceStrings.LookupString(181)] = text
            });
        }
        records.Add(new JObject
        {
            [ResourceStrings.LookupString(13089)] = kind,
            [ResourceStrings.LookupString(1069)] = item.Path,
            [ResourceStrings.LookupString(181)] = item.DeepClone()
        });
        node[ResourceStrings.LookupString(13114)] = records.ToString(Formatting.None);
    }

    /// <summary>
    /// Tries the input mapping first and the output mapping only when the input mapping leaves the
    /// name unchanged. With name "In", label "In" and remapped "Input", both fields become "Input";
    /// a custom label such as "Height" is kept.
    /// </summary>
    private static void UpdatePort(JObject port, Gaea2NodeMigration.Result result)
    {
        string? name = port[ResourceStrings.LookupString(1127)]?.Value<string>();
        if (string.IsNullOrEmpty(name)) return;
        string remapped = result.RemapInput(name);
        if (remapped == name)
            remapped = result.RemapOutput(name);
        if (remapped == name) return;
        port[ResourceStrings.LookupString(1127)] = remapped;
        string? label = port[ResourceStrings.LookupString(1439)]?.Value<string>();
        if (label is null || label == name)
            port[ResourceStrings.LookupString(1439)] = remapped;
    }

    /// <summary>
    /// The source endpoint is renamed as an output of its node and the target endpoint as an input
    /// of its node. Endpoints whose node has no result are left unchanged.
    /// </summary>
    private static void UpdatePorts(JObject link, Dictionary<int, Gaea2NodeMigration.Result> results)
    {
        if (link[ResourceStrings.LookupString(2176)]?.Value<int>() is int fromId &&
            results.TryGetValue(fromId, out var fromResult) &&
            link[ResourceStrings.LookupString(2226)]?.Value<string>() is string fromPort)
        {
            link[ResourceStrings.LookupString(2226)] = fromResult.RemapOutput(fromPort);
        }
        if (link[ResourceStrings.LookupString(2219)]?.Value<int>() is int toId &&
            results.TryGetValue(toId, out var toResult) &&
            link[ResourceStrings.LookupString(2222)]?.Value<string>() is string toPort)
        {
            link[ResourceStrings.LookupString(2222)] = toResult.RemapInput(toPort);
        }
    }

    /// <summary>
    /// The skipped names include both preservation keys, so a node preserved again does not nest
    /// its earlier record. The copied data and the message become one indented text value, and
    /// structure is replaced by DummyType.
    /// </summary>
    private static void PreserveFailure(JObject link, string message)
    {
        string? structure = link["structure"]?.Value<string>();
        var data = new JObject();
        foreach (var property in link.Properties())
        {
            string name = property.Name;
            if (!name.StartsWith(ResourceStrings.LookupString(2154)) &&
                name != ResourceStrings.LookupString(2158) &&
                name != "preserved-gaea-1" &&
                name != "preserved-gaea-1-data" &&
                name != ResourceStrings.LookupString(3415))
            {
                data[property.Name] = property.Value.DeepClone();
            }
        }
        link["preserved-gaea-1"] = structure;
        link["preserved-gaea-1-data"] = $"<!-- Gaea 1 compatibility preservation: {message}. Original data: {data.ToString(Formatting.Indented)}";
        link["structure"] = DummyType;
    }

    /// <summary>
    /// Only one level is unwrapped. Null, plain values, or an object whose "data" is not an array
    /// yield an empty sequence.
    /// </summary>
    private static IEnumerable<JObject> Ports(JToken? data)
    {
        if (data is JObject root)
            data = root["data"];
        return data as JArray is { } array ? array.OfType<JObject>() : [];
    }

    internal static bool IsSkippedType(string? type)
    {
        // Exact ordinal comparison against two fixed names; null gives false.
        return type == ResourceStrings.LookupString(4434) || type == ResourceStrings.LookupString(4428);
    }
}
