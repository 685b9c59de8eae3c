/*
 * Gathers diagnostic data about the installation and its machine. This covers MD5 hashes of files,
 * copies of recent log files, a listing of files under the root with version details and sizes,
 * installed programs from the registry, an installer version check, and a listing of the data
 * folder. The copy and listing helpers catch every exception, log the sanitized stack trace, and
 * return an empty string where they return text. The hash and registry helpers let exceptions
 * propagate.
 */
using System.Diagnostics;
using System.Text;
using DalsaTec.Utilities;
using Serilog;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace DalsaTec.Gaea.Engine;

public static class Diagnostics
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so hash must be in the lowercase hex form that
    /// GetHash produces.
    /// </summary>
    public static bool CheckHash(string file, string hash)
    {
        return GetHash(file) == hash;
    }
    /// <summary>
    /// Returns the 32-character lowercase hex MD5 of the file's bytes, with BitConverter's dashes
    /// removed.
    /// </summary>
    public static string GetHash(string file)
    {
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(file);
        var hash = md5.ComputeHash(stream);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Recurses into all subdirectories and writes one "path: hash" line per file; a file that
    /// cannot be read throws out of the whole call.
    /// </summary>
    public static string GetAllHashes(string directory)
    {
        var files = Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories);
        var sb = new StringBuilder();
        foreach (var file in files)
        {
            sb.AppendLine($"{file}: {GetHash(file)}");
        }
        return sb.ToString();
    }
#pragma warning disable CA1416
    private static string _localDir;
    private static string LocalDir
    {
        get => _localDir;
        set => _localDir = value;
    }

    private static void DoGetFiles()
    {
        Log.Information("DoFileWork");
        try
        {
            var files = Directory.GetFiles(Paths.Logs, "*.txt*");
            foreach (var file in files)
            {
                // Only files written within the last 24 hours are copied; the cutoff uses local
                // time, as LastWriteTime does.
                if (new FileInfo(file).LastWriteTime <= DateTime.Now.Subtract(new TimeSpan(1, 0, 0, 0)))
                    continue;
                // LocalDir is concatenated without a separator, so it must end with one; an existing
                // target is overwritten.
                File.Copy(file, LocalDir + Path.GetFileName(file), true);
            }
            Log.Information("DoFileWork END");
        }
        catch (Exception ex)
        {
            // The catch sits outside the loop, so one failing file stops the remaining copies.
            Log.Information("DoFileWork error");
            Log.Error(ex.StackTrace.Sanitize());
        }
    }

    /// <summary>
    /// For each file it writes the path with Paths.Root replaced by "..". For .dll and .exe files
    /// it adds any non-empty FileVersion, ProductVersion and ProductName, then the size with
    /// thousands separators.
    /// </summary>
    private static string GetFileNames()
    {
        Log.Information("GetFileNames");
        try
        {
            var sb = new StringBuilder();
            // A null Root becomes an empty path, which Directory.GetFiles rejects, so the catch
            // leads to an empty string.
            var files = Directory.GetFiles(Paths.Root ?? "", "*.*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                sb.AppendLine(file.Replace(Paths.Root, ".."));
                if (Path.GetExtension(file).ToLower() == ".dll" || Path.GetExtension(file).ToLower() == ".exe")
                {
                    var f = FileVersionInfo.GetVersionInfo(file);
                    var ver = f.FileVersion;
                    if (!string.IsNullOrEmpty(ver)) sb.AppendLine($"   -{ver}");
                    ver = f.ProductVersion;
                    if (!string.IsNullOrEmpty(ver)) sb.AppendLine($"   -{ver}");
                    ver = f.ProductName;
                    if (!string.IsNullOrEmpty(ver)) sb.AppendLine($"   -{ver}");
                }
                // The "#,#" format prints nothing for 0, so an empty file gets a bare "   -" line.
                sb.AppendLine("   -" + new FileInfo(file).Length.ToString("#,#"));
            }
            Log.Information("GetFileNames END");
            return sb.ToString();
        }
        catch (Exception ex)
        {
            Log.Information("GetFileNames error");
            Log.Error(ex.StackTrace.Sanitize());
        }

        return "";
    }

    internal static List<string> ListInstalledPrograms()
    {
        List<string> subkeys = [];
        // On 64-bit systems both the 64-bit and the 32-bit registry views of uninstall entries are read.
        List<string> regs = ["SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"];
        if (Environment.Is64BitOperatingSystem) regs.Add("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
        // Opening HKLM in the 64-bit view on 64-bit systems makes both paths resolve the same way
        // whether the process is 32- or 64-bit.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
        foreach (var reg in regs)
        {
            using var key = baseKey.OpenSubKey(reg);
            if (key != null)
                foreach (var s2 in key.GetSubKeyNames())
                {
                    using var subKey = key.OpenSubKey(s2);
                    if (subKey != null)
                    {
                        var nSys = subKey.GetValue("SystemComponent");
                        var name = subKey.GetValue("DisplayName");
                        // Entries flagged SystemComponent = 1 are hidden system components and
                        // are skipped.
                        if (nSys is not int sys || sys != 1)
                            if (name != null)
                                subkeys.Add($"Registry Key Database:{s2} - {name}");
                    }
                }
        }
        return subkeys;
    }

    /// <summary>
    /// Returns true at the first registered UpgradeCodes entry whose VersionRevisionMajor plus
    /// Version / 1000 reaches ver. For example, 4 and 8 give 4.008. It reads through the default
    /// view of Registry.LocalMachine.
    /// </summary>
    internal static bool IsFrameworkAtLeast(double ver)
    {
        var reg = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Installer\\UpgradeCodes";

        if (!Environment.Is64BitOperatingSystem) reg = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UpgradeCodes";
        using var key = Registry.LocalMachine.OpenSubKey(reg);
        if (key != null)
            foreach (var s2 in key.GetSubKeyNames())
            {
                using var subKey = key.OpenSubKey(s2);
                if (subKey != null)
                {
                    var oReg = subKey.GetValue("Registered");
                    var oMany = subKey.GetValue("VersionRevisionMajor");
                    var oFew = subKey.GetValue("Version");
                    // Registered, VersionRevisionMajor and Version are unboxed as int, so a value
                    // stored as another type throws InvalidCastException, which is not caught
                    // here.
                    if (oReg != null)
                        if ((int)oReg == 1)
                            if (oMany != null)
                                if (oFew != null)
                                {
                                    var m = (int)oMany;
                                    var f = (int)oFew;
                                    if (m + f / 1000.0 >= ver)
                                    {
                                        return true;
                                    }
                                }
                }
            }
        return false;
    }
    /// <summary>
    /// Lists every file under Paths.Data recursively, one full path per line; a null Data path or
    /// any failure gives an empty string after logging.
    /// </summary>
    public static string EnumerateAppDataFiles()
    {
        Log.Information("EnumerateAppDataFiles");
        try
        {
            var files = Directory.GetFiles(Paths.Data ?? "", "*.*", SearchOption.AllDirectories);
            var sb = new StringBuilder();
            foreach (var file in files)
            {
                sb.AppendLine(file);
            }
            Log.Information("EnumerateAppDataFiles END");
            return sb.ToString();
        }
        catch (Exception ex)
        {
            Log.Information("EnumerateAppDataFiles error");
            Log.Error(ex.StackTrace.Sanitize());
        }
        return "";
    }
#pragma warning restore CA1416
}
