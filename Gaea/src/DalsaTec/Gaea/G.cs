// G: the editor's current-graph globals, over the engine's project state (ProjectSession) and graph hub (NodeGraphHub).
using System.Reflection;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static partial class G
{
    static G()
    {
        NodeGraphHub.NodeSelecting += n => BeforeNodeChanged?.Invoke(n);
        NodeGraphHub.NodeSelected += n => AfterNodeChanged?.Invoke(n);
        NodeGraphHub.NodeAdding += n => BeforeNodeAdded?.Invoke(n);
        NodeGraphHub.NodeRemoved += n => AfterNodeDeleted?.Invoke(n);
        NodeGraphHub.GroupRemoved += g => AfterGroupDeleted?.Invoke(g);
        NodeGraphHub.GroupSelected += g => AfterGroupSelected?.Invoke(g);
        NodeGraphHub.ConnectionLinked += (a, ap, b, bp) => AfterNodeConnected?.Invoke(a, ap, b, bp);
        NodeGraphHub.NodeLockChanged += (n, locked) => AfterNodePreviewLocked?.Invoke(n, locked);
        NodeGraphHub.NodeBypassChanged += (n, _) => AfterNodeBypassed?.Invoke(n);
        NodeGraphHub.GraphTabChanged += tab => GraphChanged?.Invoke(tab.Index);
        NodeGraphHub.NodeSelected += n => AfterNodeSelected?.Invoke(n);
        NodeGraphHub.NodeAdded += n => AfterNodeAdded?.Invoke(n);
        NodeGraphHub.NodeRemoved += n => AfterNodeRemoved?.Invoke(n);
        NodeGraphHub.GraphChanged += () => AfterGraphModified?.Invoke();
    }

    internal static event Action<Node> BeforeNodeChanged;
    internal static event Action<Node> AfterNodeChanged;
    internal static event Action<Node> BeforeNodeAdded;
    internal static event Action<Node> AfterNodeDeleted;
    internal static event Action<Node> AfterNodeBypassed;
    internal static event Action<Node> AfterNodeReset;
    internal static event Action<Node> AfterNodeRenderIntentChanged;
    internal static event Action<Node, bool> AfterNodePreviewLocked;
    internal static event Action<Node, Port, Node, Port> AfterNodeConnected;
    internal static event Action<Group> AfterGroupDeleted;
    internal static event Action<Group> AfterGroupSelected;
    internal static event Action<int> GraphChanged;
    internal static event Action<Node> AfterNodeSelected;
    internal static event Action<Node> AfterNodeAdded;
    internal static event Action<Node> AfterNodeRemoved;
    internal static event Action<Node> AfterNodeUnderlay;
    internal static event Action<Node> AfterNodeUnunderlay;
    internal static event Action AfterGraphModified;

    internal static void RaiseNodeUnderlay(Node node) => AfterNodeUnderlay?.Invoke(node);
    internal static void RaiseNodeUnunderlay(Node node) => AfterNodeUnunderlay?.Invoke(node);
    /// <summary>A tree item asks for the graph tab holding its element: the graph views switch to it (as GraphChanged).</summary>
    internal static Action<int> ElementSelected => index => GraphChanged?.Invoke(index);
    internal static event Action<Note> NoteSelected;
    internal static void RaiseNoteSelected(Note note) => NoteSelected?.Invoke(note);

    /// <summary>Editor values kept for the session (painter settings …) and the selected node.</summary>
    internal static GraphContext Current { get; } = new();

    internal static int GraphTabIndex { get => NodeGraphHub.graphIndex; set => NodeGraphHub.graphIndex = value; }
    internal static int CurrentTabIndex { get => NodeGraphHub.graphIndex; set => NodeGraphHub.graphIndex = value; }
    internal static Asset CurrentTerrain => ProjectSession.project?.CurrentTerrain;
    internal static Terrain Graph => ProjectSession.Terrain;
    internal static ICollection<Node> Nodes => (ICollection<Node>)ProjectSession.Terrain?.Nodes.Values ?? [];
    internal static Node CurrentNode => ProjectSession.SelectedNode;
    internal static Node CurrentGraph => ProjectSession.ActiveNode;
    internal static bool IsUnsaved => ProjectSession.IsModified;
    internal static bool QuitApp { get; set; }

    internal static Cache Cache(Node node, string port = "Out") => node?.GetCache(port);
    internal static Cache Cache(int node, string port = "Out") => ProjectSession.FindPrimaryCache(node, port);
    internal static Node CloneNode(Node node) => NodeGraphHub.CloneNode(node);
    internal static void CopyNodeParameters(Node target, Node source) => target.CopyNodeParameters(source);
    internal static PropertyInfo[] GetProperties(Node node) => node.GetAttributedProperties();
    internal static PropertyInfo GetPropertyInfo(Node node, string name) => node.FindProperty(name);
    internal static Group AddGroup(Group group) => group.AddGroup();
    internal static Task ReleaseLicense(bool notify) => ProjectSession.RefreshLicenseAsync(notify);
    internal static void RefreshState() => ProjectSession.MarkModified();
    internal static void RaiseSelectedNodeChanged() => NodeGraphHub.RaiseNodeSelected(ProjectSession.SelectedNode);

    /// <summary>Puts the node's visible parameters back to their defaults and tells the property panel.</summary>
    internal static void ResetNode(Node node)
    {
        node.ResetVisibleParameters();
        AfterNodeReset?.Invoke(node);
    }

    internal static IEnumerable<KeyValuePair<int, Group>> GetGraphGroups(int graphIndex) =>
        ProjectSession.Terrain?.Groups.Where(x => x.Value.GraphIndex == graphIndex) ?? [];

    /// <summary>The shown graph tab changed: the engine's hub tells its listeners (and G.GraphChanged).</summary>
    internal static void GraphTabChanged() =>
        NodeGraphHub.RaiseGraphTabChanged(ProjectSession.Terrain?.GraphTabs.FirstOrDefault(x => x.Index == GraphTabIndex));

    internal sealed class GraphContext : Dictionary<string, object>
    {
        internal Node SelectedNode => ProjectSession.SelectedNode;

        /// <summary>The node's own content changed: the project is marked modified.</summary>
        internal void TrackNodes() => ProjectSession.MarkModified();
    }
}
