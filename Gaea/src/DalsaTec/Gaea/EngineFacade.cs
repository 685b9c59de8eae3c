// EngineFacade: the build side's view of the open project, over the engine's ProjectSession.
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static partial class EngineFacade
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

    /// <summary>SHA-256 of the loaded project file.</summary>
    internal static string SHA256 => SwarmJob.Hash(ProjectSession.ProjectPath);
    internal static void ReleaseResources() => ProjectSession.ClearAllCaches();
    internal static void OpenOrRestore(string path, bool isContent) => ProjectSession.OpenProject(path, isContent);
    /// <summary>The largest resolution the licence in force allows.</summary>
    internal static int GetMaxRenderableResolution() => ProjectSession.GetMaxResolution();
    /// <summary>Tiled output is not open to the Community Edition.</summary>
    internal static bool IsTileOutputRestricted() => LicenseInfo.IsCommunityEdition;
    /// <summary>Batch builds need an Enterprise licence.</summary>
    internal static bool AllowLegacy() => LicenseService.GetActiveEdition() == "Enterprise";
}
