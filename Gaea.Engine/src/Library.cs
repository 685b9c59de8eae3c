/*
 * ProgressReporter holds one shared set of progress numbers and status text, and raises events
 * whenever either changes. PluginRegistry loads node plugin assemblies and files their metadata
 * into lookup tables by node name, by family and by toolbox category. It also loads gradients in
 * the background, loads node help and loads or saves user preferences. InitCategories must run
 * before any plugin registers, because registration indexes ToolboxFamilies by category and fails
 * on a missing key. ResolutionPresets reads preview, output, HD, bake and bucket sizes from the
 * current EngineSession each time one is asked for.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;

using Babel.Licensing;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Plugin;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

using Serilog;

using JsonConverter = Newtonsoft.Json.JsonConverter;
using EngineSession = global::ProjectSession;

/// <summary>
/// All state is static, so every caller in the process shares a single progress value and status
/// line.
/// </summary>
internal static class ProgressReporter
{
    internal static float Progress { get; set; } = 0f;
    internal static int Step { get; set; } = 0;
    internal static int Total { get; set; } = 0;
    private static string Info { get; set; } = "";
    private static string InfoLast { get; set; } = "";
    /// <summary>
    /// Report(string.Empty) sets the status to the prefix plus " - ", and SetStatus(string.Empty)
    /// then clears it, so Logged fires twice and ends on an empty string. InfoLast is not cleared.
    /// </summary>
    internal static void Reset()
    {
        Report(string.Empty);
        SetStatus(string.Empty);
        Step = 0;
        Total = 0;
        Progress = 0f;
    }
    /// <summary>
    /// Completed fires on every progress update, not only when progress reaches 100.
    /// </summary>
    internal static void SetProgress(float current)
    {
        Progress = current;
        OnCompleted();
    }
    internal static void SetProgressFromDouble(double current)
    {
        SetProgress((float)current);
    }
    /// <summary>
    /// Progress is a percentage of Total, for example Step 3 of Total 12 gives 25. With Total at
    /// zero the float division gives Infinity or NaN and does not throw.
    /// </summary>
    internal static void Advance(int step = 1)
    {
        Step += step;
        SetProgress(((float)Step / (float)Total) * 100f);
    }
    internal static void SetStatus(string info = "")
    {
        Info = info;
        OnLogged(info);
    }
    internal static void SetPrefix(string info)
    {
        InfoLast = info;
    }
    /// <summary>
    /// The status is the prefix joined to the text, so SetPrefix("Build") followed by
    /// Report("Erosion") gives "Build - Erosion". With no prefix set it gives " - Erosion".
    /// </summary>
    internal static void Report(string info)
    {
        SetStatus(InfoLast + " - " + info);
    }

    public delegate void LogHandler(string message);
    public static event LogHandler? Logged;
    public static void OnLogged(string message)
    {
        Logged?.Invoke(message);
    }
    internal static event CompletedHandler? Completed;
    /// <summary>
    /// The handler is copied to a local first, so an unsubscribe on another thread between the null
    /// check and the call cannot null it.
    /// </summary>
    internal static void OnCompleted() { CompletedHandler? handler = Completed; handler?.Invoke(); }
    internal delegate void CompletedHandler();
}

internal static class PluginRegistry
{
    internal static bool Initialized { get; set; }
    internal static DateTime BuildDate = new(2025, 10, 03);
    /// <summary>
    /// Node metadata is keyed by node name. MetadataByFamily maps family to node name to metadata,
    /// and ToolboxFamilies maps a NodeCategory name to the set of families shown under it.
    /// </summary>
    internal static Dictionary<string, NodeMetadata> Metadata = [];
    internal static Dictionary<string, MacroMetadata> Macros = [];
    internal static Dictionary<string, Dictionary<string, NodeMetadata>> MetadataByFamily = [];
    internal static Dictionary<string, HashSet<string>> ToolboxFamilies = [];
    internal static GradientLibrary? Gradients = null;
    internal static Dictionary<string, DalsaTec.Gaea.Engine.Core.NodeHelp> NodeHelps = [];
    internal static Preferences Preferences = new();
    /// <summary>
    /// Dictionary.Add throws on an existing key, so this must run only once.
    /// </summary>
    internal static void InitCategories()
    {
        foreach (var item in Enum.GetValues(typeof(NodeCategory)))
        {
            ToolboxFamilies.Add(item.ToString(), []);
        }
    }
    /// <summary>
    /// Every file in the Nodes folder is tried, whatever its extension. LoadPluginFile logs
    /// failures, so one bad file does not stop the others.
    /// </summary>
    internal static void LoadPlugins()
    {
        List<string> files = [];
        if (Directory.Exists(Paths.Root + "/Nodes/"))
        {
            files.AddRange(Directory.GetFiles(Paths.Root + "/Nodes/"));
        }

        foreach (var item in files)
        {
            LoadPluginFile(item);
        }
        Log.Debug($"Metadata loaded with {Metadata.Count}");
    }
    private static readonly Lock lockObject = new();
    private static Task? updateTask = null;
    /// <summary>
    /// Unless ignoreThrottle is set, a call returns at once when gradients are already loaded, or
    /// returns the load already running. A forced call chains a new load after the previous one, so
    /// reloads run in call order.
    /// </summary>
    public static Task LoadGradientsAsync(bool ignoreThrottle = false)
    {
        lock (lockObject)
        {
            if (!ignoreThrottle)
            {
                if (Gradients != null) return Task.CompletedTask;
                if (updateTask != null) return updateTask;
            }
            Task priorTask = updateTask ?? Task.CompletedTask;
            updateTask = Task.Run(async () =>
            {
                try
                {
                    // A fault in the earlier load is swallowed so that it cannot stop this reload.
                    await priorTask.ConfigureAwait(false);
                }
                catch { }

                GradientLibrary library = new(Path.Combine(Paths.Resources, "Gradients", "Default.json"),
                    Path.Combine(Paths.Presets, "Gradients.json"));
                library.Load();
                // Gradients is assigned only after Load returns, so readers see either the
                // previous library or the new one.
                Gradients = library;
            });
            return updateTask;
        }
    }
    public static System.Func<Map, Map>? PostProcess { get; set; } = null;
    internal static void LoadPluginFile(string file)
    {
        try
        {
            var assembly = Assembly.LoadFile(file);
            // If the assembly has no concrete IPlugin class, First throws
            // InvalidOperationException, which the general catch below logs. If GetTypes cannot
            // load some types, it throws ReflectionTypeLoadException, which has its own handler.
            var type = assembly.GetTypes()
                .Where(t => typeof(IPlugin).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false })
                .ToList().First();
            // Activator.CreateInstance needs a public parameterless constructor and throws
            // otherwise, which the general catch handles.
            if (Activator.CreateInstance(type) is not IPlugin plugin)
            {
                Log.Information("Could not load plugin {Plugin}", Path.GetFileNameWithoutExtension(file));
                return;
            }
            Log.Information("Loaded {Assembly} with plugin {Identifier} from {Author} targeting {URL} with version {Version}",
                assembly.GetName().Name,
                plugin.Identifier, plugin.Author, plugin.URL, plugin.Version);
            RegisterPlugin(plugin);
        }
        catch (System.Reflection.ReflectionTypeLoadException jarEx)
        {
            Log.Error(jarEx, $"Error loading library {file}");
            foreach (var ex in jarEx.LoaderExceptions)
            {
                Log.Debug(ex, "Loader exception");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, ex.Message);
        }
    }
    /// <summary>
    /// A duplicate node name makes Metadata.Add throw partway through. Entries added before it stay
    /// registered. The ToolboxFamilies lookup needs InitCategories to have run.
    /// </summary>
    internal static void RegisterPlugin(IPlugin plugin)
    {
        foreach (var md in plugin.GetMetadata())
        {
            Metadata.Add(md.Name, md);
            if (!MetadataByFamily.ContainsKey(md.Family))
            {
                MetadataByFamily.Add(md.Family, []);
            }

            MetadataByFamily[md.Family].Add(md.Name, md);

            if (!ToolboxFamilies[md.Toolbox.ToString()].Contains(md.Family))
            {
                ToolboxFamilies[md.Toolbox.ToString()].Add(md.Family);
            }
        }
    }
    /// <summary>
    /// Help entries are keyed by Name, so a duplicate name makes ToDictionary throw.
    /// Paths.Resources is joined by plain concatenation, so it must end with a separator.
    /// </summary>
    internal static void LoadNodeHelp()
    {
        NodeHelps = JsonConvert.DeserializeObject<List<DalsaTec.Gaea.Engine.Core.NodeHelp>>(File.ReadAllText(Paths.Resources + "NodeHelp.json"))
            .ToDictionary(key => key.Name);
    }

    #region Settings
    /// <summary>
    /// When the settings file is missing, defaults are used. The contents of proxy.terrain then
    /// replace Locations.Proxy verbatim, with no trimming.
    /// </summary>
    internal static void LoadPreferences()
    {
        if (File.Exists(Paths.Settings + "Settings.terrain"))
        {
            Preferences = FileUtils.DeserializeJsonOrDefault<Preferences>(Paths.Settings + "Settings.terrain", new Preferences()) as Preferences;
        }
        else
        {
            Preferences = new Preferences();
        }
        if (File.Exists(Paths.Settings + "proxy.terrain"))
        {
            Preferences.Locations.Proxy = File.ReadAllText(Paths.Settings + "proxy.terrain");
        }
    }

    internal static void SavePreferences()
    {
        FileUtils.SaveJsonAtomic(Paths.Settings + "Settings.terrain", Preferences);
    }

    #endregion
}

/// <summary>
/// Nothing is cached; each property reads EngineSession when accessed. Primary means the preview
/// size and Secondary the output size. The HD and bake sizes are single edge lengths turned into a
/// Resolution.
/// </summary>
internal static class ResolutionPresets
{
    internal static int PrimaryWidth { get => EngineSession.PreviewResolution.X; }
    internal static Resolution PrimaryResolution { get => EngineSession.PreviewResolution; }

    internal static int SecondaryWidth { get => EngineSession.SizingResolution.X; }
    internal static Resolution SecondaryResolution { get => EngineSession.SizingResolution; }

    internal static int HdSize { get => EngineSession.CurrentTerrainState.HDResolution; }
    internal static Resolution HdResolution { get => GeneralExtensions.ToResolution(EngineSession.CurrentTerrainState.HDResolution); }

    internal static int BucketEdgeSize { get => EngineSession.CurrentBuildDefinition.Sizing.EdgeSize; }
    internal static int BucketResolution { get => EngineSession.CurrentBuildDefinition.Sizing.BucketResolution; }
    internal static int BakeSize { get => EngineSession.CurrentBuildDefinition.Sizing.BakeResolution; }
    internal static Resolution BakeResolution { get => GeneralExtensions.ToResolution(EngineSession.CurrentBuildDefinition.Sizing.BakeResolution); }
    internal static Resolution BakeResolutionSecond { get => GeneralExtensions.ToResolution(EngineSession.CurrentBuildDefinition.Sizing.BakeResolution); }
    internal static int BucketSizeWithMargin { get => EngineSession.CurrentBuildDefinition.Sizing.BucketSizeWithMargin; }
    internal static Resolution BucketSizeWithMarginResolution { get => GeneralExtensions.ToResolution(EngineSession.CurrentBuildDefinition.Sizing.BucketSizeWithMargin); }
}
