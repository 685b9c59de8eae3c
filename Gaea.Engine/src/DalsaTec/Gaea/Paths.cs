/*
 * Resolves each folder the application reads or writes and creates them at startup. The static
 * constructor fixes the install root and picks the user data folder, then builds the folders. User
 * data lives in the install folder's User subfolder unless the root is not writable, in which case
 * the per-user Local folder is used. Docs, Projects, Builds and NetworkJobs are read from the
 * plugin registry's preferences on each access, so type initialization also depends on those
 * preferences.
 */
using System;
using System.IO;
using Serilog;

namespace DalsaTec.Gaea;

public static class Paths
{
	private static readonly string localAppData;

	private static string root;

	private static string data;

	public static string Root
	{
		get
		{
			return root;
		}
		set
		{
			root = value;
		}
	}

	public static string Data
	{
		get
		{
			return data;
		}
		set
		{
			data = value;
		}
	}

	/// <summary>
	/// Read on every access, so a change to the preferences moves these folders and the ones
	/// derived from Docs; the folders are only created when EnsureDirectories runs again.
	/// </summary>
	public static string Docs => PluginRegistry.Preferences.Locations.Documents;

	public static string Projects => PluginRegistry.Preferences.Locations.Projects;

	public static string Builds => PluginRegistry.Preferences.Locations.Builds;

	public static string NetworkJobs => PluginRegistry.Preferences.Locations.NetworkJobs;

	/// <summary>
	/// Per-user location independent of the install folder, for example
	/// LOCALAPPDATA\DalsaTec\Gaea\3.0.
	/// </summary>
	public static string Local => Path.Combine(localAppData, "DalsaTec", "Gaea", "3.0");

	/// <summary>
	/// Resources and Settings end with a directory separator, so a file name can be appended by
	/// plain string concatenation.
	/// </summary>
	public static string Resources => Path.Combine(Root, "Assets") + Path.DirectorySeparatorChar;

	public static string Settings => Path.Combine(Data, "Settings") + Path.DirectorySeparatorChar;

	/// <summary>The path of a named file in the user data folder.</summary>
	public static string Fetch(string name) => Path.Combine(Data, name);

	public static string Macros => Path.Combine(Data, "Macros");

	public static string Logs => Path.Combine(Data, "Logs");

	public static string Thumbnails => Path.Combine(Data, "Thumbnails");

	public static string Autosaves => Path.Combine(Data, "Autosaves");

	public static string Cache => Path.Combine(Data, "Cache");

	public static string Updates => Path.Combine(Data, "Updates");

	public static string Presets => Path.Combine(Docs, "Presets");

	public static string Templates => Path.Combine(Docs, "Templates");

	public static string Examples => Path.Combine(Docs, "Examples");

	public static string Screenshots => Path.Combine(Docs, "Screenshots");

	static Paths()
	{
		string environmentVariable = Environment.GetEnvironmentVariable("LOCALAPPDATA");
		// Without LOCALAPPDATA the Local folder cannot be formed, so initialization throws, which
		// surfaces as a TypeInitializationException on the first use of Paths.
		if (environmentVariable == null)
		{
			throw new InvalidOperationException("Could not locate LocalApplicationData. This is a severe environment problem.");
		}
		localAppData = environmentVariable;
		root = AppContext.BaseDirectory;
		data = Path.Combine(AppContext.BaseDirectory, "User");
		// Data must be settled before EnsureDirectories runs, because Settings, Macros, Logs and
		// the other data folders are derived from it.
		if (!IoHelpers.CanWriteToLocation(Root))
		{
			Data = Local;
		}
		EnsureDirectories();
	}

	internal static void EnsureDirectories()
	{
		// The || chain stops at the first folder that fails, so any later folders are not
		// attempted before the exception is thrown.
		if (!EnsureDirectory(Local) || !EnsureDirectory(Data) || !EnsureDirectory(Resources) || !EnsureDirectory(Settings) || !EnsureDirectory(Macros) || !EnsureDirectory(Logs) || !EnsureDirectory(Thumbnails) || !EnsureDirectory(Autosaves) || !EnsureDirectory(Cache) || !EnsureDirectory(Updates) || !EnsureDirectory(Presets) || !EnsureDirectory(Templates) || !EnsureDirectory(Screenshots) || !EnsureDirectory(Builds) || !EnsureDirectory(NetworkJobs) || !EnsureDirectory(Projects))
		{
			throw new Exception("Unable to create all required data folders upon startup. One or more may be missing. This is a significant problem, possibly a permissions issue. Aborting.");
		}
	}

	private static bool EnsureDirectory(string path)
	{
		try
		{
			if (!Directory.Exists(path))
			{
				// Errors such as missing permissions are reported and logged as fatal, then
				// returned as false for the caller's check.
				return Directory.CreateDirectory(path).Exists;
			}
			return true;
		}
		catch (Exception ex)
		{
			ExceptionFormatter.Report(ex, "Unable to create data folder at " + path);
			Log.Fatal("Unable to create data folder at " + path);
			return false;
		}
	}
}
