/*
 * Reports on each package folder with "SideFXLabs" in its name under a "packages" directory. For
 * each one it records whether the folder exists, whether a json manifest exists and what string
 * version that manifest holds, and whether a houdini\python3.11libs\gaea_init.py script exists.
 * FindAllFromHoudiniInstall uses the parent of a Houdini install folder as the root and passes it
 * to FindAllFromSideFxRoot, which does the scan. A missing root or packages directory gives an
 * empty list instead of an error. The manifest is looked up as "<folder>.json" beside the folder,
 * with a fallback search by version number when that file is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Gaea.Diagnostics;

public static class SideFxLabsDetector
{
    /// <summary>
    /// Set once through init; Version stays null when no manifest is found or when it holds no
    /// string "version".
    /// </summary>
    public sealed class SideFxLabsPackageStatus
    {
        private readonly string _name = "";
        private readonly string _packageDirectory = "";
        private readonly bool _packageDirectoryExists;
        private readonly string _jsonPath = "";
        private readonly bool _jsonExists;
        private readonly string? _version;
        private readonly string _gaeaInitPath = "";
        private readonly bool _gaeaInitExists;

        public string Name
        {
            get => _name;
            init => _name = value;
        }
        public string PackageDirectory
        {
            get => _packageDirectory;
            init => _packageDirectory = value;
        }
        public bool PackageDirectoryExists
        {
            get => _packageDirectoryExists;
            init => _packageDirectoryExists = value;
        }
        public string JsonPath
        {
            get => _jsonPath;
            init => _jsonPath = value;
        }
        public bool JsonExists
        {
            get => _jsonExists;
            init => _jsonExists = value;
        }
        public string? Version
        {
            get => _version;
            init => _version = value;
        }
        public string GaeaInitPath
        {
            get => _gaeaInitPath;
            init => _gaeaInitPath = value;
        }
        public bool GaeaInitExists
        {
            get => _gaeaInitExists;
            init => _gaeaInitExists = value;
        }
    }

    /// <summary>
    /// For example, "C:\Apps\Houdini 20.5" is searched under "C:\Apps\packages".
    /// </summary>
    public static IReadOnlyList<SideFxLabsPackageStatus> FindAllFromHoudiniInstall(string houdiniInstallPath)
    {
        string sideFxRoot = GetSideFxRootFromHoudiniInstall(houdiniInstallPath);
        return FindAllFromSideFxRoot(sideFxRoot);
    }

    public static IReadOnlyList<SideFxLabsPackageStatus> FindAllFromSideFxRoot(string sideFxRoot)
    {
        var results = new List<SideFxLabsPackageStatus>();

        // A blank or absent root returns the empty list rather than throwing.
        if (string.IsNullOrWhiteSpace(sideFxRoot) || !Directory.Exists(sideFxRoot))
            return results;

        string packagesRoot = Path.Combine(sideFxRoot, "packages");
        if (!Directory.Exists(packagesRoot))
            return results;

        // Only folder names are kept; duplicates that differ only in case collapse, and results
        // come out in case-insensitive alphabetical order.
        IEnumerable<string> packageDirs = Directory
            .EnumerateDirectories(packagesRoot)
            .Select(Path.GetFileName)
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Where(static name => name!.Contains("SideFXLabs", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)!;

        foreach (string packageName in packageDirs)
        {
            string packageDirectory = Path.Combine(packagesRoot, packageName);

            // The manifest is looked for beside the package folder in packagesRoot, not inside it.
            string jsonPath = Path.Combine(packagesRoot, $"{packageName}.json");
            if (!File.Exists(jsonPath))
            {
                // Used only when the exact manifest file is missing. It matches any SideFXLabs
                // json file that contains the folder name's trailing version number, dots included.
                string? fallback = FindCaseInsensitiveJsonFallback(packagesRoot, packageName);
                if (fallback is not null)
                    jsonPath = fallback;
            }

            string? version = null;

            // At this point jsonPath may be the fallback file, which is then the one read.
            if (File.Exists(jsonPath))
            {
                // Any read or parse failure is swallowed and leaves version null, while JsonExists
                // can still be true, so a present but unreadable manifest can be told apart from a
                // missing one.
                try
                {
                    using FileStream file = File.OpenRead(jsonPath);
                    using JsonDocument doc = JsonDocument.Parse(file);

                    // A numeric or other non-string "version" is ignored and leaves version null.
                    if (doc.RootElement.TryGetProperty("version", out JsonElement versionElement) &&
                        versionElement.ValueKind == JsonValueKind.String)
                    {
                        version = versionElement.GetString();
                    }
                }
                catch
                {
                }
            }

            // Built whether or not it exists; only the python3.11libs folder is checked.
            string gaeaInitPath = Path.Combine(
                packageDirectory,
                "houdini",
                "python3.11libs",
                "gaea_init.py");

            results.Add(new SideFxLabsPackageStatus
            {
                Name = packageName,
                PackageDirectory = packageDirectory,
                PackageDirectoryExists = Directory.Exists(packageDirectory),
                JsonPath = jsonPath,
                JsonExists = File.Exists(jsonPath),
                Version = version,
                GaeaInitPath = gaeaInitPath,
                GaeaInitExists = File.Exists(gaeaInitPath)
            });
        }

        return results;
    }

    /// <summary>
    /// Returns the first top-level json file whose name contains both "SideFXLabs" and the version
    /// text. "20.5" also matches "SideFXLabs20.5.1", and with several matches the winner depends on
    /// the file system's enumeration order.
    /// </summary>
    private static string? FindCaseInsensitiveJsonFallback(string packagesRoot, string packageName)
    {
        string? prefix = ExtractVersionPrefix(packageName);
        if (prefix is null)
            return null;

        return Directory.EnumerateFiles(packagesRoot, "*.json", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(path =>
            {
                string fileName = Path.GetFileNameWithoutExtension(path);
                return fileName.Contains("SideFXLabs", StringComparison.OrdinalIgnoreCase) &&
                       fileName.Contains(prefix, StringComparison.OrdinalIgnoreCase);
            });
    }

    /// <summary>
    /// Trailing version number with its dots, e.g. "SideFXLabs20.5" gives "20.5" and "SideFXLabs205"
    /// gives "205"; a name with no trailing digits gives null and disables the fallback.
    /// </summary>
    private static string? ExtractVersionPrefix(string packageName)
    {
        // Anchored at the end, so digits in the middle of a name are ignored.
        Match m = Regex.Match(packageName, @"\d+(?:\.\d+)*$");
        return m.Success ? m.Value : null;
    }

    private static string GetSideFxRootFromHoudiniInstall(string houdiniInstallPath)
    {
        // Takes the folder that contains the install folder.
        return Directory.GetParent(houdiniInstallPath)!.FullName;
    }
}
