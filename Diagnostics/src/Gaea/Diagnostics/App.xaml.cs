/*
 * At startup the app picks a cache root, creates it, and sends this process's temp files there.
 * The root comes from an override path kept in a "Cache" file under Paths.Settings, or from a
 * default folder under Paths.Local if that file is missing. A failure to create the folder is
 * stored as a warning message, but a failure to read or check the override, or to set an
 * environment variable, throws an InvalidOperationException out of the constructor.
 */
using System.IO;
using System.Windows;

namespace Gaea.Diagnostics;

public partial class App : Application
{
    /// <summary>
    /// Holds the fatal message when the cache folder can't be created, and stays null otherwise.
    /// </summary>
    private static string? startupWarning;

    internal static bool DebugMode;

    internal static string? SettingsFolder;

    internal static bool ExitRequested
    {
        get;
        set;
    }

    public App()
    {
        string cacheSettings = Path.Combine(Paths.Settings, "Cache");
        string safeCacheRoot = NormalizeCacheRoot(cacheSettings);
        try
        {
            Directory.CreateDirectory(safeCacheRoot);
        }
        catch (Exception ex) when (
            ex is IOException or
            UnauthorizedAccessException or
            ArgumentException or
            NotSupportedException or
            System.Security.SecurityException)
        {
            startupWarning = "[FATAL] Application is not installed properly. " +
                $"Gaea opened outside of its install path or otherwise cannot write to: \"{safeCacheRoot}\". " +
                "Please reinstall Gaea with the standard installer or check with your system administrator about permissions and security or policy restrictions.";
        }

        // Set even when creation failed, so SettingsFolder always holds the resolved path.
        SettingsFolder = safeCacheRoot;

        // SpecialFolder.Personal.ToString() gives the enum member name "Personal", so that is the
        // name of the variable set here.
        SetCacheVariable(Environment.SpecialFolder.Personal.ToString(), safeCacheRoot);
        SetCacheVariable("TEMP", safeCacheRoot);
        SetCacheVariable("TMP", safeCacheRoot);
    }

    /// <summary>
    /// Reads and trims the override file. A missing file or folder gives the default; other read
    /// errors, a path that isn't fully qualified (an empty file among them), or a path that can't
    /// be normalized all throw. For example, "C:\Data\..\Cache" becomes "C:\Cache".
    /// </summary>
    private static string NormalizeCacheRoot(string cacheSettingsPath)
    {
        // This is relative and only used after being combined with Paths.Local.
        const string DefaultCacheFolder = @"DalsaTec\Gaea\3.0";

        string cacheRoot;
        try
        {
            cacheRoot = File.ReadAllText(cacheSettingsPath).Trim();
        }
        catch (FileNotFoundException)
        {
            return Path.GetFullPath(Path.Combine(Paths.Local, DefaultCacheFolder));
        }
        catch (DirectoryNotFoundException)
        {
            return Path.GetFullPath(Path.Combine(Paths.Local, DefaultCacheFolder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidOperationException(
                $"Unable to read cache path override from \"{cacheSettingsPath}\".",
                ex);
        }

        // Checked before GetFullPath, which would otherwise resolve a relative value against the
        // current directory and hide the mistake.
        if (!Path.IsPathFullyQualified(cacheRoot))
        {
            throw new InvalidOperationException(
                $"Cache path in \"{cacheSettingsPath}\" must be an absolute path. Resolved value: \"{cacheRoot}\".");
        }

        try
        {
            cacheRoot = Path.GetFullPath(cacheRoot);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or System.Security.SecurityException)
        {
            throw new InvalidOperationException(
                $"Resolved cache path \"{cacheRoot}\" from \"{cacheSettingsPath}\" is invalid.",
                ex);
        }

        return cacheRoot;
    }

    private static void SetCacheVariable(string variableName, string cacheRoot)
    {
        try
        {
            // With the Process target, the change applies only to this process and to child
            // processes it starts later.
            Environment.SetEnvironmentVariable(variableName, cacheRoot, EnvironmentVariableTarget.Process);
        }
        catch (Exception ex) when (ex is ArgumentException or System.Security.SecurityException)
        {
            throw new InvalidOperationException(
                $"Unable to set process environment variable '{variableName}' to validated cache path '{cacheRoot}'.",
                ex);
        }
    }
}
