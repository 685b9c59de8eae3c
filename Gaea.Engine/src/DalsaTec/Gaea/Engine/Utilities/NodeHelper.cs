using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.IO;
using Session = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.Utilities;

internal static class NodeHelper
{
    internal static JsonSerializerSettings JsonSettings = new()
    {
        FloatParseHandling = FloatParseHandling.Double,
        TypeNameHandling = TypeNameHandling.All,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
        NullValueHandling = NullValueHandling.Ignore,
        PreserveReferencesHandling = PreserveReferencesHandling.Arrays,
        DefaultValueHandling = DefaultValueHandling.Populate,
        Converters =
        [
            new Newtonsoft.Json.Converters.StringEnumConverter { AllowIntegerValues = false },
            new Newtonsoft.Json.Converters.VersionConverter(),
            new Newtonsoft.Json.Converters.KeyValuePairConverter()
        ]
    };

    internal static Node ResetToControlDefaults(this Node node)
    {
        foreach (var prop in node.GetType().GetProperties())
        {
            var attribute = prop.GetCustomAttributes().FirstOrDefault(a => a is ParameterAttribute);
            if (attribute is not ParameterAttribute) continue;
            try
            {
                prop.SetValue(node, prop.GetValue(node.Metadata.Instance));
            }
            catch
            {
                // Ignore
            }
        }

        node.ResetToDefaults();

        return node;
    }

    internal static long GetNodeCost(this Node node, Resolution resolution, bool limitToEnabledOutputs = false)
    {
        if (limitToEnabledOutputs && node.SaveDefinition is not { IsEnabled: true }) return 0;
        var outs = 0L;
        foreach (var p in node.Outs)
        {
            if(limitToEnabledOutputs && !p.IsExporting) continue;
            if(p.RenderIntent == RenderIntentType.Emphasized) outs += (resolution.Area * 2);
            else outs += resolution.Area;

        }

        return outs * 3;
    }

    internal static bool IsBookmarked(this Node node)
    {
        return Session.Tab.NodeBookmarks.Contains(node.Id);
    }

    internal static bool HasFileAccess(this Node node)
    {
        return node.SaveDefinition != null || node.Metadata.Classification == NodeClassification.File;
    }
    
    /// <summary>
    /// This will only reset defaults for values that were not initialized.
    /// </summary>
    internal static Node ResetToDefaultsSafe(this Node node)
    {
        foreach (var prop in node.GetType().GetProperties())
        {
            var attribute = prop.GetCustomAttributes().FirstOrDefault(a => a is ParameterAttribute);
            if (attribute is not ParameterAttribute p || p.Default == null || prop.GetValue(node) != null) continue;
            try
            {
                prop.SetValue(node, node.Metadata.Instance.GetValueOrDefault(prop.Name));
            }
            catch
            {
                // Ignore
            }
        }

        node.ResetToDefaults();

        return node;
    }

    internal static void PopulatePortReferences(this Node node)
    {
        foreach (var port in node.Ports)
        {
            if (port.Record == null) continue;
            port.Connection = NodeService.GetPortFromRecord(port.Record);
        }
    }
    
    /// <summary>
    /// Transfers connections from one node to another, assumes the target to be empty. Useful for upgrading nodes.
    /// </summary>
    internal static void TransferData(this Node node, Node target)
    {
        var thisPortRecords = node.Ins.ToDictionary(m => m.Name, m => m.Record);
        foreach (var port in target.Ports)
        {
            if (!thisPortRecords.ContainsKey(port.Name)) continue;
            var rec = thisPortRecords[port.Name];
            if (rec == null) continue;
            rec.To = target.Id;
            port.Record = rec;
        }
        
        // For masks, fallback to old 'Mask' name just in case.
        if (node is { IsMaskable: true, IsMasked: true } && thisPortRecords.ContainsKey(Text.Tooltips.General.Maskable))
        {
            var rec = thisPortRecords[Text.Tooltips.General.Maskable];
            if (rec != null)
            {
                rec.To = target.Id;
                target.GetPort(Text.Tooltips.General.Maskable).Record = rec;
            }
        }
    }
    
