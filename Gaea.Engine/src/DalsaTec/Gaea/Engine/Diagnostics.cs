/*
 * Gathers support information about an installation: lowercase hex MD5 digests of files, a copy of
 * the past week's log files, listings of the program directory (with version details) and of the
 * data directory, and values read from the local machine registry. The methods are independent.
 * They share only the static data-directory field that log copying writes into and the Paths
 * locations they read. The copying and listing methods log their start and outcome through Serilog
 * and turn any exception into a logged stack trace, returning an empty string where they return
 * text. The hashing and registry methods let exceptions reach the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;

using Serilog;
using Microsoft.Win32;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine
{
    public static class Diagnostics
    {
        /// <summary>
        /// Prefix that SaveLogs puts before each copied file name. The path is joined by plain
        /// concatenation, so the value needs a trailing directory separator.
        /// </summary>
        private static string _appDataDirectory;

        public static bool CheckHash(string file, string hash)
        {
            // This is a plain ordinal comparison, so hash must be lowercase hex without dashes, as
            // GetHash produces. A missing file throws from GetHash.
            return GetHash(file) == hash;
        }
        public static string GetHash(string file)
        {
            using (MD5 md5solo = MD5.Create())
            {
                using (FileStream fileStream = File.OpenRead(file))
                {
                    // BitConverter yields dash-separated uppercase pairs such as 0A-FF, which
                    // become 0aff; an MD5 digest always gives 32 characters.
                    return BitConverter.ToString(md5solo.ComputeHash(fileStream)).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        public static string GetAllHashes(string directory)
        {
            // Searches subdirectories too. Any access or IO error propagates, since nothing here
            // catches it.
            string[] files = Directory.GetFiles(directory, "*.dll", SearchOption.AllDirectories);
            StringBuilder sb = new StringBuilder();

            foreach (string file in files)
            {
                sb.AppendLine($"{file} : {GetHash(file)}");
            }

            return sb.ToString();
        }
        #region Trace
        private static string ApplicationDataDirectory
        {
            get
            {
                return _appDataDirectory;
            }
            set
            {
                _appDataDirectory = value;
            }
        }

        private static void SaveLogs()
        {
            Log.Information("IO: Snapshotting trace files.");
            try
            {
                string[] files = Directory.GetFiles(Paths.Logs, @"*.clef");
                foreach (string file in files)
                {
                    FileInfo info = new FileInfo(file);

                    // Keeps files written within the last seven days, with both sides in local
                    // time.
                    if (info.LastWriteTime > DateTime.Now.Subtract(new TimeSpan(7, 0, 0, 0)))
                    {
                        // An existing copy at the target is overwritten with the current file.
                        File.Copy(file, ApplicationDataDirectory + Path.GetFileName(file), true);
                    }
                }
                Log.Information("IO: Snapshot Completed.");
            }
            catch (Exception ex)
            {
                Log.Information("IO: Snapshot Failed.");
                Log.Error(TextNormalizer.Normalize(ex.StackTrace));
            }
        }
        private static string ListProgramDirectory()
        {
            Log.Information("IO: Enumerating files.");
            try
            {
                StringBuilder sb = new StringBuilder();
                // A null root becomes an empty path, which GetFiles rejects with an exception. The
                // method then logs the failure and returns an empty string.
                string[] files = Directory.GetFiles(Paths.Root ?? "", @"*", SearchOption.AllDirectories);

                foreach (string file in files)
                {
                    // Every occurrence of the root text is replaced, e.g. root C:\App\ and file
                    // C:\App\bin\x.dll give ./bin\x.dll.
                    sb.AppendLine(file.Replace(Paths.Root, @"./"));
                    // The extension is compared in lower case, so .DLL and .Exe also get version
                    // lines.
                    if (Path.GetExtension(file).ToLower() == @".exe" || Path.GetExtension(file).ToLower() == @".dll")
                    {
                        FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
                        string value = info.FileVersion;

                        if (!string.IsNullOrEmpty(value)) sb.AppendLine("  Assembly Version : " + value);
                        value = info.ProductVersion;
                        if (!string.IsNullOrEmpty(value)) sb.AppendLine("  Product Version : " + value);
                        value = info.ProductName;
                        if (!string.IsNullOrEmpty(value)) sb.AppendLine("  Product : " + value);
                    }
                    // Size in bytes with culture group separators, written for every file.
                    sb.AppendLine("  Size : " + new FileInfo(file).Length.ToString("N0"));
                }
                Log.Information("IO: Enumeration Completed.");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Log.Information("IO: Enumeration Failed.");
                Log.Error(TextNormalizer.Normalize(ex.StackTrace));
            }
            // Reached only after an exception; any partial listing is discarded.
            return "";
        }
        internal static List<string> ListInstalledFrameworks()
        {
            List<string> list = new List<string>();

            string registry_key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // On a 64-bit OS both the native view and the 32-bit registration view are read.
            RegistryView[] views = { RegistryView.Default };
            if (Environment.Is64BitOperatingSystem)
            {
                views = new[] { RegistryView.Registry64, RegistryView.Registry32 };
            }
            foreach (RegistryView view in views)
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey key = baseKey.OpenSubKey(registry_key))
            {
                if (key != null)
                {
                    string[] subkey_names = key.GetSubKeyNames();
                    foreach (string subkey_name in subkey_names)
                    {
                        using (RegistryKey subkey = key.OpenSubKey(subkey_name))
                        {
                            if (subkey != null)
                            {
                                object systemComponentValue = subkey.GetValue("SystemComponent");
                                object displayNameValue = subkey.GetValue("DisplayName");
                                // The cast assumes a DWORD value; a value of another kind throws
                                // InvalidCastException, which nothing here catches. Only entries
                                // flagged 1 that also have a DisplayName are listed.
                                if (systemComponentValue != null && (int)systemComponentValue == 1)
                                {
                                    if (displayNameValue != null)
                                    {
                                        list.Add($"{subkey_name} : {displayNameValue}");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return list;
        }
        internal static bool IsMinimumFrameworkInstalled(double limit)
        {
            // Both branches name the same key, so the OS bitness makes no difference here.
            string registry_key = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
            if (Environment.Is64BitOperatingSystem)
            {
                registry_key = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registry_key))
            {
                if (key != null)
                {
                    string[] subkey_names = key.GetSubKeyNames();
                    foreach (string subkey_name in subkey_names)
                    {
                        using (RegistryKey subkey = key.OpenSubKey(subkey_name))
                        {
                            if (subkey != null)
                            {
                                object systemComponentValue = subkey.GetValue("Identifier");
                                object mhzValue = subkey.GetValue("~MHz");
                                object vendorIdValue = subkey.GetValue("VendorIdentifier");
                                // Identifier must be a DWORD equal to 1 and both other values must
                                // be present, or the subkey is skipped. Non-DWORD values throw on
                                // the casts.
                                if (systemComponentValue != null && (int)systemComponentValue == 1)
                                {
                                    if (mhzValue != null && vendorIdValue != null)
                                    {
                                        int MultiStage = (int)mhzValue;
                                        int Stage = (int)vendorIdValue;
                                        // Stage / 3 is integer division done before the comparison
                                        // as double. For example, ~MHz 3000 and 10 give 3000 + 3 =
                                        // 3003, which passes a limit of 3000.
                                        if ((MultiStage + Stage / 3) >= limit)
                                        {
                                            return true;
                                        }
                                        
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Also reached when the key is missing or has no subkeys.
            return false;
        }

        public static string EnumerateAppDataFiles()
        {
            Log.Information("IO: Enumerating app data files.");
            try
            {
                // A null Data path becomes an empty one, which GetFiles rejects, so the result is
                // then an empty string. The *.* pattern matches every file, and each is listed by
                // full path.
                string[] files = Directory.GetFiles(Paths.Data ?? "", @"*.*", SearchOption.AllDirectories);
                StringBuilder sb = new StringBuilder();

                foreach (string file in files)
                {
                    sb.AppendLine(file);
                }
                Log.Information("IO: Enumeration Completed.");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Log.Information("IO: Enumeration Failed.");
                Log.Error(TextNormalizer.Normalize(ex.StackTrace));
            }
            return "";
        }
        #endregion
    }
}
