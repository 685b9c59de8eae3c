/*
 * Keeps app-wide registries of node metadata, help text, gradients and preferences as static
 * state. Plugin loading scans the Plugins folder under Paths.Root, loads each file as an assembly,
 * creates the first concrete IPlugin type found and registers its node metadata by name, by family
 * and by toolbox. RegisterCategories has to run before any plugin is registered, because
 * registration looks up FamiliesByToolbox by toolbox name and expects the entry to exist.
 * Gradients load on a background task whose bookkeeping is guarded by a lock, and preferences are
 * read from and written to JSON files under the settings path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Plugin;
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;
using Serilog;

internal static class NodeRegistry
{
    internal static bool IsReady { get; set; }

    public static Func<Map, Map> MapTransform { get; set; }

    /// <summary>
    /// App release date
    /// </summary>
    internal static DateTime BuildDate = new DateTime(2025, 06, 18);

    /// <summary>
    /// App-wide settings
    /// </summary>
    internal static Preferences Preferences = new Preferences();

    /// <summary>
    /// Metadata for the plugins using each Plugin class. NodeName is the unique key here, which is expected to throw a
    /// nasty collision if plugin overlap is found.
    /// </summary>
    internal static Dictionary<string, NodeMetadata> Metadata = new Dictionary<string, NodeMetadata>();

    /// <summary>
    /// Metadata for macros
    /// </summary>
    internal static Dictionary<string, MacroMetadata> Macros = new Dictionary<string, MacroMetadata>();

    /// <summary>
    /// Node metadata grouped by family
    /// </summary>
    static internal Dictionary<string, Dictionary<string, NodeMetadata>> NodesByFamily = new Dictionary<string, Dictionary<string, NodeMetadata>>();

    /// <summary>
    /// Families grouped by toolbox
    /// </summary>
    static internal Dictionary<string, HashSet<string>> FamiliesByToolbox = new Dictionary<string, HashSet<string>>();

    /// <summary>
    /// Stays null until a loading task from InitializeAsync finishes, and is assigned only after
    /// Load returns.
    /// </summary>
    static internal GradientLibrary Gradients = null;

    static internal Dictionary<string, NodeHelp> NodeHelpByName = new Dictionary<string, NodeHelp>();

    /// <summary>
    /// Serializes the checks on Gradients and the replacement of gradientsTask in InitializeAsync.
    /// </summary>
    static private readonly Lock gradientLock = new Lock();

    /// <summary>
    /// Latest gradient loading task, kept so that concurrent callers share one load instead of
    /// starting another.
    /// </summary>
    static private Task gradientsTask;

    static internal void RegisterCategories()
    {
        // Adds one empty family set per NodeCategory name; because Dictionary.Add throws on
        // duplicates, a second call throws.
        foreach (var name in Enum.GetValues(typeof(NodeCategory)))
        {
            FamiliesByToolbox.Add(name.ToString(), new HashSet<string>());
        }
    }

    static internal void LoadPlugins()
    {
        List<string> paths = new List<string>();

        // A missing folder leaves the list empty, so nothing is loaded; every file in the folder
        // is tried, whatever its extension.
        if (Directory.Exists(Paths.Root + "Plugins"))
            paths.AddRange(Directory.GetFiles(Paths.Root + "Plugins"));

        foreach (string path in paths)
        {
            LoadPluginFile(path);
        }

        // Counts registered node metadata entries, not plugin files.
        Log.Debug($"Cached {Metadata.Count} plugins");
    }

    static internal void LoadPluginFile(string path)
    {
        try
        {
            var assembly = Assembly.LoadFile(path);
            // Only the first matching type is used, and First throws if there is none, which the
            // general catch below logs.
            var plugin = assembly.GetTypes()
                .Where(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .ToList()
                .First();

            var concretePlugin = Activator.CreateInstance(plugin) as IPlugin;

            // A null result is logged and the plugin is skipped without registering anything.
            if (concretePlugin == null)
            {
                Log.Information("Failed to call activator on [{Plugin}]", Path.GetFileNameWithoutExtension(path));
                return;
            }
            Log.Information(
                "Loaded plugin [{Name}] Id [{Id}] Version [{Version}] Author [{Author}] URL [{URL}]",
                assembly.GetName().Name,
                concretePlugin.Identifier,
                concretePlugin.Version,
                concretePlugin.Author,
                concretePlugin.URL
            );
            RegisterPlugin(concretePlugin);
        }
        catch (ReflectionTypeLoadException ex)
        {
            // It's okay to log and not show dialog. People throw random blocks in the local path.
            Log.Error(ex, "Failed to load assembly " + path);
            // Raised by GetTypes when some types can't load; each loader exception is logged
            // separately at debug level.
            var loaderExceptions = ex.LoaderExceptions;

            for (int j = 0; j < loaderExceptions.Length; j += 1)
            {
                Log.Debug(loaderExceptions[j], "Reflection Loader Exception");
            }
        }
        catch (Exception ex)
        {
            // It's okay to log and not show dialog. People throw random blocks in the local path.
            Log.Error(ex, ex.Message);
        }
    }

    static internal void RegisterPlugin(IPlugin plugin)
    {
        var pluginMetadata = plugin.GetMetadata();
        // The help file is re-read and NodeHelpByName replaced every time a plugin is registered.
        LoadNodeHelp();

        foreach (NodeMetadata metadata in pluginMetadata)
        {
            // Throws on a duplicate node name, leaving that plugin's earlier entries in place.
            Metadata.Add(metadata.Name, metadata);
            if (!NodesByFamily.ContainsKey(metadata.Family))
            {
                // Family dictionaries are created the first time a family appears.
                NodesByFamily.Add(metadata.Family, new Dictionary<string, NodeMetadata>());
            }
            NodesByFamily[metadata.Family].Add(metadata.Name, metadata);

            // Throws KeyNotFoundException if RegisterCategories hasn't added this toolbox.
            if (!FamiliesByToolbox[metadata.Toolbox.ToString()].Contains(metadata.Family))
            {
                FamiliesByToolbox[metadata.Toolbox.ToString()].Add(metadata.Family);
            }
        }
    }

    static internal void LoadNodeHelp()
    {
        // ToDictionary throws if two help entries share a Name.
        NodeHelpByName = Newtonsoft.Json.JsonConvert
            .DeserializeObject<List<NodeHelp>>(File.ReadAllText(Paths.Resources + "node-help-2.hyo") as string)
            .ToDictionary(p => p.Name);
    }

    public static Task InitializeAsync(bool forceRefresh = false)
    {
        using (gradientLock.EnterScope())
        {
            // Without forceRefresh, a finished library or a pending load is reused.
            if (forceRefresh == false)
            {
                // If source already exists, return
                if (Gradients != null)
                    return Task.CompletedTask;

                // If not done, but we have a task for it - return it.
                if (gradientsTask != null)
                    // Return existing task
                    return gradientsTask;
            }

            // With forceRefresh, the new load is chained after the previous one, so loads run in
            // order and the last one to finish sets Gradients.
            Task previousTask = gradientsTask ?? Task.CompletedTask;

            gradientsTask = Task.Run(async () =>
            {
                try
                {
                    // A failure in the previous load is swallowed so it can't stop the new one.
                    await previousTask.ConfigureAwait(false);
                }
                catch { }

                var library = new GradientLibrary(
                    Path.Combine(Paths.Resources, "GradientLibrary", "*.x-gradient-collection"),
                    Path.Combine(Paths.Presets, "Gradients"));

                library.Load();

                // Assigned outside the lock, after the whole library has loaded.
                Gradients = library;
            });

            return gradientsTask;
        }
    }

    static internal void LoadPreferences()
    {
        // A missing file, and whatever LoadJsonOrDefault returns on a bad one, falls back to
        // default preferences.
        if (File.Exists(Paths.Settings + "preferences.json"))
            Preferences = IoHelpers.LoadJsonOrDefault<Preferences>(Paths.Settings + "preferences.json", new Preferences()) as Preferences;
        else
            Preferences = new Preferences();

        if (File.Exists(Paths.Settings + "proxy.txt"))
        {
            // The file's whole text, including any trailing newline, replaces the loaded proxy
            // value.
            Preferences.Locations.Proxy = File.ReadAllText(Paths.Settings + "proxy.txt");
        }
    }

    static internal void SavePreferences()
    {
        IoHelpers.WriteJsonAtomically(Paths.Settings + "preferences.json", (object)Preferences);
    }
}
