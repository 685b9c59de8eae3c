/*
 * Extension and helper methods for graph nodes. They reset parameters from each node's metadata
 * reference instance, describe parameter values as text, and estimate render cost from output
 * ports. They also rebuild or move port connections, clone nodes and values through JSON, and
 * query neighbours in the global node array. Parameters are found by reflection on the
 * ParameterAttribute and compared against Metadata.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;

internal static partial class NodeExtensions
{
    /// <summary>
    /// Settings used by CloneObjectThroughJson. Auto type names write a type tag only when the
    /// runtime type differs from the declared one, so derived objects survive a round trip.
    /// Reference preservation keeps shared objects shared. Replace makes collections be rebuilt
    /// rather than appended to. Defaults are omitted on write and filled back on read.
    /// </summary>
    internal static JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
    {
        FloatParseHandling = FloatParseHandling.Double,
        TypeNameHandling = TypeNameHandling.Auto,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
        NullValueHandling = NullValueHandling.Ignore,
        PreserveReferencesHandling = PreserveReferencesHandling.All,
        DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
        Converters = new List<JsonConverter>
        {
            new StringEnumConverter
            {
                // Enums are written as names, and reading an integer enum value fails instead of
                // being accepted.
                AllowIntegerValues = false
            },
            new VersionConverter(),
            new KeyValuePairConverter()
        }
    };

    /// <summary>
    /// Resets the given node to it's default values.
    /// </summary>
    internal static Node RestoreParameterDefaults(this Node node)
    {
        // Copies every public property marked with ParameterAttribute from the metadata reference
        // instance, then calls ResetToDefaults. A property that throws on get or set is skipped,
        // so one bad property does not stop the rest.
        PropertyInfo[] properties;
        int propertyCount = (properties = node.GetType().GetProperties()).Length;
        for (var index = 0; index < propertyCount; index++)
        {
            PropertyInfo property = properties[index];
            if (property.GetCustomAttributes().FirstOrDefault(a => a is ParameterAttribute) is ParameterAttribute)
            {
                try
                {
                    property.SetValue(node, property.GetValue(node.Metadata.Instance));
                }
                catch (Exception)
                {
                }
            }
        }
        node.ResetToDefaults();
        return node;
    }

    /// <summary>
    /// Get the node you need for the upstream stuff
    /// It needs to be the same type of node and it needs valid connection or something
    /// </summary>
    /// <param name="node"></param>
    /// <param name="Index"></param>
    /// <returns></returns>
    internal static Node FindUpstreamSameType(this Node node, int Index, int UpstreamIndex = 1)
    {
        if (node == null)
        {
            return null;
        }
        // Walks upstream through input UpstreamIndex while each node has the starting node's exact
        // type. It returns the first node whose input Index is connected. For a chain A(T) -> B(T)
        // -> C(T), starting at C with C's input Index empty, the walk moves to B, then A. It
        // returns null on reaching a node of another type or a missing connection.
        Type type = node.GetType();
        while (node != null && node.GetType() == type)
        {
            if (node.Ins[Index]?.Connection != null)
            {
                return node;
            }
            node = node.Ins[UpstreamIndex]?.Connection?.TargetNode();
        }
        return null;
    }

    /// <summary>
    /// Resets the values for this node but only for parameters that are not visible.
    /// </summary>
    internal static Node ResetVisibleParameters(this Node node)
    {
        // A null table does not equal 0 here, so only an existing empty table is rebuilt.
        if (node.VisibilityTable?.Count == 0)
        {
            node.CreateVisibilityTable();
        }
        node.UpdateUI();
        PropertyInfo[] properties;
        int propertyCount = (properties = node.GetType().GetProperties()).Length;
        for (var index = 0; index < propertyCount; index++)
        {
            PropertyInfo property = properties[index];
            // Only parameters whose visibility entry is false get the reference value, and the
            // table is read after UpdateUI has run.
            if (property.GetCustomAttributes().FirstOrDefault(a => a is ParameterAttribute) is ParameterAttribute && !node.VisibilityTable[property.Name])
            {
                try
                {
                    property.SetValue(node, property.GetValue(node.Metadata.Instance));
                }
                catch (Exception)
                {
                }
            }
        }
        node.ResetToDefaults();
        return node;
    }

    /// <summary>
    /// Lazy sequence of attributed parameter values. With IgnoreDefaults, values equal to the
    /// reference instance's under object.Equals are skipped, so boxed numbers of the same type and
    /// value count as defaults.
    /// </summary>
    private static IEnumerable<(string Name, object Value)> GetParameterValues(Node Node, bool IgnoreDefaults)
    {
        PropertyInfo[] ParameterInfo = NodeGraphHub.GetAttributedProperties(Node);
        PropertyInfo[] parameters = ParameterInfo;
        for (var index = 0; index < parameters.Length; index++)
        {
            PropertyInfo parameterInfo = parameters[index];
            if (AttributeHelper.GetAttribute(parameterInfo, typeof(ParameterAttribute)) is ParameterAttribute)
            {
                object value = parameterInfo.GetValue(Node);
                if (IgnoreDefaults && Equals(NodeGraphHub.GetPropertyValue(Node.Metadata.Instance, parameterInfo.Name), value))
                {
                    continue;
                }
                yield return (Name: parameterInfo.Name, Value: value);
            }
        }
    }

    /// <summary>
    /// Returns a string with only non default parameters.
    /// </summary>
    internal static string DescribeNode(Node Node, bool IgnoreDefaults)
    {
        // Produces the metadata name, a blank line, then one CRLF-separated line per parameter and
        // a trailing CRLF. Name and value are joined by a looked-up resource separator.
        string values = string.Join("\r\n", GetParameterValues(Node, IgnoreDefaults).Select(x => $"{x.Name}{ResourceStrings.LookupString(29259)}{x.Value}"));
        return Node.Metadata.Name + "\r\n\r\n" + values + "\r\n";
    }

    internal static string DescribeChangedParameters(Node Node, bool IgnoreDefaults)
    {
        // Without IgnoreDefaults every attributed property is listed. Any property whose getter
        // throws is left out silently.
        PropertyInfo[] k = NodeGraphHub.GetAttributedProperties(Node);
        StringBuilder stringBuilder = new StringBuilder();
        PropertyInfo[] parameters = k;
        for (var index = 0; index < parameters.Length; index++)
        {
            PropertyInfo parameterInfo = parameters[index];
            try
            {
                object value = parameterInfo.GetValue(Node);
                // Compares ToString forms, so values that print the same count as unchanged. A
                // null default or current value compares as null.
                if (!IgnoreDefaults || NodeGraphHub.GetPropertyValue(Node.Metadata.Instance, parameterInfo.Name)?.ToString() != value?.ToString())
                {
                    stringBuilder.AppendLine($"{parameterInfo.Name}: {value}");
                }
            }
            catch (Exception)
            {
            }
        }
        return stringBuilder.ToString();
    }

    internal static long EstimateRenderCost(this Node node, Resolution res, bool exportOnly = false)
    {
        // When only exports matter and saving is off, the node costs the baseline of 1.
        if (exportOnly && (node.SaveDefinition == null || !node.SaveDefinition.IsEnabled))
        {
            return 1L;
        }
        // Starts at 1 so every node has a nonzero cost, then adds area times bytes per pixel times
        // 2 for each counted output. Only heightmap ports weigh anything. At 1024x1024 one
        // exporting heightmap adds 1,048,576 * 4 * 2 = 8,388,608, giving 8,388,609. Other render
        // intents add 0.
        long cost = 1L;
        long area = res.Area;
        Port[] outs = node.Outs;
        for (var index = 0; index < outs.Length; index++)
        {
            Port port = outs[index];
            if (exportOnly && !port.IsExporting)
            {
                continue;
            }
            if (port.IsExporting || BuildOrchestrator.IsPortConnected(port))
            {
                int bytesPerPixel = ((port.RenderIntent == RenderIntent.Heightmap) ? 4 : 0);
                cost += area * bytesPerPixel * 2;
            }
        }
        return cost;
    }

    internal static bool IsBookmarked(this Node node)
    {
        return ProjectSession.CurrentTerrainState.NodeBookmarks.Contains(node.Id);
    }

    internal static bool IsSaveEnabled(this Node node)
    {
        SaveDefinition? saveDefinition = node.SaveDefinition;
        if (saveDefinition == null)
        {
            return false;
        }
        // Only an explicit true counts as enabled.
        return saveDefinition.IsEnabled == true;
    }

    /// <summary>
    /// Will set the defaults only for parameters that are null
    /// </summary>
    internal static Node FillNullParameterDefaults(this Node node)
    {
        PropertyInfo[] properties;
        int propertyCount = (properties = node.GetType().GetProperties()).Length;
        for (var index = 0; index < propertyCount; index++)
        {
            PropertyInfo property = properties[index];
            // Acts only on attributed properties that declare a non-null Default and whose current
            // value is null. All others are left unchanged.
            if (property.GetCustomAttributes().FirstOrDefault(a => a is ParameterAttribute) is not ParameterAttribute parameterAttribute || parameterAttribute.Default == null || property.GetValue(node) != null)
            {
                continue;
            }
            try
            {
                property.SetValue(node, property.GetValue(node.Metadata.Instance));
            }
            catch (Exception)
            {
            }
        }
        node.ResetToDefaults();
        return node;
    }

    internal static void ReconnectPorts(this Node node)
    {
        // Iterates a snapshot of the ports and rebuilds each live Connection from its stored
        // record. Ports without a record keep their current connection.
        Port[] ports = node.Ports.ToArray();
        foreach (Port port in ports)
        {
            if (port.Record != null)
            {
                port.Connection = NodeGraphHub.ToConnection(port.Record);
            }
        }
    }

    internal static void TransferConnections(this Node node, Node target)
    {
        // Keys the source inputs by name, so two inputs with the same name make ToDictionary
        // throw.
        Dictionary<string, ConnectionRecord> dictionary = node.Ins.ToDictionary(x => x.Name, x => x.Record);
        foreach (Port port in target.Ports)
        {
            if (dictionary.ContainsKey(port.Name))
            {
                ConnectionRecord? record = dictionary[port.Name];
                if (record != null)
                {
                    // The record object is retargeted in place to the target's Id, so the source
                    // port's record points at the target too.
                    record.To = target.Id;
                    port.Record = record;
                }
            }
        }
        // The mask input is handled separately through FindInputPort, and only when the source
        // node is maskable and masked.
        if (node.IsMaskable && node.IsMasked && dictionary.ContainsKey("Mask"))
        {
            ConnectionRecord? maskRecord = dictionary["Mask"];
            if (maskRecord != null)
            {
                maskRecord.To = target.Id;
                NodeGraphHub.FindInputPort(target, "Mask").Record = maskRecord;
            }
        }
    }

    internal static bool HasConnectionTo(this Node node, Node target)
    {
        // True when any input's connection targets a port whose parent has the target's Id.
        return node.Ins.Any((Port x) => x.Connection?.Target?.Parent?.Id == target.Id);
    }

    internal static Node CloneNode(this Node node)
    {
        // Round-trips the node through JSON, passing null as the fallback.
        return IoHelpers.LoadJsonOrDefault<Node>(IoHelpers.SerializeToJson(node), null) as Node;
    }

    internal static T1 CloneValue<T1>(this T1 a)
    {
        return IoHelpers.LoadJsonOrDefault<T1>(IoHelpers.SerializeToJson(a), default(T1));
    }

    internal static object CloneObjectThroughJson(this object a)
    {
        // Uses the runtime type, so a derived object comes back as that type; a null argument
        // throws here.
        Type type = a.GetType();
        return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(a, SerializerSettings), type, SerializerSettings);
    }

    internal static List<Modifier> CloneModifiers(this Node node)
    {
        List<Modifier> clones = new List<Modifier>();
        foreach (Modifier modifier in node.Modifiers)
        {
            // A result that is not a Modifier is added as null.
            clones.Add(CloneObjectThroughJson(modifier) as Modifier);
        }
        return clones;
    }

    internal static string SerializeNode(this Node node)
    {
        return IoHelpers.SerializeToJson(node);
    }

    internal static string SerializeNodeCopy(this Node node)
    {
        return IoHelpers.SerializeToJson(CreateNodeCopy(node));
    }

    internal static Node CreateNodeCopy(this Node node)
    {
        // Builds a fresh instance from metadata and copies parameters onto it. It keeps the
        // original Id, so the copy and the source share an identity.
        Node copy = node.Metadata.Create();
        NodeGraphHub.CopyNodeParameters(copy, node);
        copy.Id = node.Id;
        return copy;
    }

    internal static float Lerp(this float x, float Min, float Max)
    {
        // Unclamped linear interpolation. 0 gives Min and 1 gives Max, and 0.25 over 10..20 gives
        // 12.5. Values outside 0..1 extrapolate.
        return Min + x * (Max - Min);
    }

    internal static Node GetRightmostNode()
    {
        return NodeQueries.NodeArray.MaxBy(x => x.Position.X);
    }

    internal static Node GetLeftmostNode()
    {
        return NodeQueries.NodeArray.MinBy(x => x.Position.X);
    }

    internal static List<Node> GetSiblingNodes(Node node, bool primaryInputOnly = false)
    {
        // An unconnected primary input has no parent, and then no node matches.
        Node parent = NodeGraphHub.GetConnectedNode(node.In);
        // With primaryInputOnly only each node's primary In is compared; otherwise any input port
        // may match.
        int? NodeId = parent?.Id;
        if (primaryInputOnly)
        {
            return (from x in NodeQueries.NodeArray
                where x.In.Parent!.Id == NodeId
                select x).ToList();
        }
        return (from x in NodeQueries.NodeArray
            where x.Ins.Any((Port y) => y.Parent!.Id == NodeId)
            select x).ToList();
    }

    internal static List<Node> GetInputNodes(Node node)
    {
        List<Node> inputs = new List<Node>();
        Port[] ins = node.Ins;
        for (var index = 0; index < ins.Length; index++)
        {
            // One entry per connected input, so a parent wired into two inputs is listed twice.
            Node input = NodeGraphHub.GetConnectedNode(ins[index]);
            if (input != null)
            {
                inputs.Add(input);
            }
        }
        return inputs;
    }

    internal static List<Node> GetDownstreamNodes(Node node, bool primaryInputOnly = false)
    {
        if (primaryInputOnly)
        {
            // Primary-input children come back in NodeArray order, without grouping by output.
            return (from x in NodeQueries.NodeArray
                where x.In.GetConnectedNode()?.Id == node.Id
                select x).ToList();
        }
        List<Node> children = (from x in NodeQueries.NodeArray
            where x.Ins.Any((Port y) => y.GetConnectedNode()?.Id == node.Id)
            select x).ToList();
        List<Node> ordered = new List<Node>();
        // Groups children by the source's outputs in ascending Order, matching on the exact port
        // object their connection targets. A child linked to two outputs appears once for each.
        foreach (Port output in node.Outs.OrderBy(x => x.Order))
        {
            Node[] linked = (from x in children
                where x.Ports.Any((Port y) => (object)y.Connection?.Target == output)
                select x).ToArray();
            if (linked.Any())
            {
                ordered.AddRange(linked);
            }
        }
        return ordered;
    }
}
