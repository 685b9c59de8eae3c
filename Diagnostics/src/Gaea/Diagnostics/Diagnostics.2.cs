/*
 * Gathers diagnostic information about the machine and the application: MD5 hashes of files,
 * registry-based install and version checks, hardware and process listings, and copies or listings
 * of the log, settings and data folders. The hash helpers feed the listing methods, and
 * IsHashMatch compares against the output of ComputeFileHash. The Export and Dump methods write
 * under DumpPath, a shared static that is joined to each output name by plain concatenation, so it
 * needs to be set before they run. They read their source folders from Paths. Each Export and Dump
 * method catches and logs its own exceptions, so a failed step does not stop the caller from
 * running the next one.
 */
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Serilog;
using Hardware.Info;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace Gaea.Diagnostics
{
    internal static class Diagnostics
    {
        /// <summary>
        /// Uses ordinal, case-sensitive string equality against ComputeFileHash, which lower-cases
        /// its result, so an expected hash containing any upper-case letter never matches.
        /// Exceptions from opening the file reach the caller.
        /// </summary>
        internal static bool IsHashMatch(string path, string hash)
        {
            return ComputeFileHash(path) == hash;
        }

        /// <summary>
        /// Reads one HKLM subkey, chosen by whether the OS is 64-bit, and adds an entry for each
        /// child key whose install value is the integer 1 and that has a version value. The
        /// dictionary key is a looked-up prefix plus the child key name. Child names within one key
        /// are distinct, so Add cannot hit a duplicate. A missing parent key yields an empty
        /// dictionary.
        /// </summary>
        internal static Dictionary<string, string> GetInstalledSoftware()
        {
            var subkeyPath = ResourceStringTable.Lookup(39905);

            if (Environment.Is64BitOperatingSystem)
            {
                subkeyPath = ResourceStringTable.Lookup(39832);
            }

            var installedFrameworks = new Dictionary<string, string>();

            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(subkeyPath))
            {
                if (key != null)
                {
                    foreach (var subkeyName in key.GetSubKeyNames())
                    {
                        using (RegistryKey? subkey = key.OpenSubKey(subkeyName))
                        {
                            if (subkey != null)
                            {
                                var installValue = subkey.GetValue(ResourceStringTable.Lookup(39727));
                                var versionValue = subkey.GetValue(ResourceStringTable.Lookup(39692));
                                // The cast requires the install value to be stored as a 32-bit
                                // integer; any other registry type throws InvalidCastException,
                                // which nothing here catches.
                                if (installValue != null && (int)installValue == 1)
                                {
                                    if (versionValue != null)
                                    {
                                        installedFrameworks.Add(ResourceStringTable.Lookup(40637) + subkeyName, versionValue.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
                return installedFrameworks;
            }
        }
        /// <summary>
        /// Scans child keys of an HKLM subkey the same way as GetInstalledSoftware. It returns true
        /// as soon as one installed child's combined version reaches the requested value, and
        /// returns false for a missing key or when nothing matches.
        /// </summary>
        internal static bool HasDotNetVersion(double version)
        {
            var subkeyPath = ResourceStringTable.Lookup(40563);

            if (Environment.Is64BitOperatingSystem)
            {
                subkeyPath = ResourceStringTable.Lookup(40420);
            }

            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(subkeyPath))
            {
                if (key != null)
                {
                    foreach (var subkeyName in key.GetSubKeyNames())
                    {
                        using (RegistryKey? subkey = key.OpenSubKey(subkeyName))
                        {
                            if (subkey != null)
                            {
                                var installValue = subkey.GetValue(ResourceStringTable.Lookup(40359));
                                var versionValue = subkey.GetValue(ResourceStringTable.Lookup(40381));
                                var modValue = subkey.GetValue(ResourceStringTable.Lookup(40320));

                                if (installValue != null && (int)installValue == 1 && versionValue != null && modValue != null)
                                {
                                    // Both casts need the values to be stored as 32-bit integers;
                                    // other registry types throw InvalidCastException.
                                    var major = (int)versionValue;
                                    var minor = (int)modValue;
                                    // Major and minor combine as major + minor/100, so major 4
                                    // with minor 8 gives 4.08 and with minor 72 gives 4.72. A
                                    // request for 4.5 is met by 4.72 but not by 4.08. A minor of
                                    // 100 or more rolls into the next whole number.
                                    var installed = major + minor / 100d;
                                    if (installed >= version)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Streams the file through MD5 rather than loading it whole, producing a 16-byte digest.
        /// BitConverter.ToString renders it as hyphen-separated upper-case hex pairs. The looked-up
        /// text is then removed and the result lower-cased, which is the form IsHashMatch and the
        /// listing methods compare against. A missing or locked file throws.
        /// </summary>
        internal static string ComputeFileHash(string path)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(path))
                {
                    byte[] hash = md5.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace(ResourceStringTable.Lookup(40251), "").ToLowerInvariant();
                }
            }
        }
        /// <summary>
        /// Builds one line per file found recursively under path, in the order Directory.GetFiles
        /// returns them. Each line is the full path, a looked-up separator and the file's hash.
        /// Nothing is caught, so one unreadable file aborts the whole listing.
        /// </summary>
        internal static string HashFilesInDirectory(string path)
        {
            var files = Directory.GetFiles(path, ResourceStringTable.Lookup(40188), SearchOption.AllDirectories);
            var sb = new StringBuilder();
            foreach (var f in files)
            {
                sb.AppendLine($"{f}{ResourceStringTable.Lookup(37040)}{ComputeFileHash(f)}");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Output prefix shared by the Export and Dump methods. Any separator needed between it and
        /// the appended names has to come from DumpPath itself or from the looked-up text.
        /// </summary>
        internal static string DumpPath { get; set; }
        /// <summary>
        /// Copies each file in Paths.Logs (top level only) that matches a looked-up pattern into a
        /// subfolder of DumpPath, keeping the file names. File.Copy is called without overwrite, so
        /// an existing file of the same name throws. Because one catch wraps the whole loop, that
        /// error stops the remaining copies and its stack trace is logged.
        /// </summary>
        internal static void ExportLogs()
        {
            Log.Information(ResourceStringTable.Lookup(36993));
            try
            {
                var files = Directory.GetFiles(Paths.Logs, ResourceStringTable.Lookup(43944));
                Directory.CreateDirectory(DumpPath + ResourceStringTable.Lookup(43940));
                foreach (var f in files)
                {
                    File.Copy(f, DumpPath + ResourceStringTable.Lookup(43940) + Path.GetFileName(f));
                }
            }
            catch (Exception e)
            {
                Log.Error(e.StackTrace);
            }
        }

        /// <summary>
        /// Same steps as ExportLogs, applied to Paths.Settings with its own pattern and destination
        /// subfolder. The first failing copy also ends the loop here.
        /// </summary>
        internal static void ExportSettings()
        {
            Log.Information(ResourceStringTable.Lookup(43957));
            try
            {
                var files = Directory.GetFiles(Paths.Settings, ResourceStringTable.Lookup(43887));
                Directory.CreateDirectory(DumpPath + ResourceStringTable.Lookup(43355));
                foreach (var f in files)
                {
                    File.Copy(f, DumpPath + ResourceStringTable.Lookup(43355) + Path.GetFileName(f));
                }
            }
            catch (Exception e)
            {
                Log.Error(e.StackTrace);
            }
        }

        /// <summary>
        /// Collects sections from the Hardware.Info library in a fixed order, each made of a
        /// looked-up heading followed by the ToString of every item. Each Refresh call comes before
        /// reading its list or property because those calls fill them. An exception at any step
        /// skips every later section and appends the exception text, so the caller always gets a
        /// string, possibly partial.
        /// </summary>
        internal static string GetHardwareInfo()
        {
            var info = new StringBuilder();
            try
            {
                var hardwareInfo = new HardwareInfo();

                hardwareInfo.RefreshOperatingSystem();
                info.AppendLine(ResourceStringTable.Lookup(41673));
                info.AppendLine(hardwareInfo.OperatingSystem.ToString());

                hardwareInfo.RefreshMemoryStatus();
                info.AppendLine(ResourceStringTable.Lookup(41683));
                info.AppendLine(hardwareInfo.MemoryStatus.ToString());

                hardwareInfo.RefreshCPUList(true, 500, true);
                info.AppendLine(ResourceStringTable.Lookup(41658));
                foreach (var component in hardwareInfo.CpuList)
                    info.AppendLine(component.ToString());

                hardwareInfo.RefreshMotherboardList();
                info.AppendLine(ResourceStringTable.Lookup(41652));
                foreach (var component in hardwareInfo.MotherboardList)
                    info.AppendLine(component.ToString());

                hardwareInfo.RefreshBIOSList();
                info.AppendLine(ResourceStringTable.Lookup(41469));
                foreach (var component in hardwareInfo.BiosList)
                    info.AppendLine(component.ToString());

                hardwareInfo.RefreshDriveList();
                info.AppendLine(ResourceStringTable.Lookup(41457));
                foreach (var component in hardwareInfo.DriveList)
                    info.AppendLine(component.ToString());

                hardwareInfo.RefreshMemoryList();
                info.AppendLine(ResourceStringTable.Lookup(41407));
                foreach (var component in hardwareInfo.MemoryList)
                    info.AppendLine(component.ToString());

                hardwareInfo.RefreshMonitorList();
                info.AppendLine(ResourceStringTable.Lookup(41325));
                foreach (var component in hardwareInfo.MonitorList)
                    info.AppendLine(component.ToString());

                hardwareInfo.RefreshMouseList();
                info.AppendLine(ResourceStringTable.Lookup(41285));
                foreach (var component in hardwareInfo.MouseList)
                    info.AppendLine(component.ToString());

                hardwareInfo.RefreshNetworkAdapterList(true, true, 1000);
                info.AppendLine(ResourceStringTable.Lookup(41113));
                foreach (var component in hardwareInfo.NetworkAdapterList)
                    info.AppendLine(component.ToString());

                hardwareInfo.RefreshVideoControllerList(true);
                info.AppendLine(ResourceStringTable.Lookup(41058));
                foreach (var component in hardwareInfo.VideoControllerList)
                    info.AppendLine(component.ToString());
            }
            catch (Exception e)
            {
                info.AppendLine(e.ToString());
            }
            return info.ToString();
        }
        /// <summary>
        /// Writes one line per running process, sorted by name, to a file under DumpPath. Each line
        /// holds the process name, the main module path and the file version, joined by a looked-up
        /// separator, with a looked-up placeholder when the version is null. Reading HasExited or
        /// MainModule can throw for processes the current user cannot inspect. Each process
        /// therefore has its own try, which drops only that line, and the finally disposes every
        /// Process object, including skipped ones.
        /// </summary>
        internal static void DumpProcessList()
        {
            Log.Information(ResourceStringTable.Lookup(43109));
            try
            {
                var processes = Process.GetProcesses();
                var info = new StringBuilder();
                foreach (var p in processes.OrderBy(x => x.ProcessName))
                {
                    try
                    {
                        if (p.HasExited) continue;
                        info.AppendLine($"{p.ProcessName}{ResourceStringTable.Lookup(44387)}{p.MainModule?.FileName}{ResourceStringTable.Lookup(44387)}{p.MainModule?.FileVersionInfo?.FileVersion ?? ResourceStringTable.Lookup(44301)}");
                    }
                    catch (Exception) { }
                    finally { p.Dispose(); }
                }
                // WriteAllText replaces any earlier dump of the same name.
                File.WriteAllText(DumpPath + ResourceStringTable.Lookup(44205), info.ToString());
            }
            catch (Exception e)
            {
                Log.Error(e.StackTrace);
            }
        }

        /// <summary>
        /// Walks every file under Paths.Root that matches a looked-up pattern and writes one line
        /// each to a file under DumpPath. A line starts with the path with the root text removed.
        /// For files whose lower-cased extension equals one of two looked-up values, it then adds
        /// the file version, product version, product name and MD5 hash, each after a looked-up
        /// separator, with null values written as empty. Every line ends with a looked-up label and
        /// the size in bytes. One failing file stops the whole dump.
        /// </summary>
        internal static void DumpFileVersions()
        {
            Log.Information(ResourceStringTable.Lookup(42988));
            try
            {
                var files = Directory.GetFiles(Paths.Root ?? "", ResourceStringTable.Lookup(42935), SearchOption.AllDirectories);
                var sb = new StringBuilder();
                foreach (var f in files)
                {
                    sb.Append(f.Replace(Paths.Root, ""));
                    if (Path.GetExtension(f).ToLower() == ResourceStringTable.Lookup(42894) || Path.GetExtension(f).ToLower() == ResourceStringTable.Lookup(42896))
                    {
                        var file = FileVersionInfo.GetVersionInfo(f);
                        var version = file.FileVersion ?? "";
                        sb.Append($"{ResourceStringTable.Lookup(42853)}{version}");
                        version = file.ProductVersion ?? "";
                        sb.Append($"{ResourceStringTable.Lookup(42853)}{version}");
                        version = file.ProductName ?? "";
                        sb.Append($"{ResourceStringTable.Lookup(42853)}{version}");
                        sb.Append($"{ResourceStringTable.Lookup(42853)}{Diagnostics.ComputeFileHash(f)}");
                    }
                    sb.AppendLine(ResourceStringTable.Lookup(42806) + new FileInfo(f).Length);
                }
                File.WriteAllText(DumpPath + ResourceStringTable.Lookup(42703), sb.ToString());
            }
            catch (Exception e)
            {
                Log.Error(e.StackTrace);
            }
        }

        /// <summary>
        /// Splits on Environment.NewLine only and rebuilds the text, replacing each whole line that
        /// begins with a looked-up prefix with looked-up replacement text. This StartsWith overload
        /// compares using the current culture. AppendLine runs for every piece, so the result
        /// always ends with a newline: "a" returns "a" plus Environment.NewLine, and input already
        /// ending in a newline gains an extra empty line. Null input throws.
        /// </summary>
        public static string MaskLines(string s)
        {
            var lines = s.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                sb.AppendLine(line.StartsWith(ResourceStringTable.Lookup(42619)) ? ResourceStringTable.Lookup(42582) : line);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the full paths of all files under Paths.Data that match a looked-up pattern, one
        /// per line. On any error it logs the stack trace and returns an empty string, so an empty
        /// result can mean either no files or a failure.
        /// </summary>
        internal static string ListDataFiles()
        {
            Log.Information(ResourceStringTable.Lookup(42550));
            try
            {
                var files = Directory.GetFiles(Paths.Data ?? "", ResourceStringTable.Lookup(42502), SearchOption.AllDirectories);
                var sb = new StringBuilder();
                foreach (var f in files)
                {
                    sb.AppendLine(f);
                }
                return sb.ToString();
            }
            catch (Exception e)
            {
                Log.Error(e.StackTrace);
            }
            return "";
        }
    }
}
