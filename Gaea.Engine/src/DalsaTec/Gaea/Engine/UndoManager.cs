using System.Linq.Expressions;
using System.Reflection;
using DalsaTec.Gaea.Engine.Fx;
using Newtonsoft.Json;
namespace DalsaTec.Gaea.Engine;

/// <summary>
///     Handles UndoRecording
/// </summary>
public static class UndoManager {
    private static bool isRecording;

    /// <summary>
    ///     Record a new Undo immediately
    /// </summary>
    /// <param name="undo">The undo</param>
    public static void Add(this Undo undo) {
        if (!IsRecording)
            return;

        // Every recorded undo carries a full project snapshot, so any entry can restore the whole
        // state.
        undo.FullRecord = SerializeRecord(ProjectSession.project);

        UndoList.Add(undo);
        RaiseUndoRecorded(undo);
        // The list is trimmed once it grows past the capacity it was created with.
        if (UndoList.Count > ResourceArrays.GetInt32(70))
            UndoList.RemoveAt(ResourceArrays.GetInt32(1));
    }

    /// <summary>
    ///     If recording is enabled
    /// </summary>
    public static bool IsRecording {
        get => isRecording;
        set => isRecording = value;
    }

    /// <summary>
    ///     Create an Undo related to a node parameter
    /// </summary>
    /// <param name="node">The node</param>
    /// <param name="pi">Property info</param>
    /// <param name="reason">The reason for the action</param>
    public static Undo NodeParameterEdited(Node node, PropertyInfo pi, string reason, object value) => new(UndoType.NodeParameter, node.Id, reason, pi.Name, SerializeRecord(value));

    /// <summary>
    ///     Create an Undo for a node property
    /// </summary>
    /// <param name="node">The node</param>
    /// <param name="pi">Property info</param>
    /// <param name="reason">The reason for the action</param>
    public static Undo NodePropertyEdited(Node node, PropertyInfo pi, string reason) => new(UndoType.NodeProperty, node.Id, reason, pi.Name, SerializeRecord(pi.GetValue(node)));

    /// <summary>
    /// The modifiers are cloned through JSON before serializing, so the record does not share the
    /// live list.
    /// </summary>
    public static Undo ModifiersEdited(Node node, List<Modifier> modifiers, string reason) => new(UndoType.Modifiers, node.Id, reason, SerializeRecord(NodeExtensions.CloneObjectThroughJson(modifiers) as List<Modifier>));

    /// <summary>
    ///     Create an Undo for a node structure
    /// </summary>
    /// <param name="node">The node</param>
    /// <param name="reason">The reason for the action</param>
    public static Undo NodeStructureEdited(Node node, string reason) => new(UndoType.NodeStructure, node.Id, reason, SerializeRecord(node));

    /// <summary>
    ///     Create an Undo for a connection edit
    /// </summary>
    /// <param name="action">Connect or Disconnect</param>
    /// <param name="node">The node</param>
    /// <param name="record">Connection record</param>
    /// <param name="reason">The reason for the action</param>
    public static Undo ConnectionEdited(UndoType action, Node node, ConnectionRecord record, string reason) => new(action, node.Id, reason, SerializeRecord(ProjectSession.project));

    /// <summary>
    ///     Create an Undo for a terrain edit
    /// </summary>
    /// <param name="reason">The reason for the action</param>
    public static Undo GraphModified(string reason) => new(UndoType.Graph, ResourceArrays.GetInt32(1), reason, SerializeRecord(ProjectSession.project));

    private static string SerializeRecord(object a) {
        IoHelpers.IsEnabled = ResourceArrays.GetInt32(0) != 0;
        var serialized = IoHelpers.SerializeToJson(a);
        IoHelpers.IsEnabled = ResourceArrays.GetInt32(1) != 0;
        return serialized;
    }

    private static object DeserializeRecord(string a) {
        IoHelpers.IsEnabled = ResourceArrays.GetInt32(0) != 0;
        object deserialized;
        try {
            // If parsing fails, the raw string is returned so the caller still gets a value.
            deserialized = IoHelpers.LoadJsonOrDefault<object>(a, null);
        }
        catch (Exception) {
            deserialized = a;
        }

        IoHelpers.IsEnabled = ResourceArrays.GetInt32(1) != 0;
        return deserialized;
    }

    /// <summary>
    ///     Revert back all edits in a reversed list
    /// </summary>
    /// <param name="id"></param>
    public static void Undo(Guid id) {
        Undo? MU = UndoList.First(x => x.Id == id);
        ExecuteUndo(MU);
        // This removes the chosen entry and every later one, newest first, so the indices still to
        // be removed stay valid.
        for (int i = UndoList.IndexOf(MU), j = UndoList.Count - ResourceArrays.GetInt32(0); j >= i; j -= ResourceArrays.GetInt32(0)) UndoList.RemoveAt(j);
    }

