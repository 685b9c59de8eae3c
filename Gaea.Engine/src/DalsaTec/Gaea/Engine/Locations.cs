/*
 * Stores the user's preferred folders, along with proxy, license server and custom directory
 * settings. Folder defaults are computed once per process from the user's Documents folder. The
 * static constructor fills the internal default fields, and the property initializers then copy
 * those defaults into each new instance. FillMissingPaths later passes each of the five folder
 * properties through FileUtils.ReplaceIfDirectoryMissing with its matching default and stores the
 * result, leaving every other setting unchanged.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Locations (paths) preferred by the user. A user can navigate to paths themselves of course, these are usually set by the software.
/// </summary>
[Serializable, Browsable(true)]
public class Locations
{
    /// <summary>
    /// Default documents directory.
    /// </summary>
    internal static string _defaultDocs;

    /// <summary>
    /// Default projects directory.
    /// </summary>
    internal static string _defaultProjects;

    /// <summary>
    /// Default builds directory.
    /// </summary>
    internal static string _defaultBuilds;

    /// <summary>
    /// Default cache directory.
    /// </summary>
    internal static string _defaultCache;

    /// <summary>
    /// Default jobs directory.
    /// </summary>
    internal static string _defaultJobs;

    /// <summary>
    /// Each property is paired with its own default field, and the pairs must stay matched, because
    /// swapping two arguments would quietly point one folder at another folder's default.
    /// </summary>
    internal void FillMissingPaths()
    {
        Projects = FileUtils.ReplaceIfDirectoryMissing(Projects, _defaultProjects);
        Documents = FileUtils.ReplaceIfDirectoryMissing(Documents, _defaultDocs);
        Builds = FileUtils.ReplaceIfDirectoryMissing(Builds, _defaultBuilds);
        Cache = FileUtils.ReplaceIfDirectoryMissing(Cache, _defaultCache);
        NetworkJobs = FileUtils.ReplaceIfDirectoryMissing(NetworkJobs, _defaultJobs);
    }

    /// <summary>
    /// Runs once, before the first instance is created or any static field is read, so the instance
    /// property initializers always see populated defaults; Projects, for example, starts as the
    /// Documents folder joined with B2G and then Projects.
    /// </summary>
    static Locations()
    {
        // _defaultDocs: Documents folder path + B2G folder name. This serves as the base for the other defaults.
        // _defaultProjects: Projects default directory.
        // _defaultCache: Cache default directory.
        // _defaultJobs: Jobs default directory.
        _defaultDocs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "B2G");
        // All four subfolders are built from _defaultDocs, so it must be assigned before them.
        _defaultProjects = Path.Combine(_defaultDocs, "Projects");
		_defaultBuilds = Path.Combine(_defaultDocs, "Builds");
		_defaultCache = Path.Combine(_defaultDocs, "Cache");
		_defaultJobs = Path.Combine(_defaultDocs, "Jobs");
	}


	/// <summary>
	/// Last proxy used by the user.
	/// </summary>
	public string Proxy { get; set; }

    /// <summary>
    /// Preferred Projects directory.
    /// </summary>
    public string Projects { get; set; } = _defaultProjects;

    /// <summary>
    /// Preferred Documents directory
    /// </summary>
    public string Documents { get; set; } = _defaultDocs;

    /// <summary>
    /// Preferred Build directory
    /// </summary>
    public string Builds { get; set; } = _defaultBuilds;

	/// <summary>
	/// Preferred Cache directory
	/// </summary>
	public string Cache { get; set; } = _defaultCache;

	/// <summary>
	/// Preferred Network jobs directory.
	/// </summary>
	public string NetworkJobs { get; set; } = _defaultJobs;

	/// <summary>
	/// Centralize any saved heightfields to the Cache directory.
	/// </summary>
	[DefaultValue(false)]
	public bool CentralizeCacheHD { get; set; }

	/// <summary>
	/// Centralize any saved bakes to the Cache directory.
	/// </summary>
	[DefaultValue(false)]
	public bool CentralizeCacheBake { get; set; }

	/// <summary>
	/// Centralize any saved freezes to the Cache directory.
	/// </summary>
	[DefaultValue(false)]
	public bool CentralizeCacheFreeze { get; set; }

	/// <summary>
	/// Use the proxy value.
	/// </summary>
	[DefaultValue(false)]
	public bool UseProxy { get; set; }

	/// <summary>
	/// Preferred license server, independent of whether there is an active proxy.
	/// </summary>
	[DefaultValue("")]
	public string LicenseServer { get; set; }

	/// <summary>
	/// Preferred custom install directory
	/// </summary>
	[DefaultValue("")]
	public string Custom { get; set; }

	/// <summary>
	/// Only show Custom locations directory in directory view?
	/// </summary>
	[DefaultValue(false)]
	public bool ShowCustomOnly { get; set; }

	/// <summary>
	/// Locations constructor
	/// </summary>
	public Locations()
    {
	}
}
