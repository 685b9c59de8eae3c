/*
 * Gathers a diagnostics bundle into a fresh temporary folder, zips it, checks the zip, and can
 * later upload it. CollectAsync lets only one collection run at a time and runs
 * CollectInternalAsync on the thread pool. That method runs its steps in a fixed order, and most
 * are wrapped by Catch, so a failing step is added to a shared failure list instead of stopping
 * the run, while cancellation still ends it. Steps add keys to a shared manifest dictionary, which
 * is saved as manifest.json only after every step has run, just before the folder is archived.
 * SubmitAsync posts an archive to one of two endpoints and returns the trimmed response body as a
 * reference.
 */
#nullable enable

using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Intrinsics.X86;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using Newtonsoft.Json;

namespace Gaea.Diagnostics;

public sealed partial class DiagnosticsService : OperationService
{
    /// <summary>
    /// Static with an initial and maximum count of 1, so collections across all instances run one
    /// after another.
    /// </summary>
    private static readonly SemaphoreSlim FullCollectionSemaphore = new(1, 1);

    public Task<DiagnosticsPackage> CollectAsync(IEnumerable<string> extraFiles, CancellationToken token)
    {
        // The caller's sequence is read into an array before Task.Run, so an exception while
        // enumerating it is thrown by CollectAsync itself, not by the returned task.
        string[] extraPaths = extraFiles.ToArray();
        return Task.Run(async () =>
        {
            // The wait sits outside the try, so a wait cancelled by the token never reaches the
            // Release in finally, and nothing is released that was never taken.
            await FullCollectionSemaphore.WaitAsync(token);
            try
            {
                return await CollectInternalAsync(extraPaths, token);
            }
            finally
            {
                FullCollectionSemaphore.Release();
            }
        }, token);
    }

