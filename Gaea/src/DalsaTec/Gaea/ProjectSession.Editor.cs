// Members the editor reads from the engine's ProjectSession under the names it uses for them.
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class SessionEditorMembers
{
    private static readonly Dictionary<string, string> autosaves = new();
    private static DateTime startTime;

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
        /// <summary>The autosaves of this session, oldest first: menu title to file.</summary>
        internal static Dictionary<string, string> MruAutosaves => autosaves;
        /// <summary>When the open project was started or opened.</summary>
        internal static DateTime StartTime { get => startTime; set => startTime = value; }
        /// <summary>The progress window that long editor jobs report to.</summary>
        internal static SplashScreen SplashScreen => SplashScreen.Current;
        internal static Dictionary<string, Variable> Variables => AssetAutomation.Variables;
        internal static int UnderlayNodeId { get => ProjectSession.CurrentTerrainState.UnderlayNode; set => ProjectSession.CurrentTerrainState.UnderlayNode = value; }
        internal static int UnderlayId { get => ProjectSession.CurrentTerrainState.UnderlayNode; set => ProjectSession.CurrentTerrainState.UnderlayNode = value; }
        /// <summary>Tells the views the underlay moved: to the node now set, or off the selected node when none is.</summary>
        internal static void OnUnderlayNodeIdChanged()
        {
            if (ProjectSession.Terrain?.Nodes.GetValueOrDefault(ProjectSession.CurrentTerrainState.UnderlayNode) is { } node) G.RaiseNodeUnderlay(node);
            else G.RaiseNodeUnunderlay(ProjectSession.SelectedNode);
        }
        /// <summary>The migration report of the project last opened (null when nothing was migrated).</summary>
        internal static Engine.Services.IO.MigrationReport Startup => ProjectSession.LastMigrationReport;
        /// <summary>The variables changed: the variable views refresh.</summary>
        internal static void UpdateVariables() => AssetAutomation.RaiseVariablesRefreshed();
        internal static CurrentPortion CurrentPortion { get => ProjectSession.Portion; set => ProjectSession.Portion = value; }
        internal static Node CurrentNode => ProjectSession.SelectedNode;
        internal static int BuildNodeId => ProjectSession.CurrentNodeId;
        internal static string BuildDirectory => BuildOrchestrator.OutputFolder;
        internal static void InvalidateRenderTree(Node node) => node.InvalidateNode();
        internal static void CleanBuildcache(Node node) => ProjectSession.ClearNodeCaches(node.Id);
        internal static void SetDirty() => ProjectSession.MarkModified();
        internal static void Reload() => ProjectSession.RequestReload();
        internal static Cache GetOutput(int node, string port) => ProjectSession.FindOutputCache(node, port);
        internal static Node FindNode(int id) => ProjectSession.Terrain?.Nodes.GetValueOrDefault(id);
        internal static Node Selected => ProjectSession.SelectedNode;
        internal static Asset CurrentTerrain => ProjectSession.project?.CurrentTerrain;
        internal static bool IsBookmarked(Node node) => ProjectSession.CurrentTerrainState.NodeBookmarks.Contains(node.Id);
        internal static Project This => ProjectSession.project;
        internal static Node FindNodeById(int id) => ProjectSession.Terrain?.Nodes.GetValueOrDefault(id);
        internal static long CacheGetFromRamCached(int node, CacheClusters cluster) => ProjectSession.GetCacheSize(node, cluster);
        internal static Cache FindCacheByNodeIdAndName(int node, string port) => ProjectSession.FindPrimaryCache(node, port);
        internal static string GetLicenseEdition() => LicenseService.GetActiveEdition();
        /// <summary>Gives the floating licence seat back (on exit); <paramref name="notify"/> is not used by the release.</summary>
        internal static Task ReleaseLicenseAsync(bool notify) => LicenseService.ReleaseSeatAsync();
    }
}
