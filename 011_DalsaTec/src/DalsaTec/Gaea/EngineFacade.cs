// EngineFacade: the build side's view of the open project, over the engine's ProjectSession.
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class EngineFacade
{
    internal static Project Project => ProjectSession.project;
    internal static Terrain Terrain => ProjectSession.Terrain;
    internal static BuildDefinition BuildDefinition => ProjectSession.CurrentBuildDefinition;
    internal static BuildDefinition Settings => ProjectSession.CurrentBuildDefinition;
    internal static Node Selected => ProjectSession.SelectedNode;
    internal static BuildMode BuildMode { get => ProjectSession.CurrentBuildMode; set => ProjectSession.CurrentBuildMode = value; }
    internal static string LoadedFilePath => ProjectSession.ProjectPath;
    internal static string Filename => ProjectSession.ProjectPath;

    internal static bool IsFileLoaded() => !string.IsNullOrEmpty(ProjectSession.ProjectPath);

    internal static void RaiseChangedIfLoaded()
    {
        if (IsFileLoaded()) ProjectSession.MarkModified();
    }

    internal static long CacheSizeEstimation(int node) => ProjectSession.GetCacheSize(node);
    internal static Cache GetCache(int node, string port = "Out") => ProjectSession.FindPrimaryCache(node, port);
    internal static Dictionary<int, CacheCollection> GetCaches() => ProjectSession.GetClusterDictionary(CacheClusters.Primary);
}