    private async Task<DiagnosticsPackage> CollectInternalAsync(string[] extraPaths, CancellationToken token)
    {
        // The "N" format gives 32 hex digits with no hyphens, so every run gets its own folder;
        // the zip sits beside it under the same name with ".zip" added.
        string dumpDir = Path.Combine(Path.GetTempPath(), $"GaeaDiagnostics_{Guid.NewGuid():N}");
        string zipPath = dumpDir + ".zip";
        List<string> collectionFailures = new();

        try
        {
            ReportStart("Preparing workspace…");
            Directory.CreateDirectory(dumpDir);
            // Set with a trailing separator before the Diagnostics helpers below are called.
            Diagnostics.DumpPath = dumpDir + Path.DirectorySeparatorChar;

            Dictionary<string, string> manifest = new();

            ReportStart("Collecting environment…");
            CollectEnvironment(manifest);
            // Each extra file is copied with an "extra_" prefix and overwrite on, so two extras
            // with the same file name from different folders leave only the later copy. A failed
            // copy is recorded under "Copy <name>", and cancellation is checked before each file.
            foreach (string path2 in extraPaths)
            {
                token.ThrowIfCancellationRequested();
                Catch("Copy " + Path.GetFileName(path2), delegate
                {
                    File.Copy(path2, Path.Combine(dumpDir, "extra_" + Path.GetFileName(path2)), true);
                }, collectionFailures);
            }

            ReportStart("Collecting configuration…");
            Catch("file versions", Diagnostics.DumpFileVersions, collectionFailures);

            ReportStart("Capturing event logs…");
            Catch("event log", delegate
            {
                CaptureEventLogs(dumpDir);
            }, collectionFailures);

            ReportStart("Collecting settings…");
            Catch("settings", Diagnostics.DumpSettings, collectionFailures);

            ReportStart("Capturing system state…");
            Catch("processes", Diagnostics.DumpProcesses, collectionFailures);

            ReportStart("Capturing synthesiser state…");
            // This step and the one at the end handle their own failures, because Catch only
            // accepts synchronous actions.
            await CaptureDeviceLogAsync(dumpDir, collectionFailures, token);

            ReportStart("Capturing hardware…");
            Catch("hardware manifest", delegate
            {
                File.WriteAllText(Path.Combine(dumpDir, "hardware.log"), Diagnostics.GetHardwareInfo());
            }, collectionFailures);

            ReportStart("Collecting logs…");
            Catch("logs", Diagnostics.DumpLogs, collectionFailures);

            ReportStart("Collecting hardware & driver details…");
            await CaptureHoudiniDetailsAsync(dumpDir, manifest, collectionFailures, token);

            ReportStart("Packaging archive…");
            // The count is taken here, so only failures recorded by the collection steps above are
            // counted; the packaging steps below throw instead of recording.
            manifest["CollectionFailures"] = collectionFailures.Count.ToString();
            manifest["ManifestWrittenUtc"] = DateTime.UtcNow.ToString("O");
            string manifestContent = JsonConvert.SerializeObject(manifest, Formatting.Indented);
            await File.WriteAllTextAsync(Path.Combine(dumpDir, "manifest.json"), manifestContent, token);

            ReportStart("Creating archive…");
            // The file list is taken after manifest.json is written, so the manifest is archived.
            // The search is recursive, so subfolders such as "evogine" are included too.
            string[] files = Directory.GetFiles(dumpDir, "*", SearchOption.AllDirectories);
            await using (ZipArchive archive = await ZipFile.OpenAsync(zipPath, ZipArchiveMode.Create, token))
            {
                for (int l = 0; l < files.Length; l++)
                {
                    token.ThrowIfCancellationRequested();
                    string filePath = files[l];
                    // Entry names are relative and use forward slashes; for example
                    // "<dumpDir>\evogine\a.shelf" becomes "evogine/a.shelf".
                    string entryName = Path.GetRelativePath(dumpDir, filePath).Replace('\\', '/');
                    ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.SmallestSize);
                    await using (FileStream source = File.OpenRead(filePath))
                    {
                        await using Stream dest = await entry.OpenAsync(token);
                        await source.CopyToAsync(dest, token);
                    }

                    // Progress is the share of files written so far; for example, the 3rd file of
                    // 12 reports 25.0.
                    Report($"Compressing ({l + 1}/{files.Length})", 100.0 * (l + 1) / files.Length);
                }
            }

            ReportStart("Verifying archive integrity…");
            await using (ZipArchive archive2 = await ZipFile.OpenReadAsync(zipPath, token))
            {
                // Only entry counts are compared. An empty folder is rejected even though 0 equals
                // 0.
                if (archive2.Entries.Count != files.Length || files.Length == 0)
                {
                    throw new InvalidDataException("Archive is incomplete");
                }
            }

            token.ThrowIfCancellationRequested();
            Report("Packaged", 100.0);
            // The size is read after the archive is closed. The dump folder stays on disk, and the
            // package carries both paths.
            return new DiagnosticsPackage(zipPath, dumpDir, new FileInfo(zipPath).Length,
                collectionFailures.AsReadOnly());
        }
        catch
        {
            // On any failure, including cancellation, only the zip is removed; the dump folder is
            // kept. A failed delete is logged and the original exception is then rethrown.
            try
            {
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
            }
            catch (Exception cleanupException)
            {
                Log.Warning(cleanupException, "Temporary diagnostics archive cleanup failed");
            }

            throw;
        }

