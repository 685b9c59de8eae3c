/*
 * Hosts an interactive terminal panel that receives log text while loaded and, on its first load,
 * registers a set of text commands and prints a welcome banner. Each command handler builds a
 * plain-text report in a StringBuilder and returns it as the command output. The reports cover
 * version and environment details, licence, compute devices, build memory estimates, non-system
 * loaded modules and per-node cache contents. Log routing is attached on Loaded and detached on
 * Unloaded, while command registration is guarded so it happens once per instance. F12 runs the
 * fullscreen-terminal action, and a copy handler puts the whole terminal log on the clipboard.
 */
using System.Management;
using Humanizer;
using Microsoft.Win32;
using Newtonsoft.Json;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using static DalsaTec.Gaea.Engine.Sycl;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Areas;

public partial class TerminalArea : Area
{
    /// <summary>
    /// The target currently handed to the log hub; null when none is registered, which lets the
    /// unregister step tell whether there is anything to clear.
    /// </summary>
    private ConsoleControlLogTarget? _consoleLogTarget;
    /// <summary>
    /// Set after the first successful load so the one-time command setup below is not repeated when
    /// Loaded fires again.
    /// </summary>
    private bool _loaded;
    private int autoDestructStage;

    public TerminalArea()
    {
        InitializeComponent();

        // WPF can raise Loaded and Unloaded more than once for the same control, so per-load work
        // and one-time work are split inside the Loaded handler.
        Loaded += ConsoleArea_Loaded;
        Unloaded += ConsoleArea_Unloaded;
        KeyUp += TerminalArea_KeyUp;
    }

