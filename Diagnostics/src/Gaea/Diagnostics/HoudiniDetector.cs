/*
 * Scans the local machine's Windows uninstall registry entries for Houdini, first in the 64-bit
 * view and then in the 32-bit view, and returns one record per distinct install root, newest
 * version first. FindAll filters each entry with LooksLikeHoudini and finds the root with
 * NormalizeInstallPath, falling back to ExtractInstallPathFromCommand. It then drops roots already
 * seen and gets a sortable version from ParseVersion. HoudiniInstall only stores what was read,
 * and its IsValid and HasHoudiniExe check the disk each time they are read.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Gaea.Diagnostics;

public static class HoudiniDetector
{
    /// <summary>
    /// Set once through init; any property left unset keeps an empty string, or version 0.0.
    /// </summary>
    public sealed class HoudiniInstall
    {
        private readonly string _registryKeyName = "";
        private readonly string _displayName = "";
        private readonly string _displayVersion = "";
        private readonly Version _version = new(0, 0);
        private readonly string _installPath = "";
        private readonly string _displayIcon = "";

        public string RegistryKeyName
        {
            get => _registryKeyName;
            init => _registryKeyName = value;
        }
        public string DisplayName
        {
            get => _displayName;
            init => _displayName = value;
        }
        public string DisplayVersion
        {
            get => _displayVersion;
            init => _displayVersion = value;
        }
        public Version Version
        {
            get => _version;
            init => _version = value;
        }
        public string InstallPath
        {
            get => _installPath;
            init => _installPath = value;
        }
        public string DisplayIcon
        {
            get => _displayIcon;
            init => _displayIcon = value;
        }

        /// <summary>
        /// Not cached: each read checks the disk for bin\houdini.exe under InstallPath.
        /// </summary>
        public bool HasHoudiniExe =>
            File.Exists(Path.Combine(InstallPath, "bin", "houdini.exe"));

        public bool IsValid =>
            Directory.Exists(InstallPath) && HasHoudiniExe;

        /// <summary>
        /// Returns the same string as InstallPath.
        /// </summary>
        public string Hfs => InstallPath;
    }

    public static IReadOnlyList<HoudiniInstall> FindAll()
    {
        var results = new List<HoudiniInstall>();
        // Case-insensitive, so a root listed in both views, even with different casing, is kept
        // once; the first one found wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The 64-bit view is read first, so its entry wins when both views list the same root.
        var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };

        foreach (RegistryView view in views)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using RegistryKey? uninstallKey = baseKey.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall");

            if (uninstallKey is null)
                continue;

            foreach (string subKeyName in uninstallKey.GetSubKeyNames())
            {
                using RegistryKey? appKey = uninstallKey.OpenSubKey(subKeyName);
                if (appKey is null)
                    continue;

                string displayName = appKey.GetValue("DisplayName") as string ?? "";

                if (!LooksLikeHoudini(subKeyName, displayName))
                    continue;

                string displayVersion = appKey.GetValue("DisplayVersion") as string ?? "";
                string displayIcon = appKey.GetValue("DisplayIcon") as string ?? "";
                string uninstallString = appKey.GetValue("UninstallString") as string ?? "";
                string quietUninstallString = appKey.GetValue("QuietUninstallString") as string ?? "";

                // Commands are tried only when the icon gives null; for example, an icon of
                // "C:\Apps\H\bin\houdini.exe" gives "C:\Apps\H" and the commands are never read.
                string? installPath =
                    NormalizeInstallPath(displayIcon) ??
                    ExtractInstallPathFromCommand(uninstallString) ??
                    ExtractInstallPathFromCommand(quietUninstallString);

                if (string.IsNullOrWhiteSpace(installPath))
                    continue;

                // Trimmed before the duplicate check, so a quoted and an unquoted form of one root
                // compare equal.
                installPath = installPath.Trim().Trim('"');

                if (!seen.Add(installPath))
                    continue;

                results.Add(new HoudiniInstall
                {
                    RegistryKeyName = subKeyName,
                    DisplayName = displayName,
                    DisplayVersion = displayVersion,
                    Version = ParseVersion(displayVersion, displayName, subKeyName),
                    InstallPath = installPath,
                    DisplayIcon = displayIcon
                });
            }
        }

        // Entries whose version could not be parsed hold 0.0 and sort last; equal versions fall
        // back to DisplayName, also descending and ignoring case.
        return results
            .OrderByDescending(x => x.Version)
            .ThenByDescending(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The trailing space in "Houdini " is required, and a "_Py3" suffix on either the key or the
    /// display name rejects the entry.
    /// </summary>
    private static bool LooksLikeHoudini(string registryKeyName, string displayName)
    {
        return
            (
                registryKeyName.StartsWith("Houdini ", StringComparison.OrdinalIgnoreCase) ||
                displayName.StartsWith("Houdini ", StringComparison.OrdinalIgnoreCase)
            )
            &&
            (
                !registryKeyName.EndsWith("_Py3", StringComparison.OrdinalIgnoreCase) &&
                !displayName.EndsWith("_Py3", StringComparison.OrdinalIgnoreCase)
            );
    }

    /// <summary>
    /// Returns the folder two levels above the file, so "\"C:\X\bin\h.exe\"" gives "C:\X"; FileInfo
    /// does not need the file to exist, and a relative path gives null.
    /// </summary>
    private static string? NormalizeInstallPath(string? displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon))
            return null;

        string cleaned = displayIcon.Trim().Trim('"');

        if (!Path.IsPathRooted(cleaned))
            return null;

        FileInfo file = new(cleaned);
        // A file directly under a drive root has a directory but no parent, so it yields null.
        if (file.Directory?.Parent is null)
            return null;

        return file.Directory.Parent.FullName;
    }

    private static string? ExtractInstallPathFromCommand(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return null;

        // Captures the text between each pair of double quotes; a command with no quotes at all
        // gives no matches and returns null.
        MatchCollection matches = Regex.Matches(command, "\"([^\"]+)\"");

        if (matches.Count == 0)
            return null;

        // Scans quoted segments from the last to the first and returns the first rooted one, so a
        // trailing quoted path wins over the executable path; an existing file, such as the
        // uninstaller in bin, yields the install root as for the icon.
        for (int i = matches.Count - 1; i >= 0; i--)
        {
            string path = matches[i].Groups[1].Value.Trim();

            if (!Path.IsPathRooted(path))
                continue;

            // An existing file, such as an uninstaller under bin, is turned into its grandparent
            // folder.
            if (File.Exists(path))
                return NormalizeInstallPath(path);

            // A rooted segment that is not an existing file is returned unchanged, and no earlier
            // segment is checked.
            return path;
        }

        return null;
    }

    /// <summary>
    /// Tries DisplayVersion, then DisplayName, then the key name, using only the first dotted
    /// number in each. Version.TryParse needs two to four parts, so "Houdini 20.5.278" gives
    /// 20.5.278, while a lone "20" fails and the next candidate is tried.
    /// </summary>
    private static Version ParseVersion(string? displayVersion, string? displayName, string? registryKeyName)
    {
        foreach (string candidate in new[] { displayVersion ?? "", displayName ?? "", registryKeyName ?? "" })
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            Match m = Regex.Match(candidate, @"\b\d+(?:\.\d+)*\b");
            if (m.Success && System.Version.TryParse(m.Value, out Version? v))
                return v;
        }

        return new Version(0, 0);
    }
}