        // Checks cancellation first, so each stage boundary is a cancellation point. It then
        // reports the stage with a null percentage and writes a blank line and the message to the
        // text log.
        void ReportStart(string message)
        {
            token.ThrowIfCancellationRequested();
            Report(message, null);
            Write("");
            Write(message);
        }
    }

    /// <summary>
    /// The crash flag selects between two endpoints. A non-success status throws with the status
    /// and body, and an empty or whitespace body throws because there is no reference to return.
    /// </summary>
    public Task<SubmissionResult> SubmitAsync(DiagnosticsPackage package, bool crash, CancellationToken token) =>
        Task.Run(async delegate
        {
            Report("Uploading archive…", null);
            HttpResponseMessage response = await SendToEndpointAsync(package.ArchivePath,
                crash ? "https://crash.diagnostics.example/upload" : "https://diagnostics.example/upload", token);
            try
            {
                string result = await response.Content.ReadAsStringAsync(token);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(
                        $"Upload service returned {response.StatusCode}: {result}");
                }

                if (string.IsNullOrWhiteSpace(result))
                {
                    throw new InvalidDataException("Upload service returned no reference");
                }

                Report("Submitted", 100.0);
                return new SubmissionResult(result.Trim());
            }
            finally
            {
                // Disposed in finally, so the response is released on both the success path and
                // the failure paths.
                response?.Dispose();
            }
        }, token);

    /// <summary>
    /// Reads the Application event log newest first, going back 604800000 ms (1000 × 60 × 60 × 24 ×
    /// 7, which is 7 days). It keeps up to 30 events whose CrashPath entry named "ArchivePath" is a
    /// .zip under the app's base folder, and writes them to CrashEvents.xevt. Events that do not
    /// match do not count toward the cap, so the whole week may be scanned.
    /// </summary>
    private static void CaptureEventLogs(string dumpDir)
    {
        // The root ends in exactly one separator, so the prefix test below cannot match a sibling
        // folder; for example, a root of "C:\App\" rejects "C:\AppOld\x.zip".
        string archiveRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)) +
                             Path.DirectorySeparatorChar;
        string xpath = "*[System[" + $"TimeCreated[timediff(@SystemTime) <= {604800000L}]" + "]]";
        EventLogQuery query = new("Application", PathType.LogName, xpath)
        {
            ReverseDirection = true
        };
        // Event XML uses this namespace, so UserData and CrashPath must be looked up with it or
        // they are not found.
        XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        XElement collected = new("Events", new XAttribute("generated", DateTime.UtcNow.ToString("O")),
            new XAttribute("archiveRoot", archiveRoot), new XAttribute("days", 7));
        using EventLogReader reader = new(query);
        int num = 0;
        while (num < 30)
        {
            using EventRecord record = reader.ReadEvent();
            if (record == null)
            {
                break;
            }

            XElement eventElement = XElement.Parse(record.ToXml());
            // Null when the event has no UserData, or has no CrashPath element whose Name
            // attribute is "ArchivePath".
            string? crashPath = eventElement.Element(ns + "UserData")?.Elements(ns + "CrashPath")
                .FirstOrDefault((XElement value) => (string?)value.Attribute("Name") == "ArchivePath")?.Value;
            // Relative paths are dropped here so that GetFullPath never resolves them against the
            // current directory.
            if (string.IsNullOrWhiteSpace(crashPath) || !Path.IsPathFullyQualified(crashPath))
            {
                continue;
            }

            string crashArchive;
            try
            {
                // Normalises ".." segments; for example, "C:\App\..\Other\a.zip" becomes
                // "C:\Other\a.zip" and then fails the prefix test. Malformed paths are skipped
                // rather than failing the whole capture.
                crashArchive = Path.GetFullPath(crashPath);
            }
            catch (ArgumentException)
            {
                continue;
            }
            catch (NotSupportedException)
            {
                continue;
            }
            catch (PathTooLongException)
            {
                continue;
            }

            // Both the root test and the extension test ignore case.
            if (!crashArchive.StartsWith(archiveRoot, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetExtension(crashArchive), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            collected.Add(eventElement);
            // Counts kept events only; this value becomes the "count" attribute.
            num++;
        }

        collected.SetAttributeValue("count", num);
        // Ensures the folder exists, so the method also works when called on its own.
        Directory.CreateDirectory(dumpDir);
        new XDocument(collected).Save(Path.Combine(dumpDir, "CrashEvents.xevt"));
    }

    /// <summary>
    /// Clears Sycollector, calls Sycl.GetAvailableDevices(true), and flushes the collected text.
    /// The same text is written to the dump folder, to Paths.Data as the latest copy, and to a
    /// timestamped file in Paths.Logs. Cancellation is rethrown; other failures are logged and
    /// recorded the same way Catch records them, and copies written before the failure remain.
    /// </summary>
    private async Task CaptureDeviceLogAsync(string logDir, List<string> collectionFailures,
        CancellationToken token)
    {
        try
        {
            // Local time to the second, so two captures within one second share a file name and
            // the later write replaces the earlier.
            string value = Path.Combine(Paths.Logs,
                "Sycollector-" + DateTime.Now.ToString("dd-MM-yyyy-HH-mm-ss") + ".log");
            Sycollector.Clear();
            Sycl.GetAvailableDevices(true);
            string text = Sycollector.Flush(true);
            await File.WriteAllTextAsync(Path.Combine(logDir, "Sycollector.log"), text, token);
            await File.WriteAllTextAsync(Path.Combine(Paths.Data, "Sycollector-Latest.log"), text, token);
            await File.WriteAllTextAsync(value, text, token);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception failure)
        {
            Log.Warning(failure, "Sycollector capture failed");
            collectionFailures.Add("Sycollector capture: " + failure.Message);
            Write("FAILED: Sycollector capture — " + failure.Message);
        }
    }

    /// <summary>
    /// Not wrapped in Catch, so an exception from an unguarded line here, such as reading
    /// channel.txt, aborts the whole collection. The installed-program lookup is guarded, but its
    /// failure is only logged and written, not added to the failure list. Signature checks are
    /// guarded one file at a time.
    /// </summary>
    private void CollectEnvironment(Dictionary<string, string> manifest)
    {
        Version? version = Assembly.GetExecutingAssembly().GetName().Version;
        manifest["AppVersion"] = version?.ToString(4) ?? "Unknown";
        manifest["BuildConfiguration"] = "Release";
        // Stores the whole file content, including any trailing newline.
        manifest["ReleaseChannel"] = ReadFileOrDefault(Path.Combine(Paths.Data, "channel.txt"), "Not set");
        manifest["RuntimeVersion"] = Environment.Version.ToString();
        manifest["OSVersion"] = Environment.OSVersion.ToString();
        manifest["CurrentDirectory"] = Environment.CurrentDirectory;
        manifest["AVX"] = Avx.IsSupported.ToString();
        manifest["AVX2"] = Avx2.IsSupported.ToString();
        manifest["SSE4.2"] = Sse42.IsSupported.ToString();
        try
        {
            Dictionary<string, string> programs = Diagnostics.GetInstalledPrograms();
            foreach (KeyValuePair<string, string> program in programs)
            {
                // Each program becomes its own key with the "InstalledProgram." prefix.
                manifest["InstalledProgram." + program.Key] = program.Value;
            }
        }
        catch (Exception failure)
        {
            Log.Warning(failure, "Installed program lookup failed");
            Write("FAILED: installed programs (see log)");
        }

        string settingsFile = Path.Combine(Paths.Settings, "settings.json");
        // Both timestamps are in local time.
        manifest["SettingsLastModified"] = File.Exists(settingsFile)
            ? File.GetLastWriteTime(settingsFile).ToString("yyyy-MM-dd HH:mm:ss")
            : "Unknown";
        manifest["SettingsCreated"] = Directory.Exists(Paths.Settings)
            ? new DirectoryInfo(Paths.Settings).CreationTime.ToString("yyyy-MM-dd HH:mm:ss")
            : "Unknown";

        manifest["LayoutFile"] = File.Exists(Path.Combine(Paths.Settings, "layout.json")) ? "Yes" : "No";
        manifest["WorkspaceFile"] = File.Exists(Path.Combine(Paths.Settings, "workspace.json")) ? "Yes" : "Missing";
        manifest["RecentFile"] = File.Exists(Path.Combine(Paths.Settings, "recent.json")) ? "Yes" : "Missing";
        manifest["NodesFile"] = File.Exists(Path.Combine(Paths.Settings, "nodes.json")) ? "Yes" : "Missing";
        // Only top-level files are counted, and a missing or unreadable folder counts as 0.
        manifest["AutosaveCount"] = CountFiles(Paths.Autosaves).ToString();
        manifest["LogCount"] = CountFiles(Paths.Logs).ToString();
        string installLogPath = Path.Combine(Paths.Data, "install.log");
        string installLog = ReadFileOrDefault(installLogPath, string.Empty);
        // A case-insensitive substring test anywhere in the log; a missing log reads as empty and
        // so reports "Clean".
        manifest["InstallLogStatus"] = installLog.Contains("error", StringComparison.OrdinalIgnoreCase)
            ? "Errors"
            : "Clean";
        string[] signedFiles =
        {
            "Component01.dll", "Component02.dll", "Component03.dll", "Component04.dll", "Component05.dll",
            "Component06.dll", "Component07.dll", "Component08.dll", "Component09.dll", "Component10.dll",
            "Component11.dll", "Component12.dll", "Component13.dll", "Component14.dll", "Component15.dll",
            "Component16.dll", "Component17.dll", "Component18.dll", "Component19.dll"
        };
        int signedCount = 0;
        int unsignedCount = 0;
        foreach (string file in signedFiles)
        {
            bool signed;
            try
            {
                // A check that throws is counted as unsigned.
                signed = SignatureVerifier.IsSignedAndTrusted(file);
            }
            catch (Exception failure)
            {
                signed = false;
                Log.Warning(failure, "Signature check failed for {File}", file);
            }

            // A new random GUID on every run; only the separator character inside it carries the
            // signed result.
            manifest["Signature." + file] = FormatSignatureToken(Guid.NewGuid(), signed);
            if (signed)
            {
                signedCount++;
            }
            else
            {
                unsignedCount++;
            }
        }

        manifest["SignedFileCount"] = signedCount.ToString();
        if (unsignedCount > 0)
        {
            manifest["SignatureStatus"] = "Unverified files present";
        }
        else
        {
            manifest["SignatureStatus"] = "All verified";
        }
    }

    /// <summary>
    /// Checks existence, then reads; a read error after the check propagates to the caller.
    /// </summary>
    private static string ReadFileOrDefault(string path, string fallback = "Not found")
    {
        if (File.Exists(path))
        {
            return File.ReadAllText(path);
        }

        return fallback;
    }

    private static string FormatSignatureToken(Guid id, bool signed)
    {
        // An ASCII hyphen-minus when signed and U+2010 (hyphen) otherwise; the two look almost the
        // same.
        char separator = signed ? '-' : '\u2010';
        // Each insert shifts later positions by one, so the indexes 8, 13, 18 and 23 rebuild the
        // 8-4-4-4-12 grouping; for example, 8 hex digits plus the first separator plus 4 more
        // gives 13.
        return id.ToString("N").Insert(8, separator.ToString()).Insert(13, separator.ToString())
            .Insert(18, separator.ToString()).Insert(23, separator.ToString());
    }

    private static int CountFiles(string directory)
    {
        try
        {
            // Not recursive, and any exception counts as 0.
            return Directory.Exists(directory) ? Directory.EnumerateFiles(directory).Count() : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Runs four steps in order: read or write the registry entry, run the helper executable,
    /// discover installs, and copy user files. The local functions share the manifest, dump folder,
    /// token and failure list. Cancellation is checked between steps.
    /// </summary>
    private async Task CaptureHoudiniDetailsAsync(string dumpDir, Dictionary<string, string> manifest,
        List<string> collectionFailures, CancellationToken token)
    {
        // The trailing separator is trimmed, so this folder serves as the helper's location and as
        // the registry path value.
        string appRoot = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        Catch("Evogine ev-whenever registration", ReadHoudiniRegistry, collectionFailures);
        token.ThrowIfCancellationRequested();

        try
        {
            // Exit codes 0 and 102 are reported as success; every other code, and any failure to
            // run, is recorded as a warning.
            int v = await RunExecutableAsync(appRoot, token);
            string item = v switch
            {
                0 or 102 => "Exact path match (app runs in Houdini bin)",
                666 => "Another Gaea version is already registered",
                6666 => "Houdini directory not found!",
                _ => $"Error {v}",
            };
            manifest["HouBinChecker"] = item;
            if (v is 0 or 102)
            {
                Write("HouBinChecker: " + item);
            }
            else
            {
                RecordWarning("HouBinChecker: " + item);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception failure)
        {
            // A start failure or timeout is stored in the manifest and recorded as a warning;
            // cancellation was rethrown above.
            manifest["HouBinChecker"] = "Failed: " + failure.Message;
            RecordWarning("HouBinChecker: " + failure.Message);
        }

        token.ThrowIfCancellationRequested();
        Catch("Houdini install discovery", CollectHoudiniInstalls, collectionFailures);
        token.ThrowIfCancellationRequested();
        Catch("SideFX Labs Evogine discovery", CollectUserHdaFiles, collectionFailures);

        // Adds the message to the failure list, writes it with a "WARNING:" prefix, and logs it.
        void RecordWarning(string message)
        {
            collectionFailures.Add(message);
            Write("WARNING: " + message);
            Log.Warning("Diagnostics warning: {Warning}", message);
        }

        // Reads two values from the 64-bit LocalMachine view. If both are set, the status is
        // "Current". Otherwise, without administrator rights, it records a warning and leaves the
        // values as "not registered". With those rights it fills in a missing path with the app
        // root and a missing version from ev-whenever.exe, then writes both values to the
        // registry.
        void ReadHoudiniRegistry()
        {
            using RegistryKey preferenceKey =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? registryKey = preferenceKey.OpenSubKey("SOFTWARE\\Gaea");
            // A value that is not a string, such as a DWORD, reads as null and is treated as
            // missing.
            string? text = registryKey?.GetValue("EvoginePath") as string;
            string? text2 = registryKey?.GetValue("EvogineVersion") as string;
            manifest["EvoginePath"] = text ?? "not registered";
            manifest["EvogineVersion"] = text2 ?? "not registered";
            if (!string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(text2))
            {
                manifest["EvogineStatus"] = "Current";
                return;
            }

            manifest["EvogineStatus"] = "Missing or incomplete";
            if (!IsAdministrator())
            {
                RecordWarning("Writing Gaea EvX registration requires administrator rights");
                return;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                text = appRoot;
            }

            if (string.IsNullOrWhiteSpace(text2))
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(text, "ev-whenever.exe"));
                // ProductVersion is preferred, and FileVersion is used only when ProductVersion is
                // null.
                text2 = versionInfo.ProductVersion ?? versionInfo.FileVersion;
                if (string.IsNullOrWhiteSpace(text2))
                {
                    throw new InvalidDataException("Cannot read ev-whenever version");
                }
            }

            using RegistryKey registryKey2 = preferenceKey.CreateSubKey("SOFTWARE\\Gaea");
            // These writes change machine-wide registry state; the manifest is updated only after
            // both writes succeed.
            registryKey2.SetValue("EvoginePath", text, RegistryValueKind.String);
            registryKey2.SetValue("EvogineVersion", text2, RegistryValueKind.String);
            manifest["EvoginePath"] = text;
            manifest["EvogineVersion"] = text2;
            manifest["EvogineStatus"] = "Registered";
        }

        // Install keys look like "Houdini[<version>][1]", with a 1-based index. Plugin discovery
        // for each install runs in its own Catch, so one failing install does not stop the others.
        void CollectHoudiniInstalls()
        {
            HoudiniDetector.HoudiniInstall[] array = HoudiniDetector.FindAll().ToArray();
            manifest["HoudiniInstallCount"] = array.Length.ToString();
            for (int i = 0; i < array.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                HoudiniDetector.HoudiniInstall install = array[i];
                string prefix = $"Houdini[{install.Version}][{i + 1}]";
                manifest[prefix] = install.InstallPath;
                Catch(prefix + "SideFX Labs discovery", delegate
                {
                    int num = 0;
                    foreach (SideFxLabsDetector.SideFxLabsPackageStatus sideFxLabsPackageStatus in
                             SideFxLabsDetector.FindAllFromHoudiniInstall(install.InstallPath))
                    {
                        token.ThrowIfCancellationRequested();
                        // The pre-increment gives 1-based plugin indexes and leaves num equal to
                        // the plugin count after the loop.
                        string text = $"{prefix}.Plugin[{++num}]";
                        manifest[text] = sideFxLabsPackageStatus.Name + " " +
                                         (sideFxLabsPackageStatus.Version ?? "<no release tag>");
                        manifest[text + ".GaeaDescriptorPresent"] =
                            sideFxLabsPackageStatus.GaeaInitExists ? "yes" : "no";
                    }

                    manifest[prefix + ".PluginCount"] = num.ToString();
                }, collectionFailures);
            }
        }

        // Copies only top-level files in the profile folder whose extension, ignoring case, is one
        // of the three listed. The target folder is created only when a match is found, so no
        // empty folder is archived. Each copy runs in its own Catch.
        void CollectUserHdaFiles()
        {
            string sourceDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "houdini");
            if (!Directory.Exists(sourceDir))
            {
                return;
            }

            string evogineDir = Path.Combine(dumpDir, "evogine");
            foreach (string text2 in Directory.EnumerateFiles(sourceDir))
            {
                token.ThrowIfCancellationRequested();
                string extension = Path.GetExtension(text2).ToLowerInvariant();
                if (!(extension is ".toolbar" or ".colors" or ".shelf"))
                {
                    continue;
                }

                Directory.CreateDirectory(evogineDir);
                string fileName = Path.GetFileName(text2);
                Catch("Evogine file " + fileName, delegate
                {
                    File.Copy(text2, Path.Combine(evogineDir, fileName));
                }, collectionFailures);
            }
        }
    }

    private static bool IsAdministrator()
    {
        using WindowsIdentity current = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The parameter is a folder; the helper executable inside it runs hidden, with "-detectOnly
    /// -quiet", using that folder as its working directory. A linked token adds a 30-second limit
    /// on top of the caller's token. A null from Process.Start becomes an
    /// InvalidOperationException.
    /// </summary>
    private static async Task<int> RunExecutableAsync(string executablePath, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string file = Path.Combine(executablePath, "sample_crashHandler_Gaea.exe");
        ProcessStartInfo processStartInfo = new(file, "-detectOnly -quiet")
        {
            WorkingDirectory = executablePath,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using Process process = Process.Start(processStartInfo) ??
                                throw new InvalidOperationException("Failed to start crash handler diagnostics");
        using CancellationTokenSource cancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(token);
        cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            await process.WaitForExitAsync(cancellationTokenSource.Token);
            return process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    // The whole process tree is killed, so child processes started by the helper
                    // do not outlive it.
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (Exception killException)
            {
                Log.Warning(killException, "Timed-out diagnostics process could not be terminated");
            }

            // Tells the two cancel sources apart: if the caller cancelled, an
            // OperationCanceledException is rethrown; otherwise the 30-second limit fired and a
            // TimeoutException is thrown.
            token.ThrowIfCancellationRequested();
            throw new TimeoutException("Crash handler diagnostics did not finish");
        }
    }

    /// <summary>
    /// Runs a synchronous step and writes its time to one decimal, for example "OK: logs (1.3s)".
    /// Cancellation is rethrown so that it ends the whole collection. Any other exception is
    /// logged, added as "step: message", and written as FAILED, and the run carries on. A failed
    /// step has no time reported.
    /// </summary>
    private void Catch(string step, Action action, List<string> failures)
    {
        try
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            action();
            stopwatch.Stop();
            Write($"OK: {step} ({stopwatch.Elapsed.TotalSeconds:0.0}s)");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception failure)
        {
            Log.Warning(failure, "Diagnostics step failed: {Step}", step);
            failures.Add(step + ": " + failure.Message);
            Write("FAILED: " + step + " (see log)");
        }
    }
}
