/*
 * Reads the executing assembly's version once, during type initialization, and caches it together
 * with its two-, three- and four-component string forms, so every property is a plain field read.
 */
using System;
using System.Reflection;

/// <summary>
/// Use this class to get various info from the assembly on runtime.
/// </summary>
internal static class BuildInfo
{
    private static readonly Version __version = Assembly.GetExecutingAssembly().GetName().Version!;
    private static readonly string __build = __version!.ToString(2)!;
    /// <summary>
    /// Three components, e.g. "1.2.3", exposed through VersionExtended.
    /// </summary>
    private static readonly string __revision = __version.ToString(3)!;
    private static readonly string __semVersion = __version.ToString(4)!;

    /// <summary>
    /// Actual version of the executable assembly.
    /// </summary>
    internal static Version Version { get => __version; }
    /// <summary>
    /// major.minor (like 1.2) as string.
    /// </summary>
    internal static string VersionWithRevision { get => __build; }
    /// <summary>
    /// major.minor.build (like 1.2.3) as string.
    /// </summary>
    internal static string VersionExtended { get => __revision; }
    /// <summary>
    /// major.minor.build.revision (like 1.2.3.4) as string.
    /// </summary>
    internal static string VersionBuild { get => __semVersion; }
}
