/*
 * Upgrades a parsed legacy graph document in place, before it is deserialized. MigrateDocument
 * checks the header version, renames legacy type names across the whole tree, and then, for each
 * graph, normalizes its entries, patches each node entry and hands the node map to MigrateNodes.
 * MigrateNodes runs every node's migration first, keeping the results by node id. Only then does
 * it remap port names and connections, because a connection needs the results of both of its ends.
 * Last, it strips connections and ports tied to unsupported nodes and logs each removal on the
 * node that owned it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Engine.Services.IO;

/// <summary>
/// Pre-deserialization migration passes for a legacy graph document: renames legacy type names,
/// normalizes entries, runs the per-node migrations and drops connections and ports that point at
/// unsupported nodes.
/// </summary>
internal static class NodeJsonMigrator
{
    private const string DummyNodeTypeName = "DalsaTec.Gaea.Nodes.Dummy, Gaea.Nodes";

    /// <summary>
    /// True when the document's version string belongs to the legacy graph version.
    /// </summary>
    internal static bool IsLegacyGraphVersion(JObject document)
    {
        var header = document[StringTable.Lookup(30948)];
        // A missing header or field gives null, and Version.TryParse rejects null. It also rejects
        // a bare major number such as "4", which has only one component, so such a document is not
        // treated as legacy.
        var versionText = header?[StringTable.Lookup(30785)]?.Value<string>()
                          ?? header?[StringTable.Lookup(30826)]?.Value<string>();
        return Version.TryParse(versionText, out var version) && version.Major == NumericConstants.Get(4);
    }

    /// <summary>
    /// Runs the legacy migration chain over a parsed document.
    /// </summary>
    internal static JObject MigrateDocument(JObject document, Gaea2NodeMigration.Context context)
    {
        // A document that is not legacy is returned untouched. Otherwise the same instance is
        // changed in place and returned.
        if (!IsLegacyGraphVersion(document))
        {
            return document;
        }

        // Renaming runs over the whole tree before any per-graph step, so the node migrations
        // below see only the renamed type names.
        RenameLegacyTypes(document);
        foreach (var graph in ChildObjects(document[StringTable.Lookup(32108)]))
        {
            if (graph[StringTable.Lookup(32410)] is not JObject container)
            {
                continue;
            }

            // Entries are normalized even when the graph has no node map.
            NormalizeEntries(container);
            if (container[StringTable.Lookup(32399)] is not JObject nodes)
            {
                continue;
            }

            // Properties whose names start with the reserved prefix are skipped, as are values
            // that are not objects.
            foreach (var node in nodes.Properties()
                         .Where(p => !p.Name.StartsWith(StringTable.Lookup(15868)))
                         .Select(p => p.Value)
                         .OfType<JObject>())
            {
                MigrateNodeEntry(node);
            }

            // Runs after every node entry in this graph has been patched.
            MigrateNodes(nodes, context);
        }

        return document;
    }

    private static void NormalizeEntries(JObject container)
    {
        if (container[StringTable.Lookup(32643)] is not JObject entries)
        {
            return;
        }

        foreach (var entry in entries.Properties()
                     .Where(p => !p.Name.StartsWith(StringTable.Lookup(15850)))
                     .Select(p => p.Value)
                     .OfType<JObject>())
        {
            var value = entry[StringTable.Lookup(32726)];
            // Only values of one token type are converted. Text that is not an integer becomes 0
            // rather than failing the load.
            if (value != null && value.Type == (JTokenType)NumericConstants.Get(29))
            {
                var text = entry[StringTable.Lookup(32726)].Value<string>();
                entry[StringTable.Lookup(32726)] = ParseClampedIndex(text);
            }

            // The removal runs for every entry, whether or not its value was converted.
            entry.Remove(StringTable.Lookup(32560));
        }
    }

    private static int ParseClampedIndex(string text)
    {
        if (int.TryParse(text, out var value))
        {
            // The result is clamped to the range from 0 to the configured maximum, so "-5" becomes
            // 0.
            return Math.Clamp(value, 0, NumericConstants.Get(21));
        }

        return 0;
    }

    private static void RenameLegacyTypes(JObject document)
    {
        foreach (var item in document.DescendantsAndSelf().OfType<JObject>())
        {
            var typeName = item[StringTable.Lookup(16735)]?.Value<string>();
            if (typeName == null)
            {
                continue;
            }

            if (!typeName.StartsWith(StringTable.Lookup(16725), (StringComparison)NumericConstants.Get(3)))
            {
                continue;
            }

            item[StringTable.Lookup(16735)] = typeName.Replace(StringTable.Lookup(16725), StringTable.Lookup(17036));
            // The paired field is rewritten only on objects whose type name was renamed, and only
            // when it holds the one legacy value.
            if (item[StringTable.Lookup(17094)]?.Value<string>() == StringTable.Lookup(17123))
            {
                item[StringTable.Lookup(17094)] = StringTable.Lookup(16942);
            }
        }
    }

    private static void MigrateNodeEntry(JObject node)
    {
        if (node[StringTable.Lookup(17258)]?.Value<string>() == StringTable.Lookup(18112))
        {
            node.Remove(StringTable.Lookup(17258));
        }

        // A port with no value for this flag gets true. A value that is already present, even
        // false, is kept.
        foreach (var port in ChildObjects(node[StringTable.Lookup(18784)]))
        {
            if (port[StringTable.Lookup(19072)] == null)
            {
                port[StringTable.Lookup(19072)] = new JValue(true);
            }
        }
    }

    private static void MigrateNodes(JObject nodes, Gaea2NodeMigration.Context context)
    {
        var results = new Dictionary<int, Gaea2NodeMigration.Result>();
        // Only named object properties that carry the migration key are taken. ToArray fixes the
        // set, so both passes below and the removal step work on the same nodes.
        var candidates = nodes.Properties()
            .Where(p => !p.Name.StartsWith(StringTable.Lookup(15627)))
            .Select(p => p.Value)
            .OfType<JObject>()
            .Where(n => n[StringTable.Lookup(15663)] != null)
            .ToArray();

        foreach (var node in candidates)
        {
            var name = node[StringTable.Lookup(19433)]?.Value<string>();
            // The deep copy is taken before Migrate touches the node, so the catch block can put
            // back its exact earlier state.
            var original = (JObject)node.DeepClone();
            try
            {
                var result = Gaea2NodeMigration.Migrate(node, context, StringTable.Lookup(19433));
                if (result != null)
                {
                    // Results are kept only for nodes that have an id. With duplicate ids, the
                    // later node's result replaces the earlier one. A node without an id still
                    // migrates, but its ports and the connections pointing at it are not remapped.
                    var id = node[StringTable.Lookup(19266)]?.Value<int>();
                    if (id.HasValue)
                    {
                        results[id.Value] = result;
                    }
                }
            }
            catch (Exception e)
            {
                // Restore the node so one failing migration does not blank out the document.
                node.ReplaceAll(original.Properties());
                // Restored first, then marked, so the failure snapshot records the node as it was
                // before the failed attempt.
                MarkMigrationFailure(node, e.Message);
                context.Warning?.Invoke(StringTable.Lookup(19271) + name + StringTable.Lookup(20280) + e.Message);
            }
        }

        // This pass waits until every migration has run, because a connection may point at a node
        // that comes later in the array.
        foreach (var node in candidates)
        {
            var id = node[StringTable.Lookup(19266)]?.Value<int>();
            Gaea2NodeMigration.Result result = null;
            if (id.HasValue)
            {
                results.TryGetValue(id.Value, out result);
            }
            foreach (var port in ChildObjects(node[StringTable.Lookup(20278)]))
            {
                if (result != null)
                {
                    RemapPortName(port, result);
                }

                if (port[StringTable.Lookup(20309)] is JObject connection)
                {
                    RemapConnection(connection, results);
                }
            }
        }

        RemoveUnsupportedNodes(candidates, context);
    }

    /// <summary>
    /// Finds the unsupported nodes by the first trimmed segment of one field and collects their
    /// ids. It returns early when there are none.
    /// </summary>
    private static void RemoveUnsupportedNodes(JObject[] nodes, Gaea2NodeMigration.Context context)
    {
        var unsupportedIds = nodes
            .Where(n => n[StringTable.Lookup(16183)]?.Value<string>()?.Split((char)NumericConstants.Get(143), StringSplitOptions.None)[0].Trim() == StringTable.Lookup(16162))
            .Where(n => n[StringTable.Lookup(146)] != null)
            .Select(n => n[StringTable.Lookup(149)].Value<int>())
            .ToHashSet();
        if (unsupportedIds.Count == 0)
        {
            return;
        }

        foreach (var node in nodes)
        {
            // ToArray takes a copy of the ports, so removals never disturb the sequence being
            // looped over.
            foreach (var port in ChildObjects(node[StringTable.Lookup(21092)]).ToArray())
            {
                if (port[StringTable.Lookup(21389)] is not JObject connection)
                {
                    continue;
                }

                var sourceId = connection[StringTable.Lookup(21456)]?.Value<int>();
                if (!sourceId.HasValue || !unsupportedIds.Contains(sourceId.Value))
                {
                    continue;
                }

                if (!IsUnsupportedNodeKind(connection[StringTable.Lookup(22292)]?.Value<string>()))
                {
                    continue;
                }

                // The record is written before the check and before the removal, while the
                // connection is still attached and its Path still points into the document. If the
                // check throws, the record stays on the node and the exception leaves
                // MigrateDocument.
                RecordRemovedEntry(node, StringTable.Lookup(22322), connection);
                EnsureNotReferenced(connection);
                port.Remove(StringTable.Lookup(21389));
                context.Warning?.Invoke($"{StringTable.Lookup(22395)}{sourceId.Value}{StringTable.Lookup(22894)}{connection[StringTable.Lookup(22292)]}{StringTable.Lookup(23218)}{connection[StringTable.Lookup(23241)]}{StringTable.Lookup(22894)}{connection[StringTable.Lookup(23068)]}");
            }
        }

        // Only the unsupported nodes lose their own unsupported-kind ports. Ports of other kinds
        // stay.
        foreach (var node in nodes.Where(n => n[StringTable.Lookup(30347)]?.Value<int>() is int id && unsupportedIds.Contains(id)))
        {
            foreach (var port in ChildObjects(node[StringTable.Lookup(21092)]).ToArray())
            {
                if (!IsUnsupportedNodeKind(port[StringTable.Lookup(23083)]?.Value<string>()))
                {
                    continue;
                }

                RecordRemovedEntry(node, StringTable.Lookup(23074), port);
                EnsureNotReferenced(port);
                // Detaches the port from its array. Recording and checking had to come first, for
                // the same reason as with connections.
                port.Remove();
            }
        }
    }

    /// <summary>
    /// Throws when anything outside the removed subtree still refers to a name declared inside it.
    /// </summary>
    private static void EnsureNotReferenced(JObject removed)
    {
        var names = removed.DescendantsAndSelf()
            .OfType<JObject>()
            .Select(o => o[StringTable.Lookup(36)]?.Value<string>())
            .Where(name => name != null)
            .ToHashSet(StringComparer.Ordinal);
        // Calls from this class run before the subtree is detached, so Root is still the whole
        // document.
        if (names.Count == 0 || removed.Root is not JContainer root)
        {
            return;
        }

        // Matches anywhere else in the document count as dangling references. Matches on the
        // removed object itself or inside it are ignored.
        if (root.Descendants().OfType<JObject>().Any(o =>
                o[StringTable.Lookup(30302)]?.Value<string>() is string name
                && names.Contains(name)
                && o != removed
                && !o.Ancestors().Any(a => a == removed)))
        {
            throw new JsonSerializationException(StringTable.Lookup(24287) + removed.Path + StringTable.Lookup(8379));
        }
    }

    private static void RecordRemovedEntry(JObject node, string kind, JObject removed)
    {
        var text = node[StringTable.Lookup(8883)]?.Value<string>();
        JArray log;
        try
        {
            // A blank log starts a new array.
            log = string.IsNullOrWhiteSpace(text) ? new JArray() : JArray.Parse(text);
        }
        catch (JsonException)
        {
            // Text that does not parse as an array is kept as the first entry, so earlier audit
            // content survives.
            log = new JArray(new JObject
            {
                [StringTable.Lookup(9490)] = StringTable.Lookup(9555),
                [StringTable.Lookup(10308)] = text,
            });
        }

        log.Add(new JObject
        {
            [StringTable.Lookup(9490)] = kind,
            [StringTable.Lookup(10353)] = removed.Path,
            [StringTable.Lookup(10308)] = removed.DeepClone(),
        });
        // The log is stored as a JSON string, not as objects. The copied subtree inside it
        // therefore never appears as objects to EnsureNotReferenced.
        node[StringTable.Lookup(8883)] = log.ToString(Formatting.None);
    }

    private static void RemapPortName(JObject port, Gaea2NodeMigration.Result result)
    {
        var name = port[StringTable.Lookup(10616)]?.Value<string>();
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // The input map is tried first, then the output map. A name that neither map changes
        // leaves the port as it is.
        var remapped = result.RemapInput(name);
        if (remapped == name)
        {
            remapped = result.RemapOutput(name);
        }

        if (remapped == name)
        {
            return;
        }

        port[StringTable.Lookup(10616)] = remapped;
        var label = port[StringTable.Lookup(10613)]?.Value<string>();
        // A label is updated only when it is absent or still equals the old name. With name "A"
        // mapped to "B", a label "A" becomes "B", while a label "Custom" is kept.
        if (label == null || label == name)
        {
            port[StringTable.Lookup(10613)] = remapped;
        }
    }

    private static void RemapConnection(JObject connection, Dictionary<int, Gaea2NodeMigration.Result> results)
    {
        // Each end uses its own node's result. The source port goes through the output map and the
        // target port through the input map. An end whose node has no result is left unchanged.
        var sourceId = connection[StringTable.Lookup(11149)]?.Value<int>();
        if (sourceId.HasValue && results.TryGetValue(sourceId.Value, out var source))
        {
            var port = connection[StringTable.Lookup(11190)]?.Value<string>();
            if (port != null)
            {
                connection[StringTable.Lookup(11190)] = source.RemapOutput(port);
            }
        }

        var targetId = connection[StringTable.Lookup(11648)]?.Value<int>();
        if (targetId.HasValue && results.TryGetValue(targetId.Value, out var target))
        {
            var port = connection[StringTable.Lookup(11651)]?.Value<string>();
            if (port != null)
            {
                connection[StringTable.Lookup(11651)] = target.RemapInput(port);
            }
        }
    }

    private static void MarkMigrationFailure(JObject node, string message)
    {
        // The type name is read here, before it is overwritten below, so the original can be kept
        // in its own field.
        var typeName = node[StringTable.Lookup(11878)]?.Value<string>();
        var snapshot = new JObject();
        foreach (var property in node.Properties())
        {
            if (property.Name.StartsWith(StringTable.Lookup(12183)))
            {
                continue;
            }

            var name = property.Name;
            // The fields this method writes are left out of the snapshot, so marking a node again
            // does not nest an older snapshot inside the new one.
            var excluded = name == StringTable.Lookup(12160)
                           || name == StringTable.Lookup(12724)
                           || name == StringTable.Lookup(12745)
                           || name == StringTable.Lookup(13833);
            if (!excluded)
            {
                snapshot[property.Name] = property.Value.DeepClone();
            }
        }

        node[StringTable.Lookup(12724)] = typeName;
        node[StringTable.Lookup(12745)] = StringTable.Lookup(13900) + message + StringTable.Lookup(15041) + snapshot.ToString(Formatting.Indented);
        node[StringTable.Lookup(11878)] = StringTable.Lookup(15099);
    }

    private static IEnumerable<JObject> ChildObjects(JToken token)
    {
        // Takes either an array or an object that wraps the array under a fixed key. Any other
        // token yields an empty sequence, and array elements that are not objects are skipped.
        if (token is JObject container)
        {
            token = container[StringTable.Lookup(15402)];
        }

        if (token is not JArray array)
        {
            return Enumerable.Empty<JObject>();
        }

        return array.OfType<JObject>();
    }

    internal static bool IsUnsupportedNodeKind(string kind)
    {
        // Only the two listed kinds match. A null kind never does.
        return kind == StringTable.Lookup(15794) || kind == StringTable.Lookup(15833);
    }
}
