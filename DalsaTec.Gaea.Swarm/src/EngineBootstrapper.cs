/*
 * Prepares the Gaea engine for Swarm use once per process. It sets the session modes, paths,
 * culture, CPU-only flag, preferences, memory limit, compute devices, plugins and macro metadata.
 * Callers that arrive at the same time are serialized by a one-slot semaphore. The Initialized
 * flag is checked both before and after waiting, so only the first caller does the work and later
 * callers return at once.
 */
using System.Globalization;
using System.IO;

using ImageMagick;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;

using Serilog;

namespace DalsaTec.Gaea.Swarm;

internal static class EngineBootstrapper
{
    /// <summary>
    /// Lets one initializer in at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Set only after every step succeeds. If a step throws, the next call starts the whole
    /// sequence again.
    /// </summary>
    private static bool Initialized;

    public static async Task InitializeAsync(SwarmContext context)
    {
        if (Initialized)
        {
            return;
        }

        // A cancelled wait throws before the try block, so Release is called only after a
        // successful wait.
        await Gate.WaitAsync(context.CancellationToken);

        try
        {
            // A second check, for callers that were waiting while another finished initialization.
            if (Initialized)
            {
                return;
            }

            context.Report(new SwarmProgress(SwarmProgressKind.Initializing, "Preparing Gaea engine..."));

            // Pins the working directory to the application folder before the paths are loaded.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            BuildSession.ApplicationMode = ApplicationMode.Swarm;
            BuildSession.BuildMode = BuildMode.Swarm;
            Serializer.LoadPaths();

            // Pins the culture to en-US for new threads and for this one, so number and date
            // formatting does not depend on the machine's settings.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("en-US");
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");

            // CPU-only mode is switched on just by the presence of this file in the data folder.
            EngineSettings.Force_CPU_Only = File.Exists(Path.Combine(Paths.Data, "cpuonly.dat"));

            // Safe mode uses default preferences, skips the memory limit and, through
            // BuildSession.SafeMode, skips the user's preferred compute backends.
            if (context.Request.SafeMode)
            {
                Log.Warning("SAFE MODE: User initiated Safe Mode.");
                EngineSettings.Preferences = new Preferences();
                BuildSession.SafeMode = true;
            }
            else
            {
                try
                {
                    EngineSettings.LoadAppPreferences();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to load preferences.");
                    // Unreadable preferences fall back to defaults instead of stopping
                    // initialization.
                    EngineSettings.Preferences = new Preferences();
                }

                ResourceLimits.LimitMemory(new Percentage(90));
            }

            Logging.SelfCheck();

            context.Report(new SwarmProgress(SwarmProgressKind.Initializing, "Scanning compute devices..."));
            await LoadDevicesAsync(context);

            // The host (Gaea.SwarmHost) registers the nodes in its own start; the registry takes them once per process.
            if (PluginRegistry.ToolboxFamilies.Count == 0)
            {
                PluginRegistry.InitCategories();
                PluginRegistry.LoadPlugins();
                PluginRegistry.RegisterPlugin(new Plugin());
            }

            MacroManager.LoadAllMetadata();

            Initialized = true;
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task LoadDevicesAsync(SwarmContext context)
    {
        // In CPU-only mode no devices are loaded or reported.
        if (EngineSettings.Force_CPU_Only)
        {
            Log.Information("CPU Only mode");
            return;
        }

        if (!BuildSession.SafeMode && EngineSettings.Preferences.Compute?.Backends?.Count > 0)
        {
            Log.Information("Loading user preferred devices.");
            await SyclLoader.LoadBackendsAsync(EngineSettings.Preferences.Compute.Backends);
        }

        // Reports each device that ends up active, whether or not preferred backends were loaded
        // first.
        foreach (var device in Sycl.GetActiveDevices())
        {
            context.Report(new SwarmProgress(SwarmProgressKind.Initializing, $"Activated {device.DeviceName}."));
        }
    }
}
