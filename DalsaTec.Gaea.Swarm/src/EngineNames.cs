/*
 * The engine's classes under the names this library calls them by. Each member points at the engine
 * class that does the job: ProjectSession (the open project, modes, licence), BuildOrchestrator
 * (node builds, build events, output folder), PluginRegistry (plugins and node metadata: the registry
 * nodes read theirs from), NodeRegistry (preferences), Paths, FileUtils and SpawningPool. Where the
 * engine has no such member, the member is filled from its callers here.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Swarm
{
    /// <summary>The open project and the modes of this run.</summary>
    internal static class BuildSession
    {
        /// <summary>The run's mode: the engine's application mode, set again by the run after the engine's start.</summary>
        public static ApplicationMode RuntimeMode
        {
            get => ApplicationMode;
            set => ApplicationMode = value;
        }

        public static ApplicationMode ApplicationMode
        {
            get => ProjectSession.AppMode;
            set => ProjectSession.AppMode = value;
        }

        public static BuildMode BuildMode
        {
            get => ProjectSession.CurrentBuildMode;
            set => ProjectSession.CurrentBuildMode = value;
        }

        /// <summary>Set by the start in safe mode: saved preferences and the seed override are ignored.</summary>
        public static bool SafeMode { get; set; }

        public static Project CurrentProject => ProjectSession.project;

        public static Terrain Terrain => ProjectSession.Terrain;

        /// <summary>The build settings of the open terrain (the editor's current and active build settings are one here).</summary>
        public static BuildDefinition CurrentFx => ProjectSession.CurrentBuildDefinition;

        public static BuildDefinition ActiveFx => CurrentFx;

        public static BuildModeSettings Mode => CurrentFx.Mode;

        public static string TerrainFilePath => ProjectSession.ProjectPath;

        /// <summary>Every node of the open terrain.</summary>
        public static Node[] Graph => [.. Terrain.Nodes.Values];

        public static int Seed
        {
            get => ProjectSession.RandomSeed;
            set => ProjectSession.RandomSeed = value;
        }

        public static void OpenTerrain(string path, bool isContent) => ProjectSession.OpenProject(path, isContent);

        /// <summary>Checks the licence the command line runs under; refused licences throw.</summary>
        public static Task EstablishCLIMode() => ProjectSession.LoadLicenseAsync();

        /// <summary>Releases the floating licence, if one is leased.</summary>
        public static Task CheckInFloatingLicenseAsync(bool notifyUser) => ProjectSession.RefreshLicenseAsync(notifyUser);

        /// <summary>The cache clusters of the open project, for the end-of-build snapshot.</summary>
        public static Dictionary<int, CacheCollection>[] Snapshot() => ProjectSession.GetAllClusters();

        public static void DetachNode(Node node) => Terrain.Nodes.Remove(node.Id);

        public static Port? GetPort(Node node, string name) => node.Ports.FirstOrDefault(p => p.Name == name);
    }

    /// <summary>Preferences and the CPU-only switch.</summary>
    internal static class EngineSettings
    {
        public static bool Force_CPU_Only { get; set; }

        public static Preferences Preferences
        {
            get => PluginRegistry.Preferences;
            set => PluginRegistry.Preferences = value;
        }

        public static void LoadAppPreferences() => PluginRegistry.LoadPreferences();
    }

    internal static class ApplicationContext
    {
        /// <summary>CPU-only mode and safe mode both override the user's device choice.</summary>
        public static bool HasDeviceOverride => EngineSettings.Force_CPU_Only || BuildSession.SafeMode;

        public static Preferences Settings => EngineSettings.Preferences;
    }

    /// <summary>The build's output folder and scope.</summary>
    internal static class BuildEvents
    {
        public static string BuildPath
        {
            get => BuildOrchestrator.OutputFolder;
            set => BuildOrchestrator.OutputFolder = value;
        }

        /// <summary>True when the destination numbers each build ([+++]), so a "Latest" copy beside them is meaningful.</summary>
        public static bool PrimeBuild => BuildSession.CurrentFx.Output.Destination?.Contains("[+++]") == true;

        public static CurrentPortion Scope
        {
            get => ProjectSession.Portion;
            set => ProjectSession.Portion = value;
        }

        /// <summary>Resolves the destination (numbering, placeholders) and creates the folder.</summary>
        public static void CreateBuildPath() => BuildOrchestrator.EnsureOutputFolder();
    }

    internal static class BuildGate
    {
        /// <summary>A regional build needs the region its scope names.</summary>
        public static void ValidateRegionalBuild(bool throwOnError)
        {
            if (throwOnError && BuildSession.CurrentFx.Scope.Portion is null)
            {
                throw new InvalidOperationException("A regional build needs a region.");
            }
        }
    }

    internal static class EngineMemoryCounters
    {
        public static long RentedBytes => (long)SpawningPool.RentedBytes;
        public static long PooledBytes => (long)SpawningPool.PooledBytes;
        public static long DeadBytes => (long)SpawningPool.DeadBytes;
    }

    /// <summary>The node and macro tables of the plugin registry.</summary>
    internal static class NodeLibrary
    {
        public static Dictionary<string, NodeMetadata> Metadata => PluginRegistry.Metadata;
        public static Dictionary<string, MacroMetadata> Macros => PluginRegistry.Macros;
        public static Dictionary<string, Dictionary<string, NodeMetadata>> Families => PluginRegistry.MetadataByFamily;
    }

    /// <summary>Files and folders.</summary>
    internal static class Serializer
    {
        public static void LoadPaths() => Paths.EnsureDirectories();

        public static void CopyDirectory(string source, string target) => FileUtils.CopyDirectoryTree(source, target);

        public static T Deserialize<T>(string json, object? settings) => (T)FileUtils.DeserializeJson(json, typeof(T));

        public static string Serialize(object value) => FileUtils.SerializeJson(value);

        public static string Compress(string text) => FileUtils.CompressToBase64(text);

        public static string Decompress(string text) => FileUtils.DecompressFromBase64(text);

        public static void WriteFile(string path, object value) => FileUtils.WriteJsonFile(path, value);

        public static void MakeFileWritable(string path)
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            }
        }
    }

    internal static class Cloner
    {
        /// <summary>A copy through the engine's JSON form, sharing nothing with the original.</summary>
        public static object DeepClone(object value) => FileUtils.DeserializeJson(FileUtils.SerializeJson(value), value.GetType());
    }

    /// <summary>What the editor shows the user, written to the log here.</summary>
    internal static class Helpers
    {
        /// <summary>A macro may take a name no node type already has.</summary>
        public static bool IsNameAvailable(string name) => !PluginRegistry.Metadata.Values.Any(m => m.Name == name);

        public static void ShowMessageOnError(Exception ex, string message) => Serilog.Log.Error(ex, message);
    }
}

namespace DalsaTec.Gaea
{
    /// <summary>The build's static side: the stop flag, node build calls and the switches the engine has no place for.</summary>
    internal static class TerrainBuilder
    {
        /// <summary>False once the engine's build cancellation was requested.</summary>
        public static bool Keep => !Cancellation.IsCancelled;

        /// <summary>Asked for by the build; the engine's node build has no cache bypass to hand it to.</summary>
        public static bool IgnoreCache { get; set; }

        /// <summary>The engine raises no per-node export events; nothing raises these.</summary>
        public static event Action<Node, string>? ExportStarted;
        public static event Action<Node, string>? ExportFinished;

        public static BuildResult Build(Node node, BuildContext context) => BuildOrchestrator.BuildNode(node, false, context);

        /// <summary>The engine keeps no per-build chart of node times, so there is nothing to clear.</summary>
        public static void ClearMiniChart()
        {
        }

        public static void ResetTempFilenames() => BuildOrchestrator.ClearTempDirectory();
    }
}
