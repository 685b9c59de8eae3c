/*
 * Prepares, runs the bookkeeping for and finishes a headless terrain build through shared static
 * engine state (M, Paths, Prime, Preferences). EngineBootstrapper configures the engine once per
 * process. ProjectConfigurator loads the terrain file and applies the request's variables,
 * profile, build definition, region, resolution and seed onto M.CurrentTerrain. BuildUtilities
 * then manages the build folder, the terrain copy, the Latest mirror, the post-build script, the
 * report files and the node timings. Several of its helpers read Paths.Build, which
 * CreateBuildPathWithFallback settles and records in the context's BuildReport.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Swarm;
using DalsaTec.Gaea.Swarm.Pipeline;

namespace DalsaTec.Gaea.Swarm
{
    static class BuildUtilities
    {
        /// <summary>
        /// Tries the configured build path first. On any failure it warns the caller, switches the
        /// output destination to the default Builds template and retries once; a second failure
        /// propagates. Either way, the path that was used ends up in the report.
        /// </summary>
        public static void CreateBuildPathWithFallback(SwarmContext context)
        {
            try
            {
                Paths.CreateBuildPath();
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, "Could not create build path {BuildPath}. Falling back to the default Builds folder.", Paths.Build);
                context.Report(new SwarmProgress(SwarmProgressKind.Warning, "The configured build path could not be created. Using the default Builds folder."));
                M.CurrentTerrain.Output.Destination = @"<Builds>\[Filename]\[+++]";
                // Paths.Build is given the same template, so the retry creates the fallback
                // location rather than the failed one.
                Paths.Build = M.CurrentTerrain.Output.Destination;
                Paths.CreateBuildPath();
            }

            context.BuildReport.BuildPath = Paths.Build;
        }

        /// <summary>
        /// Overwrites any existing copy. Copy errors are only logged, so the build still completes
        /// without the terrain file in its output.
        /// </summary>
        public static void CopyTerrainIfRequested()
        {
            if (!M.CurrentTerrain.Runtime.CopyTerrain) return;
            try
            {
                System.IO.File.Copy(M.Path, System.IO.Path.Combine(Paths.Build, System.IO.Path.GetFileName(M.Path)), true);
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, "Failed to copy terrain file into build output.");
            }
        }

        public static void MaintainPrimeFolderIfRequested()
        {
            if (!M.CurrentTerrain.Output.MaintainPrimeFolder || !M.Update.Exists) return;
            // Derives a sibling folder named Latest by cutting at the last backslash:
            // "D:\Out\Job\001" becomes "D:\Out\Job\Latest". An index of zero or less means there
            // is no parent segment, so nothing is mirrored.
            var index = Paths.Build.LastIndexOf('\\');
            if (index <= 0) return;
            var path = Paths.Build.Substring(0, index) + @"\Latest";
            // The old Latest folder is removed first, so it holds only this build's files, with no
            // leftovers from earlier ones.
            if (System.IO.Directory.Exists(path)) System.IO.Directory.Delete(path, true);
            IO.CopyFolder(Paths.Build, path);
        }

        /// <summary>
        /// The script text is written as a batch file inside the build folder and started through
        /// the shell. The call does not wait for it to finish, and the process handle is disposed
        /// at once; the null-conditional covers Start returning no process.
        /// </summary>
        public static void ExecutePostBuildScript(SwarmContext context)
        {
            var script = M.CurrentTerrain.Runtime.PostBuildScript;
            if (string.IsNullOrWhiteSpace(script)) return;
            context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Executing post-build script..."));
            var path = System.IO.Path.Combine(Paths.Build, "PostBuildScript.bat");
            System.IO.File.WriteAllText(path, script);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true })?.Dispose();
        }

        public static void SaveReport(SwarmBuildReport report)
        {
            // Reports are only written when the build folder exists, so an early failure before
            // folder creation yields no files and no exception.
            if (string.IsNullOrWhiteSpace(Paths.Build) || !System.IO.Directory.Exists(Paths.Build)) return;
            try
            {
                IO.Save(System.IO.Path.Combine(Paths.Build, "report.json"), report);
                // The "O" format writes round-trip ISO timestamps, so the text summary keeps full
                // precision and offset.
                var text = $"Result: {report.Result}\r\nProject: {report.ProjectFile}\r\nBuild Path: {report.BuildPath}\r\nResolution: {report.Resolution}\r\nNodes: {report.NodeCount}\r\nStart: {report.StartTime:O}\r\nEnd: {report.EndTime:O}\r\nDuration: {report.Duration}";
                System.IO.File.WriteAllText(System.IO.Path.Combine(Paths.Build, "report.txt"), text);
            }
            catch (Exception exception)
            {
                // A failed save is only logged, so report problems never change the build's
                // outcome.
                Serilog.Log.Warning(exception, "Could not save Swarm build report.");
            }
        }

        public static void CaptureTimings(SwarmBuildReport report)
        {
            // The list is cleared first, so calling this again replaces the timings instead of
            // appending duplicates; BuildTime is read as milliseconds.
            report.NodeTimings.Clear();
            foreach (var node in Prime.Nodes)
                report.NodeTimings.Add(new SwarmNodeTiming(node.Id, node.Name, TimeSpan.FromMilliseconds(node.BuildTime)));
        }
    }
}

namespace DalsaTec.Gaea.Swarm
{
    static class EngineBootstrapper
    {
        /// <summary>
        /// Double-checked initialization: the unlocked check skips the semaphore once done, and the
        /// re-check inside the gate keeps concurrent first callers from initializing twice. The
        /// flag is set only after every step succeeds, so a failed attempt can be retried.
        /// </summary>
        static bool Initialized;
        static readonly SemaphoreSlim Gate = new(1, 1);

        public static async Task InitializeAsync(SwarmContext context)
        {
            if (Initialized) return;
            await Gate.WaitAsync(context.CancellationToken);
            try
            {
                if (Initialized) return;
                context.Report(new SwarmProgress(SwarmProgressKind.Initializing, "Preparing Gaea engine..."));
                // Sets the working directory to the application folder, so relative paths used
                // afterwards resolve there regardless of where the process was launched.
                System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

                M.Mode = ApplicationMode.Editor;
                M.BuildMode = BuildMode.Full;
                Paths.Load();
                // Fixes en-US culture both for threads created later and for the current thread,
                // keeping number and date parsing and formatting independent of the machine's
                // locale.
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");

                // The mere presence of cpuonly.dat in the data folder forces CPU-only mode, which
                // makes LoadDevicesAsync skip device setup.
                Prime.CPUOnly = System.IO.File.Exists(System.IO.Path.Combine(Paths.Data, "cpuonly.dat"));
                // Safe mode uses default preferences and skips the ImageMagick memory limit;
                // otherwise a preference load failure falls back to defaults instead of aborting
                // startup.
                if (context.Request.SafeMode)
                {
                    Serilog.Log.Warning("SAFE MODE: User initiated Safe Mode.");
                    Preferences.Active = new Preferences();
                    M.SafeMode = true;
                }
                else
                {
                    try { Preferences.Load(); }
                    catch (Exception exception)
                    {
                        Serilog.Log.Error(exception, "Failed to load preferences.");
                        Preferences.Active = new Preferences();
                    }
                    ImageMagick.ResourceLimits.LimitMemory(new ImageMagick.Percentage(90));
                }

                Logging.SelfCheck();
                context.Report(new SwarmProgress(SwarmProgressKind.Initializing, "Scanning compute devices..."));
                await LoadDevicesAsync(context);

                Plugins.Load();
                Plugins.Load(new DalsaTec.Gaea.Nodes.Plugin());

                M.LoadAllMetadata();
                Initialized = true;
            }
            finally { Gate.Release(); }
        }

        static async Task LoadDevicesAsync(SwarmContext context)
        {
            if (Prime.CPUOnly)
            {
                Serilog.Log.Information("CPU Only mode");
                return;
            }
            // User-chosen backends are loaded only outside safe mode and only when the list is
            // non-empty; otherwise whatever devices are already active are just reported.
            if (!M.SafeMode && Preferences.Active.Compute?.Backends is { Count: > 0 })
            {
                Serilog.Log.Information("Loading user preferred devices.");
                await SyclLoader.LoadBackendsAsync(Preferences.Active.Compute.Backends);
            }
            foreach (var device in Sycl.GetActiveDevices())
                context.Report(new SwarmProgress(SwarmProgressKind.Initializing, $"Activated {device.DeviceName}."));
        }
    }
}

namespace DalsaTec.Gaea.Swarm
{
    static class ProjectConfigurator
    {
        /// <summary>
        /// Order matters: the explicit build definition overrides a profile, a region sets
        /// resolution to its size, and an explicit Resolution then overrides that. For example,
        /// region size 1024 with Resolution 2048 builds at 2048, and the preview resolution follows
        /// the final value.
        /// </summary>
        public static void OpenAndConfigure(SwarmContext context)
        {
            var request = context.Request;
            if (!System.IO.File.Exists(request.ProjectFile))
                throw new System.IO.FileNotFoundException("Terrain file not found.", request.ProjectFile);

            context.Report(new SwarmProgress(SwarmProgressKind.Opening, "Opening " + System.IO.Path.GetFileName(request.ProjectFile) + "..."));
            M.Load(request.ProjectFile, false);
            context.ThrowIfCancellationRequested();

            ApplyVariables(context);
            ApplyProfile(request.Profile);
            if (request.BuildDefinition is not null) M.CurrentTerrain.BuildDefinition = request.BuildDefinition;
            ApplyRegion(request.Region);

            if (request.Resolution is > 0) M.CurrentTerrain.Sizing.Resolution = request.Resolution.Value;
            M.CurrentTerrain.PreviewResolution = M.CurrentTerrain.Sizing.Resolution;

            // A seed is applied only when positive and only when S.IgnoreSeed() returns false.
            if (request.Seed > 0 && !S.IgnoreSeed()) StaticRandomGenerator.UpdateSeed(request.Seed);
            context.BuildReport.ProjectFile = request.ProjectFile;
            context.BuildReport.Resolution = M.CurrentTerrain.Sizing.Resolution;
        }

        static void ApplyProfile(string? profile)
        {
            if (string.IsNullOrWhiteSpace(profile)) return;
            // Matching is case-insensitive. With no match, FirstOrDefault yields a default pair
            // whose Value is null, which triggers the exception.
            var item = M.CurrentTerrain.BuildProfiles.FirstOrDefault(p => string.Equals(p.Key, profile, StringComparison.OrdinalIgnoreCase)).Value;
            if (item is null) throw new InvalidOperationException($"Build profile '{profile}' was not found.");
            M.CurrentTerrain.BuildDefinition = item;
        }

        static void ApplyRegion(string? regionName)
        {
            if (string.IsNullOrWhiteSpace(regionName)) return;
            var region = M.Terrain.Regions.FirstOrDefault(r => string.Equals(r.Name, regionName, StringComparison.OrdinalIgnoreCase));
            if (region is null) throw new InvalidOperationException($"Region '{regionName}' was not found.");
            M.CurrentTerrain.Scope.Portion = region;
            M.CurrentTerrain.Mode.Type = BuildType.Region;
            M.CurrentTerrain.Sizing.Resolution = region.Size;
        }

        /// <summary>
        /// Exactly one source is used, the first non-empty one: named Variables, then
        /// OrderedVariables, then VariablesFile. With named values, an unknown name throws, but
        /// assignments made before it stay applied.
        /// </summary>
        static void ApplyVariables(SwarmContext context)
        {
            var request = context.Request;
            if (request.Variables is { Count: > 0 })
            {
                foreach (var (name, value) in request.Variables)
                    if (!M.Variables.ContainsKey(name)) throw new InvalidOperationException($"Variable '{name}' was not found in the terrain.");
                    else M.Variables[name].Value = value;
                return;
            }

            if (request.OrderedVariables is { Count: > 0 })
            {
                // Values are assigned by position in M.Variables key order, so the counts must
                // match; three declared variables with two values throws.
                if (request.OrderedVariables.Count != M.Variables.Count) throw new InvalidOperationException("Ordered variable count must match the variables declared in the terrain.");
                var index = 0;
                foreach (var key in M.Variables.Keys) M.Variables[key].Value = request.OrderedVariables[index++];
                return;
            }

            // A missing or blank file path is silently ignored. The extension picks the parser,
            // any other extension throws, and parse errors are logged and rethrown.
            if (string.IsNullOrWhiteSpace(request.VariablesFile) || !System.IO.File.Exists(request.VariablesFile)) return;
            try
            {
                var dictionary = System.IO.Path.GetExtension(request.VariablesFile).ToLowerInvariant() switch
                {
                    ".json" => Variables.FromJson(System.IO.File.ReadAllText(request.VariablesFile)),
                    ".txt" => Variables.FromFile(request.VariablesFile),
                    _ => throw new InvalidOperationException("Variables file must be .json or .txt.")
                };
                if (dictionary is null) return;
                foreach (var (name, value) in dictionary)
                    if (!M.Variables.ContainsKey(name)) throw new InvalidOperationException($"Variable '{name}' was not found in the terrain.");
                    else M.Variables[name].Value = value;
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, "Failed to parse variables.");
                throw;
            }
        }
    }
}