    private void TerminalArea_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F12)
        {
            // Marking the key handled stops the KeyUp event from routing on to ancestor handlers
            // once the action has run.
            e.Handled = true;

            QActions.Execute("window.fullscreen-terminal");
        }

    }

    private void ConsoleArea_Unloaded(object sender, RoutedEventArgs e)
    {
        UnregisterConsoleLogging();
    }

    private void ConsoleArea_Loaded(object sender, RoutedEventArgs e)
    {
        // Unloaded detaches the terminal from the log hub, so each load attaches it again.
        RegisterConsoleLogging();

        // Everything below this guard runs only on the first load of this instance.
        if (_loaded)
            return;

        // Environment and assembly queries sit in a try block so that a failure still returns the
        // lines gathered before it, plus a failure line.
        terminal.RegisterCommand("version", "Shows version information", (_) =>
        {
            var sb = new StringBuilder();

            sb.AppendLine($"Gaea Version {App.GaeaVersion}");
            sb.AppendLine("Build ID: 3000");
            sb.AppendLine($"Build Expires: {LicenseService.ValidDisplay}");

            try
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName();

                sb.AppendLine($"Version {assemblyName.Version?.ToString(4)}");
                sb.AppendLine($".NET version {Environment.Version}");
                sb.AppendLine($"Operating system {Environment.OSVersion}");
                sb.AppendLine($"Machine name {Environment.MachineName}");
                sb.AppendLine($"Process path {Environment.ProcessPath}");
                sb.AppendLine($"Current directory {Environment.CurrentDirectory}");
                sb.AppendLine($"Processor count {Environment.ProcessorCount}");
            }
            catch (Exception)
            {
                sb.AppendLine("Logging self-check failed");
            }

            return sb.ToString();
        });

        terminal.RegisterCommand("welcome", "Shows a welcome message", (_) => $"Gaea {App.GaeaVersion}\n{Greeter.WriteWelcome()}");
        // Registered as async because the device report is produced on a thread-pool task.
        terminal.RegisterAsyncCommand("devices", "Shows device information", _ => ShowDeviceInfo());
        terminal.RegisterCommand("license", "Shows license information", _ => ShowLicenseInfo());
        // Uses the current project resolution, while the next two fix the side length at 8192 and
        // 16384.
        terminal.RegisterCommand("estimate", "Shows build estimate", _ => ShowBuildEstimate(ProjectSession.CurrentBuildDefinition.Sizing.Resolution));
        terminal.RegisterCommand("estimate8k", "Shows build estimate", _ => ShowBuildEstimate(8192));
        terminal.RegisterCommand("estimate16k", "Shows build estimate", _ => ShowBuildEstimate(16384));
        terminal.RegisterCommand("detectmodules", "Shows debug info", _ => DetectModules());
        terminal.RegisterCommand("cachemap", "Shows debug info", _ => CacheMap());
        // Same report as cachemap with full set, which adds column headers, height statistics and
        // cache access times.
        terminal.RegisterCommand("worldmap", "Shows debug info", _ => CacheMap(full: true));
        terminal.RegisterCommand("unzip", "Internal Command", _ => Unzip(), true);


        // Autocomplete also offers the id of every action in the registry, not only terminal
        // commands.
        terminal.AdditionalAutocompleteSource = () => QActions.Registry.All.Select(x => x.Id);

        // Prints the same text the welcome command returns.
        terminal.WriteLine($"Gaea {App.GaeaVersion}\n{Greeter.WriteWelcome()}");
        // Set only after every registration has run, so if one throws, the next load attempts the
        // whole setup again.
        _loaded = true;
    }





    /// <summary>
    /// Builds a report with summary totals over all nodes, then one section per cache cluster
    /// listing each node and its named caches. With full set it switches to an aligned column table
    /// and, for nodes not in error, adds height statistics and last access times. The nested
    /// helpers append to the shared StringBuilder, so their output order follows call order.
    /// </summary>
    internal string CacheMap(bool full = false)
    {
        var sb = new StringBuilder();

        Node[] nodes = NodeQueries.NodeArray;
        var resolution = ProjectSession.CurrentBuildDefinition.Sizing.Resolution;
        // The order of this array must match clusterNames below, because both are indexed by the
        // same loop counter.
        var caches = new[] { I.GetClusterDictionary(CacheClusters.Bakes), I.GetClusterDictionary(CacheClusters.Primary), I.GetClusterDictionary(CacheClusters.Temporary) }; // [BAKES, CACHES, TEMP]

        string[] clusterNames = { "BAKES", "CACHES", "TEMP" };

        // ── Header ────────────────────────────────────────────────────────────────

        Section("CACHE MAP");

        // The null-forgiving operator means a node id that FindNodeById cannot resolve raises a
        // NullReferenceException and aborts the report.
        long totalMemory = nodes.Sum(n => I.CacheGetFromRamCached(n.Id, CacheClusters.None));
        long totalEstimated = nodes.Sum(_ => I.FindNodeById(_.Id)!.EstimateRenderCost(resolution.ToResolution()));

        // Only nodes with a SaveDefinition count toward export files; since Color and non-Color
        // intents are counted separately, heightFiles plus colorFiles always equals totalFiles.
        var saveableNodes = nodes.Where(n => n.SaveDefinition != null).ToArray();
        int totalFiles = saveableNodes.Sum(n => n.Exportables.Length);
        int heightFiles = saveableNodes.Sum(n => n.Exportables.Count(e => e.RenderIntent != RenderIntent.Color));
        int colorFiles = saveableNodes.Sum(n => n.Exportables.Count(e => e.RenderIntent == RenderIntent.Color));

        // Rules are 86 characters wide; Section frames its title between two double-line rules
        // preceded by a blank line.
        void Bar(char c = '─') => sb.AppendLine(new string(c, 86));

        void Section(string title)
        {
            sb.AppendLine();
            Bar('═');
            sb.AppendLine($"  {title}");
            Bar('═');
        }

        // Labels are left-aligned in an 18-character field so the values line up in one column.
        void Row(string label, object value) => sb.AppendLine($"  {label,-18} {value}");

        // Humanizer renders byte counts in the largest fitting unit, e.g. 1536 becomes 1.5 KB.
        static string FormatSize(long bytes) => bytes.Bytes().Humanize();

        static string FormatMap(Map? map)
        {
            if (map == null)
                return "No data";

            return $"{map.Resolution} × {map.NumberOfChannels}  {map.Info.RenderIntent.Humanize()}";
        }

        // Baked nodes show state with cache status, complete nodes show how long ago they last
        // updated, and all others show only the state.
        static string FormatState(Node node)
        {
            if (node.StateOverride == StateOverride.Baked)
                return $"{node.State} / {node.CacheStatus}";

            if (node.State == NodeState.Complete)
                return $"{node.State} ({node.LastUpdate.Humanize()})";

            return node.State.ToString();
        }

        // Precision 1 keeps only the largest unit, so 90500 ms is shown as one minute.
        static string FormatBuildTime(Node node)
            => TimeSpan.FromMilliseconds(node.BuildTime).Humanize(precision: 1, maxUnit: TimeUnit.Week, minUnit: TimeUnit.Millisecond);

        // Scales a normalised value by the terrain height, e.g. 0.25 with a height of 2000 gives
        // 0.2500  (500.0 m).
        static string FormatHeight(float value)
            => $"{value:0.0000}  ({value * ProjectSession.Terrain.Height:N1} m)";

        // ── Summary ──────────────────────────────────────────────────────────────

        Row("Nodes", nodes.Length);
        Row("Resolution", $"{resolution:N0} × {resolution:N0}");
        Row("Cache Memory", FormatSize(totalMemory));
        Row("Estimated Size", FormatSize(totalEstimated));
        sb.AppendLine();
        Row("Export Files", totalFiles);
        Row("Height / Masks", heightFiles);
        Row("Color", colorFiles);
        // ── Cache clusters ────────────────────────────────────────────────────────

        for (var i = 0; i < caches.Length; i++)
        {
            var cluster = caches[i];
            // Falls back to a numbered name if there are ever more clusters than names.
            var clusterName = i < clusterNames.Length ? clusterNames[i] : $"CLUSTER {i}";

            Section($"{clusterName}  [{cluster.Count} nodes]");

            if (cluster.Count == 0)
            {
                sb.AppendLine("  (empty)");
                continue;
            }

            foreach (var (nodeId, cacheCollection) in cluster)
            {
                // Cluster entries whose node id is absent from the graph are listed as missing
                // rather than silently skipped.
                if (!GraphNodes.Nodes.TryGetValue(nodeId, out var node))
                {
                    sb.AppendLine($"  [Missing node: {nodeId}]");
                    continue;
                }

                var nodeMemorySize = I.CacheGetFromRamCached(node.Id, CacheClusters.None);

                sb.AppendLine();
                sb.AppendLine($"  {node.Name}  [{node.Id}]");
                sb.AppendLine($"  {new string('─', 82)}");

                Row("Type", node.Metadata.Instance.Name);
                Row("State", FormatState(node));
                Row("Build Time", FormatBuildTime(node));
                Row("Cache Size", FormatSize(nodeMemorySize));

                if (node.State == NodeState.Error)
                    Row("Error", node.LastError);

                sb.AppendLine();

                // Compact mode does not need a heavy column header
                if (full)
                {
                    sb.AppendLine($"    {"OUTPUT",-20} {"RESOLUTION",-16} {"CH",-4} {"TYPE",-16} {"STATE",-12}");
                    sb.AppendLine($"    {new string('─', 20)} {new string('─', 16)} {new string('─', 4)} {new string('─', 16)} {new string('─', 12)}");
                }

                foreach (var (cacheName, cache) in cacheCollection)
                {
                    // A null cache entry and a cache without data both print the same no-data
                    // line.
                    var map = cache?.Data;

                    if (map == null)
                    {
                        sb.AppendLine($"    {cacheName,-20} (no data)");
                        continue;
                    }

                    var type = map.Info.RenderIntent.Humanize();

                    if (full)
                    {
                        // cache cannot be null here, because map was read from it and was found
                        // non-null above.
                        sb.AppendLine($"    {cacheName,-20} {map.Resolution,-16} {map.NumberOfChannels,-4} {type,-16} {cache.State,-12}");
                    }
                    else
                    {
                        sb.AppendLine($"    {cacheName,-20} {FormatMap(map),-36} {cache.State}");
                    }
                }

                // ── Height statistics ─────────────────────────────────────────────

                if (full && node.State != NodeState.Error)
                {
                    // Statistics come from the first primary output whose cached data has exactly
                    // one channel; the break stops after that one output.
                    foreach (var output in node.Outs)
                    {
                        if (!output.IsPrimary())
                            continue;

                        var map = I.FindCacheByNodeIdAndName(node.Id, output.Name)?.Data;

                        if (map is not { NumberOfChannels: 1 })
                            continue;

                        // The first out argument is read as the maximum and the second as the
                        // minimum, and the rows below rely on that order.
                        Map.StatsMinMax(map, out var maxHeight, out var minHeight);

                        sb.AppendLine();
                        sb.AppendLine("    HEIGHT STATISTICS");
                        sb.AppendLine($"    {"Min",-12} {FormatHeight(minHeight)}");
                        sb.AppendLine($"    {"Max",-12} {FormatHeight(maxHeight)}");
                        // The range is scaled by terrain height like the other two rows, e.g. 0.1
                        // to 0.35 at 2000 gives 500.0 m.
                        sb.AppendLine($"    {"Range",-12} {FormatHeight(maxHeight - minHeight)}");

                        break;
                    }

                    // ── Cache access ──────────────────────────────────────────

                    sb.AppendLine();
                    sb.AppendLine("    CACHE ACCESS");

                    // Only non-null entries are listed, with the time of day of the last access
                    // and no date.
                    foreach (var (cacheName, cache) in cacheCollection)
                    {
                        if (cache == null)
                            continue;

                        sb.AppendLine($"    {cacheName,-20} {cache.LastAccess:HH:mm:ss}");
                    }
                }
            }
        }

        sb.AppendLine();
        Bar('═');

        return sb.ToString();
    }

    /// <summary>
    /// Reads whatever text is on the clipboard and inflates it (base64 GZip); the returned string becomes
    /// the command output.
    /// </summary>
    private string Unzip()
    {
        return FileUtils.DecompressFromBase64(Clipboard.GetText());
    }

    /// <summary>
    /// Lists modules loaded into the current process, skipping those under the application, system,
    /// dotnet install and runtime folders. Each remaining module shows its path and any company,
    /// product and file version it reports. A failure on one module adds an error entry and moves
    /// on, and a failure to enumerate at all adds a single message.
    /// </summary>
    private string DetectModules()
    {
        var sb = new StringBuilder();

        try
        {
            // The using declaration disposes the Process handle when the method returns.
            using var process = Process.GetCurrentProcess();

            // Typical system/runtime paths to exclude
            var excludedPaths = new[]
            {
        AppContext.BaseDirectory,
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\dotnet",
        RuntimeEnvironment.GetRuntimeDirectory()
    };

            sb.AppendLine("Loaded Modules");
            sb.AppendLine(new string('-', 80));

            foreach (ProcessModule module in process.Modules)
            {
                try
                {
                    var filePath = module.FileName ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(filePath))
                        continue;

                    // A case-insensitive prefix match, so a file under the system folder such as
                    // kernel32.dll is skipped whatever the casing of its path.
                    if (excludedPaths.Any(p => filePath.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    // Stays null if reading version info throws; the null-conditional checks below
                    // then leave out the Company, Product and Version lines.
                    FileVersionInfo? versionInfo = null;

                    try
                    {
                        versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                    }
                    catch
                    {
                        // Some native modules expose no managed version info
                    }

                    sb.AppendLine(module.ModuleName);
                    sb.AppendLine($"  Path     : {filePath}");

                    if (!string.IsNullOrWhiteSpace(versionInfo?.CompanyName))
                        sb.AppendLine($"  Company  : {versionInfo.CompanyName}");

                    if (!string.IsNullOrWhiteSpace(versionInfo?.ProductName))
                        sb.AppendLine($"  Product  : {versionInfo.ProductName}");

                    if (!string.IsNullOrWhiteSpace(versionInfo?.FileVersion))
                        sb.AppendLine($"  Version  : {versionInfo.FileVersion}");

                    sb.AppendLine();
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"{module.ModuleName}");
                    sb.AppendLine($"  Error    : {ex.Message}");
                    sb.AppendLine();
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("Unable to enumerate loaded modules.");
            sb.AppendLine($"  Error    : {ex.Message}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Simulates build memory for the current graph at the given square resolution and prints a
    /// per-step table plus peak and final totals.
    /// </summary>
    // The licence in force as the licence service reports it (edition and the masked key).
    private static string ShowLicenseInfo() => $"Edition: {LicenseService.GetActiveEdition()}\nLicense key: {LicenseService.DisplayKey}";

    /// <summary>
    /// Without nodes it shows a message box and returns empty output. Otherwise it schedules all
    /// nodes at resolution × resolution and prints one row per scheduled step. The columns map
    /// Allocated to Cost, Released to Delay, Active to Total and Required to Finish. Peak is the
    /// largest Finish and Total Allocated is the sum of Cost.
    /// </summary>
    private static string ShowBuildEstimate(int resolution = 8192)
    {
        var ngon = NodeQueries.NodeArray;

        if (ngon.Length == 0)
        {
            O.Shell!.MBox("You must set at least one node for export to get accurate numbers.", "Gaea");
            return String.Empty;
        }

        var estimates = NodeScheduler.ScheduleNodes(ngon, resolution.ToResolution());

        var sb = new StringBuilder();

        // Guards the empty list because Max on an empty sequence throws InvalidOperationException.
        var peak = estimates.Count > 0 ? estimates.Max(x => x.Finish) : 0;
        var total = estimates.Sum(x => x.Cost);

        sb.AppendLine($"Build Estimate - {resolution:N0} x {resolution:N0}");
        sb.AppendLine($"Nodes: {estimates.Count:N0}    Peak RAM: {peak.Bytes()}    Total Allocated: {total.Bytes()}");
        sb.AppendLine();

        sb.AppendLine($"{"#",4}  {"Node",-18}  {"Allocated",12}  {"Released",12}  {"Active",12}  {"Required",12}");
        sb.AppendLine(new string('-', 82));

        for (int i = 0; i < estimates.Count; i++)
        {
            var item = estimates[i];

            var name = item.Target.Name ?? "(unnamed)";
            // Keeps the column at 18 characters, e.g. a 20-character name becomes its first 17
            // characters plus an ellipsis.
            if (name.Length > 18)
                name = name[..17] + "…";

            sb.AppendLine(
                $"{i + 1,4}  {name,-18}  " +
                $"{item.Cost.Bytes(),12}  " +
                $"{item.Delay.Bytes(),12}  " +
                $"{item.Total.Bytes(),12}  " +
                $"{item.Finish.Bytes(),12}"
            );
        }

        sb.AppendLine();
        sb.AppendLine($"Peak estimated RAM  : {peak.Bytes()}");
        // Final active RAM is the Total of the last scheduled step, or zero when nothing was
        // scheduled.
        sb.AppendLine($"Final active RAM    : {(estimates.Count > 0 ? estimates[^1].Total : 0L).Bytes()}");
        sb.AppendLine($"Build steps         : {estimates.Count:N0}");
        sb.AppendLine();
        sb.AppendLine("NOTE: The estimate shows the minimum amount of allocations. Actual numbers may be higher.");
        sb.AppendLine("      Memory released is optimistic. Actual release may take longer.");

        return sb.ToString();
    }

    /// <summary>
    /// A new target wraps the terminal on every load and replaces whatever target the hub held
    /// before.
    /// </summary>
    private void RegisterConsoleLogging()
    {
        _consoleLogTarget = new ConsoleControlLogTarget(terminal);
        LogTextTargetHub.Target = _consoleLogTarget;
    }

    private void UnregisterConsoleLogging()
    {
        if (_consoleLogTarget is null)
            return;

        // Passes this terminal's own target to Clear, then drops the reference so a second unload
        // returns early.
        LogTextTargetHub.Clear(_consoleLogTarget);
        _consoleLogTarget = null;
    }

    /// <summary>
    /// Runs on the thread pool so device enumeration and file reading stay off the UI thread.
    /// Devices are grouped by name, with CPU groups first and then alphabetical, and within each
    /// group ordered by backend. Any exception inside the task surfaces through the returned task.
    /// </summary>
    private static Task<string> ShowDeviceInfo()
    {
        return Task.Run(() =>
        {
            var devices = Sycl.GetAvailableDevices(out var notes);
            // Keyed by Id for lookups below; ToDictionary throws ArgumentException if two active
            // devices share an Id.
            var activeDevices = Sycl.GetActiveDevices().ToDictionary(x => x.Id);

            Dictionary<string, double> scores;
            try
            {
                // Scores are keyed by device Id; a missing file, invalid JSON or a null result all
                // leave an empty dictionary, so every score reads Unknown.
                scores = JsonConvert.DeserializeObject<Dictionary<string, double>>(File.ReadAllText(Path.Combine(Paths.Data, "Benchmark.json"))) ?? [];
            }
            catch
            {
                scores = [];
            }

            var res = new StringBuilder();
            res.AppendLine("-- Device Report ---");
            res.AppendLine();
            // The 00 format pads the count to two digits, e.g. 3 devices prints as 03.
            res.AppendLine($"Found {devices.Count:00} devices.");
            res.AppendLine();

            if (!string.IsNullOrWhiteSpace(notes))
            {
                res.AppendLine(notes.TrimEnd());
                res.AppendLine();
            }

            // Ordering by a bool descending puts true, the CPU devices, ahead of false.
            var grouped = devices
                                 .OrderByDescending(x => x.DeviceType == DeviceType.Cpu)
                                 .ThenBy(x => x.DeviceName)
                                 .GroupBy(x => x.DeviceName);

            foreach (var group in grouped)
            {
                var first = group.First();
                var name = first.DeviceName;

                res.AppendLine($"{name} ({HumanDevice(first.DeviceType)})");

                foreach (var device in group.OrderBy(x => x.BackendName))
                {
                    var isActive = activeDevices.ContainsKey(device.Id);
                    var isCpu = device.DeviceType == DeviceType.Cpu;
                    var driverOk = !device.RequiresDriverUpdate;

                    // Scores are rounded to whole numbers, e.g. 1234.6 prints as 1235.
                    var score = scores.TryGetValue(device.Id, out var cb)
                        ? cb.ToString("0")
                        : "Unknown";

                    // Only the text after the last slash of the Id is shown, e.g. an Id ending in
                    // /3 prints as 3.
                    res.AppendLine($" ID:        {device.Id.Split('/').Last()}");
                    res.AppendLine($" Type:      {device.BackendName} / {HumanDevice(device.DeviceType)}");
                    res.AppendLine($" Score:     {score}");
                    // CPU devices always report Active: Yes, whether or not they appear in the
                    // active list.
                    res.AppendLine($" Active:    {(isActive || isCpu ? "Yes" : "No")}");
                    res.AppendLine($" Available: {(driverOk ? "Yes" : "No")}");

                    if (device.RequiresDriverUpdate)
                        res.AppendLine(" Status:    Requires driver update");

                    res.AppendLine();
                }
            }

            return res.ToString();
        });
    }

    /// <summary>
    /// Nvidia and AMD both map to a plain GPU label; values not listed fall through to the default
    /// arm.
    /// </summary>
    private static string HumanDevice(DeviceType deviceType)
    {
        return deviceType switch
        {
            DeviceType.Unknown => "Unknown",
            DeviceType.Cpu => "CPU",
            DeviceType.Nvidia or DeviceType.AMD => "GPU",
            DeviceType.GpuIntegrated => "Integrated GPU",
            DeviceType.GpuDiscrete => "Discrete GPU",
            DeviceType.Accelerator => "Accelerator",
            _ => "Uknown",
        };
    }

    private void CopyTerminal_Click(object sender, RoutedEventArgs e)
    {
        // Copies the terminal's entire log text, not only the visible portion.
        Clipboard.SetText(terminal.LogBox.Text);
    }
}
