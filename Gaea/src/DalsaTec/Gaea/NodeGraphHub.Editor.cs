// Members the editor calls on the engine's NodeGraphHub (the project's graph model and its selection) under the names
// MemoryLink (the graph canvas) and PropertiesView (the property panel's selection).
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class GraphHubEditorMembers
{
    extension(NodeGraphHub)
    {
        internal static void NodeRemove(Node node) => node.RemoveNode();
        internal static Node NodeAdd(Node node) => node.AddNode();
        internal static void GroupRemove(Group group) => group.RemoveGroup();
        internal static void NoteRemove(Note note) => note.RemoveNote();

        /// <summary>The graph model changed: listeners (the open project, the views) catch up.</summary>
        internal static void Execute() => NodeGraphHub.RaiseGraphChanged();

        internal static Connection Connection => NodeGraphHub.SelectedConnection;
        internal static Group Group => NodeGraphHub.SelectedGroup;
        internal static int SelectedDocumentId { get => NodeGraphHub.graphIndex; set => NodeGraphHub.graphIndex = value; }
        internal static void LoadNodes(Terrain terrain) => NodeGraphHub.SetTerrain(terrain);
        internal static Node WrapElement(Node node, bool skipEvent) => node.AddNode(skipEvent);
        internal static void EditConnection(Connection connection) => NodeGraphHub.SelectConnection(connection);
        internal static void EditGroup(Group group) => NodeGraphHub.SelectGroup(group);
        internal static void EditNote(Note note)
        {
            NodeGraphHub.OnNoteClicked(note);
            G.RaiseNoteSelected(note);
        }
        internal static void ClearSelections() => NodeGraphHub.ClearNodeSelection();
        internal static void ClearConnection() => NodeGraphHub.ClearConnectionSelection();
        internal static void ClearGroup() => NodeGraphHub.ClearGroupSelection();
    }
}
