using Babel.Licensing;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine;

/// <summary>
/// The licence state ProjectSession's licensing code reads and writes.
/// </summary>
internal static partial class ProjectSession
{
    /// <summary>The licence in force; null when none is held.</summary>
    internal static ILicense License { get; set; }

    internal static string LicenseKey { get; set; }

    /// <summary>How the current licence is held (a floating seat is Leased while held).</summary>
    internal static FloatingLicense FloatingLicenseState { get; set; }

    /// <summary>The licensing client a floating seat was leased through.</summary>
    internal static BabelLicensing FloatingLicensing { get; set; }

    internal static bool IsLicensed() => License != null;

    /// <summary>A licensing-service client; the suffix is appended to the client id.</summary>
    internal static BabelLicensing CreateBabelLicensing(string clientIdSuffix) =>
        new(new BabelServiceConfiguration { ClientId = clientIdSuffix });

    /// <summary>The id of the licence in force, or empty without one.</summary>
    internal static string GetLicenseSummary() => License?.Id ?? string.Empty;

    /// <summary>Stops the licence refresh and heartbeat timers.</summary>
    internal static void StopLicenseTimers()
    {
        refreshTimer?.Stop();
        heartbeatTimer?.Stop();
    }
}

internal static partial class ProjectSession
{
    /// <summary>True when no licence is in force, so the expired-session limits apply.</summary>
    internal static bool IsExpired() => License == null;

    /// <summary>A trial licence may be used offline.</summary>
    internal static bool IsOfflineAllowed() => IsTrialLicense();

    /// <summary>The largest build resolution the licence in force allows; without a licence there is none.</summary>
    internal static int GetMaxResolution() =>
        License == null ? throw new InvalidOperationException("No licence is in force, so no build resolution is allowed.") : int.MaxValue;
}

internal static partial class ProjectSession
{
    /// <summary>The licence status text (the summary of the licence in force).</summary>
    internal static string GetLicenseStatus() => GetLicenseSummary();

    /// <summary>Every build type except Backdrop and Shaded counts as local.</summary>
    internal static bool IsLocalBuild() =>
        CurrentBuildDefinition.Mode.Type != BuildType.Backdrop && CurrentBuildDefinition.Mode.Type != BuildType.Shaded;

    /// <summary>The node the build is working on.</summary>
    internal static int CurrentNodeId { get; set; }

    /// <summary>The report of the last project migration.</summary>
    internal static DalsaTec.Gaea.Engine.Services.IO.MigrationReport LastMigration { get; set; }
}