    /// <summary>
    ///     Revert back all edits in a reversed list
    /// </summary>
    public static void UndoLast() {
        Undo? MU = UndoList.Last();
        ExecuteUndo(MU);
        UndoList.Remove(MU);
    }

    /// <summary>
    ///     Undoes all Undos
    /// </summary>
    public static void ExecuteUndo(Undo undo) {
    switch (undo.Type) {
        case UndoType.Modifiers: {
            var node = NodeQueries.FindNode(undo.ElementId);
            var modifierList = new List<Modifier>();
            IoHelpers.IsEnabled = ResourceArrays.GetInt32(0) != 0;
            node.Modifiers = IoHelpers.LoadJsonOrDefault(undo.Data, modifierList);
            IoHelpers.IsEnabled = ResourceArrays.GetInt32(1) != 0;
            break;
        }

        case UndoType.NodeParameter: {
            // Only the newest entry restores a single value. Older entries reload the whole
            // project from the snapshot taken when they were recorded.
            if (undo.Id == UndoList.Last().Id) {
                var name = undo.Data;
                var oldValue = undo.Data2;
                var node = NodeQueries.FindNode(undo.ElementId);
                PropertyInfo pi = NodeGraphHub.FindProperty(node, name);
                Type pt = pi.PropertyType;
                Type ut = Nullable.GetUnderlyingType(pt) ?? pt;
                // Enums are parsed by name with quotes stripped. Other values are read as JSON
                // into the declared type, including nullable types.
                var val = ut.IsEnum && oldValue.Trim() != ResourceStrings.LookupString(25973) ? Enum.Parse(ut, oldValue.Trim().Trim('"')) : IoHelpers.DeserializeJson(oldValue.Trim(), pt);
                pi.SetValue(node, val);
            }
            else {
                ProjectSession.IsTransient = ResourceArrays.GetInt32(0) != 0;
                ProjectSession.OpenProject(undo.FullRecord, ResourceArrays.GetInt32(0) != 0);
            }

            break;
        }

        case UndoType.NodeProperty: {
            if (undo.Id == UndoList.Last().Id) {
                var name = undo.Data;
                var oldValue = undo.Data2;
                var node = NodeQueries.FindNode(undo.ElementId);
                PropertyInfo pi = NodeGraphHub.GetUnattributedProperties(node).FirstOrDefault(a => a.Name == name);
                // Enums are parsed by name, and other values are converted to the property type
                // after JSON parsing.
                pi.SetValue(node, pi.PropertyType.IsEnum ? Enum.Parse(pi.PropertyType, oldValue.Trim('"')) : Convert.ChangeType(DeserializeRecord(oldValue), pi.PropertyType));
            }
            else {
                ProjectSession.IsTransient = ResourceArrays.GetInt32(0) != 0;
                ProjectSession.OpenProject(undo.FullRecord, ResourceArrays.GetInt32(0) != 0);
            }

            break;
        }

        default: {
            ProjectSession.IsTransient = ResourceArrays.GetInt32(0) != 0;
            // Other kinds replay Data, the record serialized when the undo was created. Node
            // structure entries hold only the node there, so they replay the full snapshot.
            ProjectSession.OpenProject(undo.Type == UndoType.NodeStructure ? undo.FullRecord : undo.Data, ResourceArrays.GetInt32(0) != 0);
            break;
        }
    }

    // Listeners are told only after the state has been restored.
    RaiseUndoApplied(undo);
}

    public static event UndoRecordedHandler UndoRecorded;

    public delegate void UndoRecordedHandler(Undo undo);

    public static void RaiseUndoRecorded(Undo undo) => UndoRecorded?.Invoke(undo);

    public static event UndoAppliedHandler UndoApplied;

    public delegate void UndoAppliedHandler(Undo undo);

    public static void RaiseUndoApplied(Undo undo) => UndoApplied?.Invoke(undo);

    /// <summary>
    ///     List of undone edits
    /// </summary>
    public static List<Undo> UndoList;

    /// <summary>
    ///     The current terrain's nodes, and its caches in the active build's cluster, as the editor reads them
    /// </summary>
    public static IEnumerable<Node> Nodes => NodeQueries.NodeMap?.Values ?? Enumerable.Empty<Node>();

    public static Fx.Cache Cache(int node, string port) => ProjectSession.FindPrimaryCache(node, port);

    public static Fx.Cache CacheSet(int node, string port, Map map, CacheClusters cluster) => ProjectSession.CreateCache(node, port, map, cluster);

    public static Dictionary<int, CacheCollection> CacheDictionary(CacheClusters cluster) => ProjectSession.GetClusterDictionary(cluster);

    /// <summary>
    ///     Nodes whose graph index names no tab of the terrain
    /// </summary>
    public static Node[] GetOrphans() => Nodes.Where(x => ProjectSession.Terrain.GraphTabs.All(g => g.Index != x.GraphIndex)).ToArray();

    static UndoManager() {
        isRecording = ResourceArrays.GetInt32(0) != 0;
        UndoList = new List<Undo>(ResourceArrays.GetInt32(70));
    }
}
