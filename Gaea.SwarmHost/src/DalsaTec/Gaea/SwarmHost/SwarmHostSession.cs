/*
 * The engine's session and preferences under the names SwarmEnvironment calls them by: the licence
 * (ProjectSession, StatisticsEntitlements), plugins (PluginRegistry, which nodes read their metadata
 * from) and preferences (NodeRegistry).
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx.Plugin;
using DalsaTec.Gaea.Engine.Statistics;

namespace DalsaTec.Gaea.SwarmHost;

internal static class Session
{
    /// <summary>The mode the host runs under; cleared when the licence does not hold.</summary>
    public static ApplicationMode? LicenseType { get; set; }

    public static event Action<string>? LicenseStatusUpdated;

    /// <summary>Checks the licence; an expired one leaves the host without a licence type.</summary>
    public static async Task InitializeAsync()
    {
        ProjectSession.LicenseMessage += OnLicenseMessage;
        await ProjectSession.LoadLicenseAsync().ConfigureAwait(false);
        if (ProjectSession.IsExpired())
        {
            LicenseType = null;
        }
    }

    private static void OnLicenseMessage(string message) => LicenseStatusUpdated?.Invoke(message);

    /// <summary>Hosting builds takes the edition whose statistics entitlement is the highest.</summary>
    public static bool CanRunWhiteAntHost() => StatisticsEntitlements.Current == StatisticsLevel.Enhanced;

    public static void LoadLocalModules()
    {
        PluginRegistry.InitCategories();
        PluginRegistry.LoadPlugins();
    }

    public static void LoadPlugin(IPlugin plugin) => PluginRegistry.RegisterPlugin(plugin);

    public static Task ReleaseFloatingLicenseAsync(bool checkedOut) => ProjectSession.RefreshLicenseAsync(checkedOut);
}

internal static class Preferences
{
    /// <summary>Set when the cpuonly.dat marker exists: only the CPU device is used.</summary>
    public static bool DisableGpu { get; set; }

    public static Engine.Preferences SwarmHostPreferences => PluginRegistry.Preferences;

    /// <summary>Reads the saved preferences; with force, starts from the defaults instead.</summary>
    public static void Load(bool force = false)
    {
        if (force)
        {
            PluginRegistry.Preferences = new Engine.Preferences();
        }
        else
        {
            PluginRegistry.LoadPreferences();
        }
    }
}
