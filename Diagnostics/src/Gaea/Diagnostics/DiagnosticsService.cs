/*
 * Builds a support package in a fresh temporary folder, then zips and verifies it. A fixed
 * sequence of collection steps copies files, reads the Application event log, and records machine,
 * registry, signature and self-test facts into one key/value map. That map is saved as JSON beside
 * the other output before the whole folder is archived. CollectAsync lets one run proceed at a
 * time through a shared static semaphore; most steps go through Collect, so a failure becomes a
 * warning string rather than aborting, while cancellation always propagates. SubmitAsync later
 * posts the finished zip and returns the service's trimmed reply as the ticket number.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Principal;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog;

namespace Gaea.Diagnostics;

public sealed partial class DiagnosticsService : OperationService
{
    // Only one collection runs at a time; a second caller waits for the first to finish
    // instead of interleaving writes.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public Task<DiagnosticsPackage> CollectAsync(IEnumerable<string> extraFiles, CancellationToken token)
    {
        // The caller's sequence is read once, here on the calling thread, so the background task
        // works from a fixed snapshot.
        string[] extras = extraFiles.ToArray();
        return Task.Run(async () =>
        {
            // WaitAsync sits outside the try, so a caller cancelled while still queued throws
            // without releasing a slot it never took.
            await Gate.WaitAsync(token);
            try { return await CollectCoreAsync(extras, token); }
            finally { Gate.Release(); }
        }, token);
    }

    private async Task<DiagnosticsPackage> CollectCoreAsync(string[] extraFiles, CancellationToken token)
    {
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder; the
        // zip path is the same name plus ".zip" beside it.
        string dumpDir = Path.Combine(Path.GetTempPath(), "SFHelperDiag-" + Guid.NewGuid().ToString("N"));
        string zipPath = dumpDir + ".zip";
        List<string> warnings = new();

        try
        {
            Step("Writing the log transcript ...");
            Directory.CreateDirectory(dumpDir);
            // Set with a trailing separator before any of the Diagnostics calls below run.
            Diagnostics.DumpPath = dumpDir + Path.DirectorySeparatorChar;

            Dictionary<string, string> info = new();
            Step("Collecting machine information ...");
            CollectStaticInfo(info);

            // Each extra file is copied under a "discovery-" prefix in its own Collect call, so
            // one unreadable file only adds a warning; a later file with the same name overwrites
            // the earlier copy.
            foreach (string file in extraFiles)
            {
                token.ThrowIfCancellationRequested();
                Collect(
                    "Copying " + Path.GetFileName(file),
                    () => File.Copy(file, Path.Combine(dumpDir, "discovery-" + Path.GetFileName(file)), overwrite: true),
                    warnings);
            }

            Step("Recording file versions ...");
            Collect("File versions", Diagnostics.DumpFileVersions, warnings);

            Step("Reading host logs (Windows event log) ...");
            Collect("Windows event log", () => CollectEventLogs(dumpDir), warnings);

            Step("Exporting settings ...");
            Collect("Settings", Diagnostics.ExportSettings, warnings);

            Step("Listing running processes ...");
            Collect("Process list", Diagnostics.DumpProcessList, warnings);

            Step("Enumerating compute devices ...");
            await CollectComputeDevicesAsync(dumpDir, warnings, token);

            Step("Collecting hardware information ...");
            Collect("Hardware information", () => File.WriteAllText(Path.Combine(dumpDir, "hardware-info.txt"), Diagnostics.GetHardwareInfo()), warnings);

            Step("Exporting logs ...");
            Collect("Logs", Diagnostics.ExportLogs, warnings);

            Step("Checking the installation ...");
            await RunInstallChecksAsync(dumpDir, info, warnings, token);

            Step("Writing the diagnostics summary ...");
            // The warning count is taken after every step has run, so it covers the install checks
            // too.
            info["collection-warnings"] = warnings.Count.ToString();
            info["collected-utc"] = DateTime.UtcNow.ToString("O");

            await File.WriteAllTextAsync(
                Path.Combine(dumpDir, "diagnostics-info.json"),
                JsonConvert.SerializeObject(info, Formatting.Indented),
                token);

            // The zip is what gets uploaded and handed to the user.
            Step("Packaging the diagnostics ...");
            // The file list is captured once, and its length is reused both for progress and for
            // verifying the archive.
            string[] files = Directory.GetFiles(dumpDir, "*", SearchOption.AllDirectories);
            await using (ZipArchive archive = await ZipFile.OpenAsync(zipPath, ZipArchiveMode.Create, token))
            {
                for (int i = 0; i < files.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    string file = files[i];
                    // Entry names are relative to the dump folder, with backslashes turned into
                    // forward slashes as zip entry names expect, so subfolders such as
                    // sfhoudinihelper keep their layout.
                    ZipArchiveEntry entry = archive.CreateEntry(Path.GetRelativePath(dumpDir, file).Replace('\\', '/'), CompressionLevel.SmallestSize);
                    await using FileStream source = File.OpenRead(file);
                    await using Stream destination = await entry.OpenAsync(token);
                    await source.CopyToAsync(destination, token);

                    // Progress is the share of files packed so far; for example, the third of four
                    // files reports 75.
                    Report("Packaging " + (i + 1) + "/" + files.Length + " ...", 100.0 * (i + 1) / files.Length);
                }
            }

            Step("Verifying upload package ...");

            // An empty or incomplete zip is a thrown error rather than a package.
            await using (ZipArchive check = await ZipFile.OpenReadAsync(zipPath, token))
            {
                // Every gathered file must have produced an entry; a folder with no files also
                // counts as a failure.
                if (check.Entries.Count != files.Length || files.Length == 0)
                    throw new InvalidDataException("The diagnostics package could not be verified — nothing was uploaded.");
            }

            token.ThrowIfCancellationRequested();
            Report("Done.", 100);

            // The package carries the zip path, the dump folder, the zip's size in bytes and a
            // read-only view of the warnings; both the folder and the zip remain on disk.
            return new DiagnosticsPackage(zipPath, dumpDir, new FileInfo(zipPath).Length, warnings.AsReadOnly());
        }
        catch
        {
            // Only the archive is removed on failure, and a failed delete is just logged so that
            // the original exception is what gets rethrown.
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch (Exception err) { Log.Warning(err, "Removing the partial diagnostics archive failed"); }
            throw;
        }

        void Step(string label)
        {
            // Every step boundary is also a cancellation point, and each label is reported with no
            // percentage.
            token.ThrowIfCancellationRequested();
            Report(label, null);
            Write("");
            Write(label);
        }
    }

    // Keeps the most recent application events (up to 30 from the last seven days) whose
    // reported executable lives in this installation.
    private static void CollectEventLogs(string directory)
    {
        // The trailing separator stops the prefix test from matching a sibling folder; for
        // example, a base of C:\App\ will not match C:\App2\x.exe.
        string baseDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)) + Path.DirectorySeparatorChar;
        // Levels 1 and 2 are Critical and Error, and 604800000 milliseconds is 7 × 24 × 3600 ×
        // 1000, i.e. seven days.
        string query = "*[System[(Level=1 or Level=2)" + $" and TimeCreated[timediff(@SystemTime) <= {604800000L}]" + "]]";
        // Reading in reverse returns the newest events first, so the cap keeps the most recent
        // matches.
        EventLogQuery eventQuery = new("Application", PathType.LogName, query) { ReverseDirection = true };
        XNamespace eventNamespace = "http://schemas.microsoft.com/win/2004/08/events/event";

        XElement root = new(
            "ApplicationEvents",
            new XAttribute("collected-utc", DateTime.UtcNow.ToString("O")),
            new XAttribute("install-directory", baseDirectory),
            new XAttribute("days", 7));

        using EventLogReader reader = new(eventQuery);
        int count = 0;
        // The count rises only for kept events, so the reader may scan many more than 30 records
        // before stopping or reaching the end of the log.
        while (count < 30)
        {
            using (EventRecord? record = reader.ReadEvent())
            {
                if (record == null)
                    break;

                XElement element = XElement.Parse(record.ToXml());
                // The executable path comes from the event's AppPath data field; events without
                // one produce null and are skipped.
                string? path = element.Element(eventNamespace + "EventData")?
                    .Elements(eventNamespace + "Data")
                    .FirstOrDefault(data => (string?)data.Attribute("Name") == "AppPath")?.Value;

                // Relative paths are dropped before GetFullPath, which would otherwise resolve
                // them against the current directory.
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
                    continue;

                string fullPath;
                try
                {
                    fullPath = Path.GetFullPath(path);
                }
                catch (ArgumentException) { continue; }
                catch (NotSupportedException) { continue; }
                catch (PathTooLongException) { continue; }

                // The comparison ignores case, as Windows paths do, and only events for .exe files
                // inside the installation are kept.
                if (!fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase))
                    continue;

                root.Add(element);
                count++;
            }
        }

        // The count attribute records how many events were kept, from 0 to 30.
        root.SetAttributeValue("count", count);
        Directory.CreateDirectory(directory);
        new XDocument(root).Save(Path.Combine(directory, "application-events.xml"));
    }

    public Task<SubmissionResult> SubmitAsync(DiagnosticsPackage package, bool crash, CancellationToken token)
    {
        return Task.Run(async () =>
        {
            Report("Uploading the diagnostics package ...", null);

            using HttpResponseMessage response = await PostZipAsync(
                package.ArchivePath,
                crash ? Server + "/crash" : Server + "/upload",
                token);

            // The body is read before the status check so that an error message can include
            // whatever the service returned.
            string body = await response.Content.ReadAsStringAsync(token);

            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("Failed to upload the diagnostics package: " + response.StatusCode + " " + body);

            // A successful but blank reply is treated as an error, because the body itself is the
            // ticket number.
            if (string.IsNullOrWhiteSpace(body))
                throw new InvalidDataException("No Helpdesk Ticket Number found in the Email.");

            Report("Upload complete!", 100);

            // Surrounding whitespace and line breaks are trimmed from the reply before it is
            // returned as the ticket.
            return new SubmissionResult(body.Trim());
        }, token);
    }

    private void CollectStaticInfo(Dictionary<string, string> info)
    {
        Version? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // ToString(4) writes all four version parts, for example 1.2.0.0.
        info["sfhelper-version"] = version?.ToString(4) ?? "unknown";
        info["sfhelper-os-arch"] = "x64";
        info["sfhelper-build-program-files"] = ReadOptionalFile(Path.Combine(Paths.Data, "gfx", "Building.txt"));
        info["machine-dotnet"] = Environment.Version.ToString();
        info["machine-os"] = Environment.OSVersion.ToString();
        info["machine-path"] = Environment.CurrentDirectory;

        // These flags report whether the running process can use each x86 instruction set.
        info["machine-cpu-avx"] = System.Runtime.Intrinsics.X86.Avx.IsSupported.ToString();
        info["machine-cpu-avx2"] = System.Runtime.Intrinsics.X86.Avx2.IsSupported.ToString();
        info["machine-cpu-sse42"] = System.Runtime.Intrinsics.X86.Sse42.IsSupported.ToString();

        // A failure here is logged and leaves out the software entries, both the prefixed ones and
        // the later unprefixed copy, which reuses this one lookup.
        Dictionary<string, string> software = new();
        try
        {
            software = Diagnostics.GetInstalledSoftware();
            foreach (KeyValuePair<string, string> entry in software)
                info["machine-hardware-" + entry.Key] = entry.Value;
        }
        catch (Exception err)
        {
            Log.Warning(err, "Installed software lookup failed");
            Write("Installed software - FAILED: " + err.Message);
        }

        string pluginFile = Path.Combine(Paths.Settings, "setup.json");
        // Both times use the sortable "s" format, and "unknown" is written when the file or folder
        // is absent.
        info["sfhelper-plugin-install-time"] = File.Exists(pluginFile) ? File.GetLastWriteTime(pluginFile).ToString("s") : "unknown";
        info["sfhelper-plugin-creation-time"] = Directory.Exists(Paths.Settings) ? new DirectoryInfo(Paths.Settings).CreationTime.ToString("s") : "unknown";

        foreach (KeyValuePair<string, string> pair in software)
            info[pair.Key] = pair.Value;

        info["sfhelper-setting-gaea-gfx-enabled"] = File.Exists(Path.Combine(Paths.Settings, "gaeaPlugin.json")) ? "enabled" : "default";
        info["sfhelper-setting-gaea-launcher-enabled"] = File.Exists(Path.Combine(Paths.Settings, "gaeaLauncher.json")) ? "enabled" : "disabled";
        info["sfhelper-setting-flux-gfx-enabled"] = File.Exists(Path.Combine(Paths.Settings, "fluxPlugin.json")) ? "enabled" : "disabled";
        info["sfhelper-setting-flux-launcher-enabled"] = File.Exists(Path.Combine(Paths.Settings, "fluxLauncher.json")) ? "enabled" : "disabled";

        // Only files directly inside the folder are counted, and a missing or unreadable folder
        // counts as 0.
        info["sfhelper-autosave-files"] = DirectoryFileCount(Paths.Autosaves).ToString();

        info["sfhelper-logs-files"] = DirectoryFileCount(Paths.Logs).ToString();

        string gvcStatusFile = Path.Combine(Paths.Data, "GVCPointCache.log");
        string gvcStatus = ReadOptionalFile(gvcStatusFile, string.Empty);
        // The marker text is matched without regard to case; a missing log reads as empty and
        // yields "unsigned-or-untrusted".
        info["gvcpointcache-signed"] = gvcStatus.Contains("Signature verified", StringComparison.OrdinalIgnoreCase) ? "signed" : "unsigned-or-untrusted";

        string[] binaries =
        [
            "GVCPointCache.exe",
            "Diagnostics.exe",
            "sfhhoudinihelper.exe",
            "LogCollectSplash.exe",
            "Updater.exe",
            "FixGaea.exe",
            @"C:\WINDOWS\System32\drivers\GVCPointCache.sys",
            "SideFXLabsInstall.exe",
            "Gaea.exe",
            "Gaea.Build.exe",
            "Gaea.Core.dll",
            "Gaea.Nodes.dll",
            "Gaea.Houdini.dll",
            "Gaea.Plugins.dll",
            "Gaea.Launcher.exe",
            "Gaea.Cli.exe",
            "Gaea.Licensing.dll",
            "Gaea.Graphics.dll",
            "Gaea.Interop.dll",
        ];

        int signedCount = 0;
        int unsignedCount = 0;

        foreach (string binary in binaries)
        {
            bool check;
            // A check that throws is logged and then counted as unsigned, so one bad path never
            // stops the loop.
            try { check = SignatureVerifier.IsSignedAndTrusted(binary); }
            catch (Exception err)
            {
                check = false;
                Log.Warning(err, "Signature check failed for {binary}", binary);
            }

            // Each binary gets a fresh identifier whose separator characters encode the result of
            // its check.
            info["unsigned-sfhelper-" + binary] = FormatSignatureMarker(Guid.NewGuid(), check);
            if (check) signedCount++; else unsignedCount++;
        }

        info["unsigned-sfhelper-count"] = signedCount.ToString();

        // The list entry only says whether any binary failed; the names themselves are not
        // recorded here.
        if (unsignedCount > 0)
        {
            info["unsigned-sfhelper-list"] = "Found";
        }
        else
        {
            info["unsigned-sfhelper-list"] = "All SF Helper binaries are signed.";
        }
    }

    private static string ReadOptionalFile(string path, string fallback = "Not found")
    {
        // A missing file yields the fallback, but a file that exists and cannot be read still
        // throws.
        return File.Exists(path) ? File.ReadAllText(path) : fallback;
    }

    // A fresh identifier whose separators show the signature state: ordinary hyphens when
    // signed, Unicode hyphens otherwise.
    private static string FormatSignatureMarker(Guid id, bool signed)
    {
        char separator = signed ? '-' : '\u2010';
        // The 32-digit "N" string gets a separator at 8, then 13, 18 and 23; each position counts
        // the separators already inserted, which produces the usual 8-4-4-4-12 layout.
        return id.ToString("N")
            .Insert(8, separator.ToString())
            .Insert(13, separator.ToString())
            .Insert(18, separator.ToString())
            .Insert(23, separator.ToString());
    }

    // Runs one collection step, converting any failure into a warning rather than letting
    // it abort the package. Cancellation still propagates.
    private void Collect(string label, Action action, List<string> warnings)
    {
        try
        {
            // The timing covers only the action, and the elapsed time is printed to one decimal
            // place; for example, 2.34 seconds prints as "2.3s".
            Stopwatch sw = Stopwatch.StartNew();
            action();
            sw.Stop();

            Write("  " + label + " - ok (" + sw.Elapsed.TotalSeconds.ToString("0.0") + "s)");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a step can never turn a user's cancel into a mere
            // warning.
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Diagnostics step {label} failed", label);
            // The warning text is the step's label followed by the exception message, and it ends
            // up in the package's warning list.
            warnings.Add(label + " - " + ex.Message);
            Write("  " + label + " - FAILED");
        }
    }

    private static int DirectoryFileCount(string path)
    {
        try
        {
            // EnumerateFiles without options looks only at the top level, so subfolders are not
            // counted.
            return Directory.Exists(path) ? Directory.EnumerateFiles(path).Count() : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static bool IsAdministrator()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // With UAC, an administrator running without elevation reports false here.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private async Task CollectComputeDevicesAsync(string outputFolder, List<string> warnings, CancellationToken token)
    {
        try
        {
            // The timestamp uses local time to the second, so each run writes a new log file.
            string logPath = Path.Combine(Paths.Logs, "devices-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            Sycollector.Clear();
            Sycl.GetAvailableDevices(true);
            string report = Sycollector.Flush(true);
            // The same report is written to the package, to a fixed file in the data folder that
            // each run replaces, and to the timestamped log.
            await File.WriteAllTextAsync(Path.Combine(outputFolder, "devices.txt"), report, token);
            await File.WriteAllTextAsync(Path.Combine(Paths.Data, "last-devices.txt"), report, token);
            await File.WriteAllTextAsync(logPath, report, token);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception err)
        {
            // This step cannot use Collect because it awaits, so it repeats the same pattern: log
            // the error, add a warning and write FAILED.
            Log.Warning(err, "Compute device enumeration failed");
            warnings.Add("Compute devices - " + err.Message);
            Write("Compute devices - FAILED: " + err.Message);
        }
    }

    private async Task RunInstallChecksAsync(string outputDirectory, Dictionary<string, string> info, List<string> warnings, CancellationToken token)
    {
        // The trailing separator is trimmed because this path becomes the self-test's working
        // directory and may become the registry's install path.
        string baseDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

        // Registration is checked first, so any repair happens before the self-test launches
        // Gaea.exe.
        Collect("Registration", CollectRegistryInfo, warnings);
        token.ThrowIfCancellationRequested();

        try
        {
            int exitCode = await RunSelfTestAsync(baseDirectory, token);
            // Exit codes 0 and 102 both count as a pass; 666 and 6666 get named failures, and any
            // other code is reported with its number.
            string result = exitCode switch
            {
                0 or 102 => "passed",
                666 => "failed (no compatible device)",
                6666 => "failed (initialisation error)",
                _ => "failed with an unexpected exit code: " + exitCode,
            };

            info["self-test"] = result;
            if (exitCode is 0 or 102)
                Write("Self-test: " + result);
            else
                RecordWarning("Self-test: " + result);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception err)
        {
            // A timeout or a failed launch lands here as "error:" plus the message, unlike a
            // non-zero exit code.
            info["self-test"] = "error: " + err.Message;
            RecordWarning("Self-test: " + err.Message);
        }

        token.ThrowIfCancellationRequested();
        Collect("Houdini installations", CollectHoudiniInstalls, warnings);
        token.ThrowIfCancellationRequested();
        Collect("User files", CopyUserFiles, warnings);

        // Self-test problems are recorded through this helper because they do not run inside
        // Collect.
        void RecordWarning(string message)
        {
            warnings.Add(message);
            Write("WARNING: " + message);
            Log.Warning("Diagnostics warning: {warning}", message);
        }

        void CollectRegistryInfo()
        {
            using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? existing = machine.OpenSubKey(@"SOFTWARE\Gaea");
            // The values are read from the 64-bit registry view; a missing key or a non-string
            // value reads as null.
            string? installPath = existing?.GetValue("InstallPath") as string;
            string? installedVersion = existing?.GetValue("Version") as string;

            info["registry-install-path"] = installPath ?? "not set";
            info["registry-version"] = installedVersion ?? "not set";
            // Both values must be present and non-blank for the status to be "ok"; otherwise the
            // status starts as "missing".
            if (!string.IsNullOrWhiteSpace(installPath) && !string.IsNullOrWhiteSpace(installedVersion))
            {
                info["registry-status"] = "ok";
                return;
            }

            info["registry-status"] = "missing";
            // Without administrator rights the key cannot be written, so the step stops after one
            // warning and the status stays "missing".
            if (!IsAdministrator())
            {
                RecordWarning("The registration is incomplete and cannot be repaired without administrator rights.");
                return;
            }

            // A blank install path falls back to the running application's folder.
            if (string.IsNullOrWhiteSpace(installPath)) installPath = baseDirectory;
            if (string.IsNullOrWhiteSpace(installedVersion))
            {
                // When only the version is missing, it comes from Gaea.exe in the chosen install
                // path, preferring ProductVersion over FileVersion.
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(installPath, "Gaea.exe"));
                installedVersion = versionInfo.ProductVersion ?? versionInfo.FileVersion;
                // Throwing here reaches Collect as a warning and leaves the status at "missing",
                // with nothing written to the registry.
                if (string.IsNullOrWhiteSpace(installedVersion))
                    throw new InvalidDataException("The installed version could not be determined.");
            }

            using RegistryKey created = machine.CreateSubKey(@"SOFTWARE\Gaea");
            // Both values are rewritten, including any that were already present, and the info map
            // is updated to the values written.
            created.SetValue("InstallPath", installPath, RegistryValueKind.String);
            created.SetValue("Version", installedVersion, RegistryValueKind.String);
            info["registry-install-path"] = installPath;
            info["registry-version"] = installedVersion;
            info["registry-status"] = "repaired";
        }

        void CollectHoudiniInstalls()
        {
            HoudiniDetector.HoudiniInstall[] installs = HoudiniDetector.FindAll().ToArray();
            info["houdini-installs"] = installs.Length.ToString();
            for (int i = 0; i < installs.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                HoudiniDetector.HoudiniInstall install = installs[i];
                // The 1-based index keeps keys distinct when two installs share a version; for
                // example, two 20.5 installs give houdini-20.5-1 and houdini-20.5-2.
                string key = $"houdini-{install.Version}-{i + 1}";
                info[key] = install.InstallPath;
                // Each install's labs check runs in its own Collect call, so one failing install
                // does not skip the rest.
                Collect(key + " labs", () => CollectLabsStatus(install, key), warnings);
            }
        }

        void CollectLabsStatus(HoudiniDetector.HoudiniInstall install, string key)
        {
            int count = 0;
            foreach (SideFxLabsDetector.SideFxLabsPackageStatus package in SideFxLabsDetector.FindAllFromHoudiniInstall(install.InstallPath))
            {
                token.ThrowIfCancellationRequested();
                // The pre-increment numbers packages from 1, for example
                // houdini-20.5-1-labs-1-status.
                string entryKey = $"{key}-labs-{++count}-status";
                info[entryKey] = package.Name + " " + (package.Version ?? "unknown");
                info[entryKey + "-gaea-init"] = package.GaeaInitExists ? "present" : "missing";
            }

            // The count is written after the loop, so an install with no packages still records 0.
            info[key + "-labs-count"] = count.ToString();
        }

        void CopyUserFiles()
        {
            string source = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".sfhoudinihelper");
            // A missing folder is not a failure, so the step just ends and nothing is copied.
            if (!Directory.Exists(source)) return;

            string destination = Path.Combine(outputDirectory, "sfhoudinihelper");
            foreach (string file in Directory.EnumerateFiles(source))
            {
                token.ThrowIfCancellationRequested();
                // The extension is lowercased, so .HIP and .hip both match the three Houdini scene
                // types.
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension is ".hip" or ".hiplc" or ".hipnc")
                {
                    // The destination is created only when a matching file exists, so no empty
                    // folder ends up in the zip.
                    Directory.CreateDirectory(destination);
                    string fileName = Path.GetFileName(file);
                    // The copy does not overwrite, and each file has its own Collect, so a failed
                    // copy is only a warning.
                    Collect("Copying " + fileName, () => File.Copy(file, Path.Combine(destination, fileName)), warnings);
                }
            }
        }
    }

    private static async Task<int> RunSelfTestAsync(string workingDirectory, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string executable = Path.Combine(workingDirectory, "Gaea.exe");
        ProcessStartInfo startInfo = new(executable, "--self-test")
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("The self-test could not be started.");
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source fires on either the caller's cancel or the 30-second limit, and the
        // catch below tells the two apart.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));

        try
        {
            // WaitForExitAsync throws OperationCanceledException when the linked token fires, and
            // the exit code is read only after a normal exit.
            await process.WaitForExitAsync(timeout.Token);
            return process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Kill(true) ends the whole process tree; a kill that fails is only logged.
                if (!process.HasExited) process.Kill(true);
            }
            catch (Exception err)
            {
                Log.Warning(err, "Stopping the self-test failed");
            }

            // If the caller cancelled, cancellation is rethrown; otherwise the 30-second limit
            // expired, and that is reported as a TimeoutException.
            token.ThrowIfCancellationRequested();
            throw new TimeoutException("The self-test did not finish within 30 seconds.");
        }
    }
}
