// Members the editor reads from the engine's ProjectSession under the names it uses for them.
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class SessionEditorMembers
{
    private static int underlayNodeId;

    extension(ProjectSession)
    {
        internal static Node LastSelectedNode { get => ProjectSession.SelectedNode; set => ProjectSession.SelectedNode = value; }
        internal static int LastSelectedNodeId => ProjectSession.SelectedNode?.Id ?? 0;
        internal static Node Context => ProjectSession.ActiveNode;
        internal static TerrainState TerrainState => ProjectSession.CurrentTerrainState;
        internal static BuildDefinition State => ProjectSession.CurrentBuildDefinition;
        internal static Project Document => ProjectSession.project;
        internal static Dictionary<int, Node> Nodes => ProjectSession.Terrain?.Nodes;
        internal static string Filename { get => ProjectSession.ProjectPath; set => ProjectSession.ProjectPath = value; }
        internal static string FileName { get => ProjectSession.ProjectPath; set => ProjectSession.ProjectPath = value; }
        internal static Shell Shell => O.Shell;
        internal static Dictionary<string, Variable> Variables => AssetAutomation.Variables;
        internal static int UnderlayNodeId { get => underlayNodeId; set => underlayNodeId = value; }
    }
}