    /// <summary>
    /// Returns true if any inputs on node are connected to target node. This isn't as efficient, so don't use when iterating.
    /// </summary>
    internal static bool IsInputFrom(this Node node, Node target)
    {
        return node.Ins.Any(m => m.Connection?.Target?.Parent?.Id == target.Id);
    }
    
    /// <summary>
    /// Attempts to locate the node from the current file on disk being referenced to this node instance.
    /// </summary>
    internal static Node GetDiskInstance(this Node node)
    {
        var path = FileService.GetFilename(node);
        return FileService.LoadFile<Node>(path, null) as Node;
    }

    internal static object Clone(this object source)
    {
        var type = source.GetType();
        var obj = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(source, JsonSettings), type, JsonSettings);
        return obj;
    }
    
    internal static List<Modifier> Clone(this Node source)
    {
        var result = new List<Modifier>();
        foreach (var modifier in source.Modifiers)
        {
            result.Add(Clone((object)modifier) as Modifier);
        }
        return result;
    }

    /// <summary>
    /// Returns a normalized pathed filename used when manually adjusting references in project.
    /// </summary>
    internal static string GetPathedFilename(this Node source)
    {
        var path = FileService.GetFilename(source);
        return path;
    }
    
    /// <summary>
    /// This returns the pathed filename for the metadata variation associated.
    /// </summary>
    internal static string GetMetaPathedFilename(this Node source)
    {
        var node = source.Copy();
        var path = FileService.GetFilename(node);
        return path;
    }

    /// <summary>
    /// Returns a clone of source.
    /// </summary>
    internal static Node Copy(this Node source)
    {
        var node = source.Metadata.Create();
        node.CopyFrom(source);
        node.Id = source.Id;
        return node;
    }

    internal static float Lerp(this float value, float min, float max)
    {
        return (min + value * (max - min));
    }
    
    internal static Node GetHighestVerticalNode()
    {
        return Session.Tab.Nodes.MaxBy(m => m.Position.Y);
    }
    
    internal static Node GetLowestVerticalNode()
    {
        return Session.Tab.Nodes.MinBy(m => m.Position.Y);
    }

    /// <summary>
    /// Returns a list of nodes connecting to this node - this is used to go "up" the tree.
    /// </summary>
    internal static List<Node> GetFanInNodes(Node source, bool includeAll = false)
    {
        var node = source.In.Target();
        var parentId = node?.Id;
        if (includeAll)
        {
            return Session.Tab.Nodes.Where(a => a.In.Parent.Id == parentId).ToList();
        }
        return Session.Tab.Nodes.Where(a => a.Ins.Any(b => b.Parent.Id == parentId)).ToList();
    }

    internal static List<Node> GetFanInNodes(Node source)
    {
        var result = new List<Node>();
        foreach (var p in source.Ins)
        {
            var tmp = p.Target();
            if (tmp == null) continue;
            result.Add(tmp);
        }
        return result;
    }
    
    /// <summary>
    /// Returns a list of nodes fanning out from this node - this is used to go "down" the tree.
    /// </summary>
    internal static List<Node> GetFanOutNodes(Node source, bool includeAll = false)
    {
        if (includeAll)
        {
            return Session.Tab.Nodes.Where(a => a.In.Target()?.Id == source.Id).ToList();
        }

        var nodes = Session.Tab.Nodes.Where(a => a.Ins.Any(b => b.Target()?.Id == source.Id)).ToList();
        var result = new List<Node>();
        foreach (var p in source.Outs.OrderBy(m => m.Order))
        {
            var tmpNodes = nodes.Where(a => a.Ports.Any(b => b.Connection?.Target == p)).ToArray();
            if (tmpNodes.Any()) result.AddRange(tmpNodes);
        }
        return result;
    }
}
