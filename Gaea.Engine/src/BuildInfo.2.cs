using System.Reflection;

/// <summary>
/// Cached singleton for referencing the engine's version.
/// </summary>
internal static class BuildInfo
{
	/// <summary>
	/// Entire version specification of Gaea2 Runtime.
	/// </summary>
	internal static System.Version Version { get; } = Assembly.GetExecutingAssembly().GetName().Version!;

	/// <summary>
	/// Version but shortened to Major.Minor.
	/// </summary>
	internal static string VersionBuild { get; } = Version.ToString(2);

	/// <summary>
	/// Version (3) character string version format compared to the Format property.
	/// </summary>
	internal static string VersionRevision { get; } = Version.ToString(3);

	/// <summary>
	/// Version (4) character string version format compared to the Format property.
	/// </summary>
	internal static string VersionMajorMinor { get; } = Version.ToString(4);
}
