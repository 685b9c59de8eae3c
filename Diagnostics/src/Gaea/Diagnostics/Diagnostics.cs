/*
 * Reads the uninstall entries in the local machine registry, in both 64-bit and 32-bit views, and
 * turns matching entries into install records with a folder, a parsed version and a check for the
 * main executable. Each install folder comes from the icon path, the uninstall command or the
 * install location, tried in that order. Add-on packages are found separately from a folder:
 * subfolders whose names contain the labs token are listed, and each is matched to a package JSON
 * file for its version and checked for a terrain init script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Gaea.Diagnostics;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

public static class HoudiniDetector
{
    /// <summary>
    /// Plain record filled once in FindAll; HasHoudiniExe and IsValid check the disk each time they
    /// are read, so their results can change between reads.
    /// </summary>
    public sealed class HoudiniInstall
    {
        public string RegistryKeyName { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string DisplayVersion { get; init; } = "";
        /// <summary>
        /// Stays 0.0 when no version text parses, so such entries sort after every parsed version.
        /// </summary>
        public Version Version { get; init; } = new Version(0, 0);
        public string InstallPath { get; init; } = "";
        public string DisplayIcon { get; init; } = "";

        public bool HasHoudiniExe =>
            File.Exists(Path.Combine(InstallPath, "bin", "houdini.exe"));

        /// <summary>
        /// True only when the folder exists and bin holds the main executable, so a stale registry
        /// entry pointing at a removed folder reads as invalid.
        /// </summary>
        public bool IsValid =>
            Directory.Exists(InstallPath) && HasHoudiniExe;

        public string Hfs => InstallPath;
    }

    /// <summary>
    /// Returns entries newest version first, with ties broken by display name in descending order;
    /// an empty list means no matching entry yielded a usable path.
    /// </summary>
    public static IReadOnlyList<HoudiniInstall> FindAll()
    {
        var results = new List<HoudiniInstall>();
        // Case-insensitive, and shared across both registry views; the 64-bit view is read first,
        // so its entry is the one kept when both views point at the same folder.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 常见 uninstall 节点。
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            // Opening the base key with an explicit view keeps the 32-bit pass from being
            // redirected, so both passes read their own Uninstall trees.
            using var baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                view);

            using var uninstallRoot = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

            if (uninstallRoot == null)
                continue;

            foreach (var subKeyName in uninstallRoot.GetSubKeyNames())
            {
                // A subkey that cannot be opened returns null and is skipped instead of ending the
                // scan.
                using var subKey = uninstallRoot.OpenSubKey(subKeyName);
                if (subKey == null)
                    continue;

                var displayName = subKey.GetValue("DisplayName") as string ?? "";
                if (!LooksLikeHoudini(subKeyName, displayName))
                    continue;

                var displayVersion = subKey.GetValue("DisplayVersion") as string ?? "";
                var displayIcon = subKey.GetValue("DisplayIcon") as string ?? "";
                var installLocation = subKey.GetValue("InstallLocation") as string ?? "";
                var uninstall = subKey.GetValue("UninstallString") as string ?? "";

                // The first source that yields a non-null path wins; the later sources are only
                // tried when the earlier ones return null.
                var path =
                    TryFromDisplayIcon(displayIcon) ??
                    TryFromDisplayIcon(TryFromPathLikeString(uninstall) ?? "") ??
                    (string.IsNullOrWhiteSpace(installLocation) ? null : installLocation);

                if (string.IsNullOrWhiteSpace(path))
                    continue;

                // Quotes are stripped before the duplicate check, so a quoted and an unquoted form
                // of the same path count as one install.
                path = path.Trim().Trim('"');

                // 如果有多个相同 InstallPath 的项，只保留一次。
                if (!seen.Add(path))
                    continue;

                results.Add(new HoudiniInstall
                {
                    RegistryKeyName = subKeyName,
                    DisplayName = displayName,
                    DisplayVersion = displayVersion,
                    Version = ExtractVersion(displayVersion, displayName, subKeyName),
                    InstallPath = path,
                    DisplayIcon = displayIcon
                });
            }
        }

        return results
            .OrderByDescending(x => x.Version)
            .ThenByDescending(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The name test passes when either the key name or the display name starts with the product
    /// prefix, ignoring case.
    /// </summary>
    static bool LooksLikeHoudini(string keyName, string displayName)
    {
        return
            (keyName.StartsWith("Houdini", StringComparison.OrdinalIgnoreCase) ||
             displayName.StartsWith("Houdini", StringComparison.OrdinalIgnoreCase))
            &&
            (!keyName.EndsWith("_is1", StringComparison.OrdinalIgnoreCase) ||
             !displayName.EndsWith("_is1", StringComparison.OrdinalIgnoreCase));
    }

    // DisplayIcon: "C:\Houdini21.0.671\bin\gviewd.exe,0"
    static string? TryFromDisplayIcon(string displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon))
            return null;

        // For "C:\A\bin\x.exe,0" the ",0" icon index stays, but FileInfo still resolves the
        // directory as C:\A\bin, so the result is C:\A.
        var possible = displayIcon.Trim().Trim('"');

        if (!Path.IsPathRooted(possible))
            return null;

        var fi = new FileInfo(possible);

        // bin 的上一级才是安装根目录。
        if (fi.Directory?.Parent == null)
            return null;

        return fi.Directory.Parent.FullName;
    }

    /// <summary>
    /// Finds rooted drive-letter paths ending in .exe inside free text; the lazy match stops at the
    /// first ".exe", and characters such as quotes, pipes and angle brackets end a candidate.
    /// </summary>
    static string? TryFromPathLikeString(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // uninstall_config.exe 参数通常类似：-batch -i "C:\Houdini21.0.671\\bin\\uninstall_config.exe"
        var matches = Regex.Matches(
            text,
            @"([A-Za-z]:\\[^""'\r\n<>|]+?\.exe)");

        if (matches.Count == 0)
            return null;

        // Scans from the last match backwards, so in a command line that names several
        // executables, the rightmost rooted one is returned.
        for (var i = matches.Count - 1; i >= 0; i--)
        {
            var value = matches[i].Groups[1].Value.Trim();
            if (Path.IsPathRooted(value))
                return value;
        }

        return null;
    }

    /// <summary>
    /// Tries each text in the order given and returns the first that parses; "Setup 21.0.671" gives
    /// 21.0.671 from its first run of two to four dot-separated numbers.
    /// </summary>
    static Version ExtractVersion(params string[] texts)
    {
        foreach (var text in texts)
        {
            if (string.IsNullOrWhiteSpace(text))
                continue;

            var m = Regex.Match(text, @"\d+(\.\d+){1,3}");
            if (m.Success && Version.TryParse(m.Value, out var v))
                return v;
        }

        return new Version(0, 0);
    }
}

public static class SideFxLabsDetector
{
    /// <summary>
    /// Records each path together with whether it existed at scan time, so callers can report which
    /// part of a package is missing.
    /// </summary>
    public sealed class SideFxLabsPackageStatus
    {
        public string Name { get; init; } = "";
        public string PackageDirectory { get; init; } = "";
        public bool PackageDirectoryExists { get; init; }

        public string JsonPath { get; init; } = "";
        public bool JsonExists { get; init; }

        /// <summary>
        /// Null when no JSON file was found, when the file failed to parse, or when "version" is
        /// missing or not a string.
        /// </summary>
        public string? Version { get; init; }

        public string GaeaInitPath { get; init; } = "";
        public bool GaeaInitExists { get; init; }
    }

    /// <summary>
    /// The packages are looked for under the folder that contains the install, so the path must
    /// have a parent folder.
    /// </summary>
    public static IReadOnlyList<SideFxLabsPackageStatus> FindAllFromHoudiniInstall(
        string houdiniInstallPath)
    {
        var sideFxRoot = Directory.GetParent(houdiniInstallPath)!.FullName;

        return FindAllFromSideFxRoot(sideFxRoot);
    }

    public static IReadOnlyList<SideFxLabsPackageStatus> FindAllFromSideFxRoot(
        string sideFxRoot)
    {
        var results = new List<SideFxLabsPackageStatus>();

        if (string.IsNullOrWhiteSpace(sideFxRoot) ||
            !Directory.Exists(sideFxRoot))
            return results;

        var packageRootFull = Path.Combine(sideFxRoot, @"Houdini\packages");

        if (!Directory.Exists(packageRootFull))
            return results;

        // Only direct subfolders are listed, and they are sorted by name, ignoring case.
        var names = Directory
            .EnumerateDirectories(packageRootFull)
            .Select(Path.GetFileName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Where(x => x!.Contains("SideFXLabs", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x!, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var name in names)
        {
            var packageDir = Path.Combine(packageRootFull, name!);

            var jsonPath = Path.Combine(
                packageRootFull,
                name + ".json");

            // The fallback is used only when "<name>.json" is missing; if nothing matches,
            // jsonPath stays the missing default and JsonExists reports false.
            if (!File.Exists(jsonPath))
            {
                var found = FindProbableJsonNear(packageRootFull, name!);
                if (found != null)
                    jsonPath = found;
            }

            string? version = null;

            if (File.Exists(jsonPath))
            {
                try
                {
                    using var stream = File.OpenRead(jsonPath);
                    using var doc = JsonDocument.Parse(stream);

                    var root = doc.RootElement;
                   
                    if (root.TryGetProperty("version", out var v) &&
                        v.ValueKind == JsonValueKind.String)
                    {
                        version = v.GetString();
                    }
                }
                catch
                {
                    // 损坏的 package json 不应该中断全部检测。
                }
            }

            // The init script is expected inside the package folder itself, not next to the JSON
            // file.
            var gaeaPackageInit = Path.Combine(
                packageDir,
                "Gaea",
                "init",
                "packages",
                "package.py");

            results.Add(new SideFxLabsPackageStatus
            {
                Name = name!,
                PackageDirectory = packageDir,
                PackageDirectoryExists = Directory.Exists(packageDir),
                JsonPath = jsonPath,
                JsonExists = File.Exists(jsonPath),
                Version = version,
                GaeaInitPath = gaeaPackageInit,
                GaeaInitExists = File.Exists(gaeaPackageInit)
            });
        }

        return results;
    }

    /// <summary>
    /// Picks the first top-level JSON file whose name has both the labs token and the folder's
    /// version; file order comes from the file system, so which match wins when several fit is not
    /// fixed.
    /// </summary>
    static string? FindProbableJsonNear(string dir, string name)
    {
        var versionPart = ExtractSideFxLabsVersion(name);
        if (versionPart == null)
            return null;

        return Directory
            .EnumerateFiles(dir, "*.json", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(p =>
            {
                var fn = Path.GetFileNameWithoutExtension(p);
                return fn.Contains("SideFXLabs", StringComparison.OrdinalIgnoreCase) &&
                       fn.Contains(versionPart, StringComparison.OrdinalIgnoreCase);
            });
    }

    /// <summary>
    /// The first number must have at least four digits: "x1234.5.67" yields "1234.5.67", while
    /// "x20.5.3" yields null.
    /// </summary>
    static string? ExtractSideFxLabsVersion(string text)
    {
        var m = Regex.Match(text, @"\d{4,}\.\d+\.\d+");
        return m.Success ? m.Value : null;
    }
}
