/*
 * Serializable set of folder locations and cache-centralization flags. The default paths are built
 * once per process under a documents-based root and copied into every new instance. ApplyDefaults
 * later passes each of the five path properties, together with its default, through
 * IoHelpers.ValueIfDirectory and stores the result. It leaves Proxy, LicenseServer and Custom
 * unchanged.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace DalsaTec.Gaea.Engine;

[Serializable]
[Browsable(true)]
public class Locations
{
	/// <summary>
	/// Static initializers run in textual order, so _defaultDocs must stay above the four paths
	/// combined from it. If it were moved below them, it would still be null when they run, and
	/// Path.Combine would throw.
	/// </summary>
	internal static string _defaultDocs = Path.Combine(Environment.GetFolderPath((Environment.SpecialFolder) ResourceArrays.GetInt32(20)), ResourceStrings.LookupString(24601));
	internal static string _defaultProjects = Path.Combine(_defaultDocs, ResourceStrings.LookupString(24899));
	internal static string _defaultBuilds = Path.Combine(_defaultDocs, ResourceStrings.LookupString(25262));
	internal static string _defaultCache = Path.Combine(_defaultDocs, ResourceStrings.LookupString(25195));
	internal static string _defaultJobs = Path.Combine(_defaultDocs, ResourceStrings.LookupString(25487));

	public string Proxy { get; set; }
	public string Projects { get; set; } = _defaultProjects;
	public string Documents { get; set; } = _defaultDocs;
	public string Builds { get; set; } = _defaultBuilds;
	public string Cache { get; set; } = _defaultCache;
	public string NetworkJobs { get; set; } = _defaultJobs;
	[DefaultValue(false)]
	public bool CentralizeCacheHD { get; set; } = false;
	[DefaultValue(false)]
	public bool CentralizeCacheBake { get; set; } = false;
	[DefaultValue(false)]
	public bool CentralizeCacheFreeze { get; set; } = false;
	[DefaultValue(false)]
	public bool UseProxy { get; set; } = false;

	/// <summary>
	/// LicenseServer and Custom have no initializer, so they start null; the empty string in the
	/// attribute only tells designers and serializers what the default is.
	/// </summary>
	[DefaultValue("")]
	public string LicenseServer { get; set; }
	[DefaultValue("")]
	public string Custom { get; set; }
	[DefaultValue(false)]
	public bool ShowCustomOnly { get; set; } = false;

	internal void ApplyDefaults()
	{
		Projects = IoHelpers.ValueIfDirectory(Projects, _defaultProjects);
		Documents = IoHelpers.ValueIfDirectory(Documents, _defaultDocs);
		Builds = IoHelpers.ValueIfDirectory(Builds, _defaultBuilds);
		Cache = IoHelpers.ValueIfDirectory(Cache, _defaultCache);
		NetworkJobs = IoHelpers.ValueIfDirectory(NetworkJobs, _defaultJobs);
	}
}
