/*
 * Shows project statistics in a window that hosts an embedded WebView2 page and talks to it
 * through JSON web messages. Once the page finishes loading, the window gathers a snapshot of
 * nodes, cache clusters and process memory and posts it to the page. The page then sends commands
 * back for refreshes, memory estimates at a chosen resolution, node navigation, clipboard copies
 * and exports. The flags _ready, _closing and _fallbackShown decide whether messages may flow in
 * either direction. If the browser cannot start, fails to load or its process exits, the whole
 * window content is replaced by a native fallback panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dark.Net;
using MdXaml;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Dialogs;

public partial class StatisticsWindow : Window
{
    /// <summary>
    /// Set only after a successful navigation, and cleared on close, on fallback or when a post
    /// fails; Send and OnMessage do nothing while it is false.
    /// </summary>
    private bool _ready;
    private bool _closing;
    /// <summary>
    /// Set once by ShowBrowserError so the fallback panel is built at most one time, even if
    /// several failures arrive.
    /// </summary>
    private bool _fallbackShown;
    /// <summary>
    /// Blocks a second refresh from starting while one is still collecting and posting a snapshot.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The most recent snapshot posted to the page; both export commands do nothing until one
    /// exists.
    /// </summary>
    private object? _lastSnapshot;
    /// <summary>
    /// Resolution used for build estimates; the page may change it through the "estimate" command,
    /// which accepts only powers of two from 512 to 32768.
    /// </summary>
    private int _estimateResolution = 8192;

    public StatisticsWindow()
    {
        InitializeComponent();
        DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
        // The environment is created over the WebView2 data folder before EnsureCoreWebView2Async
        // so that this control uses it.
        var dir = Path.Combine(Paths.Local, "WebView2");
        Directory.CreateDirectory(dir);
        await Browser.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, dir));
        var web = Browser.CoreWebView2;
        // Treated like any other startup failure, so the catch below shows the fallback panel
        // instead of leaving a blank window.
        if (web == null) throw new InvalidOperationException("CoreWebView2 did not initialize.");

        web.WebMessageReceived += OnMessage;
        web.NavigationCompleted += OnNavigationCompleted;
        web.ProcessFailed += OnProcessFailed;
        // The page is loaded from an in-memory string, and the snapshot is first sent from
        // OnNavigationCompleted once this load finishes.
        web.NavigateToString(StatisticsHtml.Html);
        }
        catch (Exception exception)
        {
            ShowBrowserError(exception);
        }
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        if (_closing || _fallbackShown)
            return;

        // Other failure kinds are ignored here; only an exited render or browser process leaves
        // the page unusable and switches to the fallback.
        if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited &&
            e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
            return;

        var exception = new InvalidOperationException($"WebView2 process failed: {e.ProcessFailedKind}");
        // The error is shown through the dispatcher, and _closing is checked again inside because
        // the window may have closed before the queued call runs.
        Dispatcher.BeginInvoke(() =>
        {
            if (!_closing)
                ShowBrowserError(exception);
        });
    }

    private void ShowBrowserError(Exception exception)
    {
        if (_closing || _fallbackShown) return;
        // Clearing _ready here stops Send and OnMessage, since the page is about to be removed
        // from the visual tree.
        _fallbackShown = true;
        _ready = false;
        Serilog.Log.Error(exception, "WebView2 is unavailable in StatisticsWindow");

        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 500,
            Margin = new Thickness(32)
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Statistics Unavailable",
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 16)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "The embedded browser could not start or has stopped working. Microsoft Edge WebView2 Runtime may be missing or damaged. Download and install the runtime, then reopen this window.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = .75,
            Margin = new Thickness(0, 0, 0, 24)
        });
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var download = new Button
        {
            Content = "Download WebView2 Runtime",
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(0, 0, 12, 0)
        };
        download.Click += (_, _) =>
        {
            // The shell opens the link with the default handler; if that fails, the user gets a
            // message box containing the same link to copy by hand.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true }); }
            catch (Exception launchError) { Serilog.Log.Warning(launchError, "Could not open the WebView2 download URL"); MboxService.MBox(this, "Could not open the download link.\n\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703", "WebView2 Runtime", MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information); }
        };
        var close = new Button { Content = "Close", Padding = new Thickness(16, 8, 16, 8) };
        close.Click += (_, _) => Close();
        actions.Children.Add(download);
        actions.Children.Add(close);
        panel.Children.Add(actions);
        // Replacing Content drops the browser control from the window, while it stays referenced
        // so OnClosed can still dispose it.
        Content = new Grid
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 16, 16)),
            Children = { panel }
        };
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Raised before unsubscribing so that any queued dispatcher callback or late event sees
        // the window as closing and does nothing.
        _closing = true;
        _ready = false;
        try
        {
            if (Browser.CoreWebView2 is { } web)
            {
                web.WebMessageReceived -= OnMessage;
                web.NavigationCompleted -= OnNavigationCompleted;
                web.ProcessFailed -= OnProcessFailed;
            }
            // Disposal errors are only logged because the window is already closed and nothing
            // further can be shown.
            Browser.Dispose();
        }
        catch (Exception exception) { Serilog.Log.Warning(exception, "Error disposing StatisticsWindow WebView2"); }
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_closing || _fallbackShown)
            return;

        if (!e.IsSuccess)
        {
            ShowBrowserError(new InvalidOperationException($"Statistics page failed to load: {e.WebErrorStatus}"));
            return;
        }

        try
        {
            // Must be set before RefreshAsync, whose guard returns at once while _ready is false.
            _ready = true;
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            ShowBrowserError(exception);
        }
    }

    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages that arrive before the first load, after closing or after the fallback are
        // dropped without a reply.
        if (!_ready || _closing || _fallbackShown) return;
        try
        {
            var message = JObject.Parse(e.WebMessageAsJson);
            var command = (string?)message["command"];
            switch (command)
            {
                case "refresh":
                    await RefreshAsync();
                    break;
                case "estimate":
                    // A missing resolution falls back to the current setting, so a bare "estimate"
                    // command recalculates at the resolution already in use.
                    var requestedResolution = (int?)message["resolution"] ?? _estimateResolution;
                    // The bit test clears the lowest set bit, so only powers of two give zero; for
                    // 4096, 4096 & 4095 is 0 and it passes, while for 3000, 3000 & 2999 is 2992
                    // and the command is ignored without a reply.
                    if (requestedResolution is >= 512 and <= 32768 && (requestedResolution & (requestedResolution - 1)) == 0)
                    {
                        _estimateResolution = requestedResolution;
                        await CalculateEstimateAsync();
                    }
                    break;
                case "navigateNode":
                    // A missing id becomes -1, which NavigateToNode looks up like any other id and
                    // simply returns if nothing matches.
                    var id = (int?)message["id"] ?? -1;
                    NavigateToNode(id);
                    break;
                case "copy":
                    Clipboard.SetText((string?)message["text"] ?? string.Empty);
                    Send("notice", new { message = "Copied to clipboard." });
                    break;
                case "exportJson":
                    ExportJson();
                    break;
                case "exportMarkdown":
                    ExportMarkdown((string?)message["markdown"] ?? string.Empty);
                    break;
                case "compareResolutions":
                    Send("comparison", CalculateResolutionComparison());
                    break;
            }
        }
        catch (Exception ex) { Send("error", new { message = ex.Message }); }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The busy flags sent before and after let
    /// the page show progress, and the finally block clears the flag even when collection throws.
    /// </summary>
    private Task RefreshAsync()
    {
        if (_busy || !_ready) return Task.CompletedTask;
        _busy = true;
        try
        {
            Send("busy", new { busy = true });
            _lastSnapshot = CollectSnapshot();
            Send("snapshot", _lastSnapshot);
        }
        catch (Exception ex)
        {
            Send("error", new { message = "Refresh failed: " + ex.Message });
        }
        finally
        {
            _busy = false;
            Send("busy", new { busy = false });
        }
        return Task.CompletedTask;
    }

    private object CollectSnapshot()
    {
        // Node rows follow the store's order, and every cache and estimate below is measured
        // against the project's current build resolution.
        var nodes = StatisticsStore.GetNodesByBuildTimeDesc();
        var resolution = ProjectSession.CurrentBuildDefinition.Sizing.Resolution;
        var nodeRows = new List<object>(nodes.Length);
        var clusters = new List<object>();
        long totalKnown = 0;
        double buildTime = 0;
        var allCollections = ProjectSession.GetAllClusters();
        var byNode = new Dictionary<int, long>();
        long totalCacheBytes = 0;
        // First pass: sums cache sizes per node id over all clusters, so a node cached in two
        // clusters gets the total of both.
        foreach (var clusterCaches in allCollections)
        {
            foreach (var (id, collection) in clusterCaches)
            {
                var collectionBytes = GetCollectionSize(collection);
                totalCacheBytes += collectionBytes;
                byNode[id] = byNode.GetValueOrDefault(id) + collectionBytes;
            }
        }

        foreach (var n in nodes)
        {
            var cacheBytes = byNode.GetValueOrDefault(n.Id);
            // The estimate counts what the node's output would take at the build resolution,
            // whether or not it is already cached.
            var uncachedBytes = n.EstimateRenderCost(new Resolution(resolution));
            totalKnown += uncachedBytes;
            buildTime += n.BuildTime;
            nodeRows.Add(new
            {
                id = n.Id,
                name = n.Name ?? "(unnamed)",
                metadata = n.Metadata.Instance.Name,
                state = n.State.ToString(),
                status = n.CacheStatus.ToString(),
                buildTime = n.BuildTime,
                cacheBytes,
                estimatedOutputBytes = uncachedBytes,
                error = n.State == NodeState.Red ? n.LastError?.ToString() : null
            });
        }

        var clusterNames = new[] { "Primary Cache", "Baked Cache", "8K Previews", "Mixed Resolutions", "Temporary Cache" };
        var clusterIndex = 0;
        foreach (var clusterCaches in allCollections)
        {
            // Cluster labels come from position only; the sixth cluster onward is labelled
            // "CLUSTER 5", "CLUSTER 6" and so on.
            var name = clusterIndex < clusterNames.Length ? clusterNames[clusterIndex] : $"CLUSTER {clusterIndex}";
            clusterIndex++;
            foreach (var (nodeId, collection) in clusterCaches)
            {
                // A cache whose node id no longer matches a node still appears, labelled as a
                // missing node with state "Missing".
                var node = nodes.FirstOrDefault(n => n.Id == nodeId);
                var children = new List<object>();
                foreach (var (port, cache) in collection)
                {
                    var map = cache?.Data;
                    // Caches still in the Requested state count as zero bytes. Otherwise the size
                    // is area times channels times four bytes per float; for example an area of
                    // 4,194,304 with 3 channels gives 50,331,648 bytes. The cast to long comes
                    // before the multiplication so large maps do not overflow int.
                    var bytes = cache?.State != CacheState.Requested && map != null
                        ? (long)map.Resolution.Area * map.NumberOfChannels * sizeof
                        (float)
                        : 0;
                    children.Add(new { port, resolution = map?.Resolution.ToString() ?? "—", channels = map?.NumberOfChannels ?? 0, renderIntent = map?.Info.RenderIntent.ToString() ?? "—", state = cache?.State.ToString() ?? "No data", lastAccess = cache?.LastAccess.ToString("HH:mm:ss") ?? "—", bytes });
                }
                clusters.Add(new { name, nodeId, nodeName = node?.Name ?? $"Missing node ({nodeId})", metadata = node?.Metadata.Instance.Name ?? "—", state = node?.State.ToString() ?? "Missing", buildTime = node?.BuildTime ?? 0, totalBytes = GetCollectionSize(collection), collections = children });
            }
        }

        // Only nodes with a save definition are counted, and their exportables are split into
        // preview and non-preview counts.
        var exportable = nodes.Where(n => n.SaveDefinition != null).ToArray();
        var exportableCount = exportable.Sum(n => n.Exportables.Length);
        var exportableGroupCount = exportable.Sum(n => n.Exportables.Count(x => x.RenderIntent != RenderIntent.Preview));
        var exportablePreviewCount = exportable.Sum(n => n.Exportables.Count(x => x.RenderIntent == RenderIntent.Preview));

        // The process object is disposed at the end of the method after its working set has been
        // read.
        using var process = Process.GetCurrentProcess();
        long gen0 = GC.CollectionCount(0);
        long gen1 = GC.CollectionCount(1);
        long gen2 = GC.CollectionCount(2);
        return new
        {
            capturedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            resolution,
            totals = new
            {
                nodeCount = nodes.Length,
                byteMergedCacheBytes = totalCacheBytes,
                estimatedNodeOutputBytes = totalKnown,
                buildTime = buildTime,
                exportableCount,
                exportableGroupCount,
                exportablePreviewCount,
                nodesRed = nodes.Count(n => n.State == NodeState.Red),
                nodesYellow = nodes.Count(n => n.State == NodeState.Yellow)
            },
            memory = new
            {
                processWorkingSet = process.WorkingSet64,
                managedHeap = GC.GetTotalMemory(false),
                allocatedBytes = GC.GetTotalAllocatedBytes(false),
                generationZero = gen0,
                generationOne = gen1,
                generationTwo = gen2
            },
            nodes = nodeRows,
            clusters
        };
    }

    /// <summary>
    /// Uses the same rule as the per-port sizes in CollectSnapshot, so a cluster total matches the
    /// sum of its port rows.
    /// </summary>
    private static long GetCollectionSize(CacheCollection collection)
        => collection.Values
            .Where(cache => cache?.State != CacheState.Requested)
            .Select(cache => cache?.Data)
            .Where(map => map != null)
            .Sum(map => (long)map!.Resolution.Area * map.NumberOfChannels * sizeof(float));

    /// <summary>
    /// The reply is always an "estimate" message, even when nothing is set for export, so the page
    /// can show the reason rather than waiting.
    /// </summary>
    private Task CalculateEstimateAsync()
    {
        try
        {
            var nodes = GaeaNodes.Exportables;
            if (nodes.Length == 0)
            {
                Send("estimate", new { resolution = _estimateResolution, nodes = Array.Empty<object>(), peak = 0L, total = 0L, releasableBytes = 0L, errorMessage = "Set at least one node for export to calculate a build estimate." });
                return Task.CompletedTask;
            }
            var estimates = NodeScheduler.ScheduleNodes(nodes, new Resolution(_estimateResolution));
            // For each scheduled step, resident bytes are Finish minus Cost; a step with Finish
            // 600 and Cost 200 reports 400 resident. Peak is the largest Finish, and releasable
            // bytes are the last step's running Total.
            Send("estimate", new
            {
                resolution = _estimateResolution,
                nodes = estimates.Select((s, i) => new { index = i + 1, nodeId = s.Target.Id, name = s.Target.Name ?? "(unnamed)", outputBytes = s.Cost, residentBytes = s.Finish - s.Cost, runningBytes = s.Total, peakBytes = s.Finish }).ToArray(),
                peak = estimates.Count > 0 ? estimates.Max(s => s.Finish) : 0L,
                total = estimates.Sum(s => s.Cost),
                releasableBytes = estimates.Count > 0 ? estimates[^1].Total : 0L,
                errorMessage = "Minimum allocation estimate. Releases are optimistic; actual memory demand may be higher."
            });
        }
        catch (Exception ex) { Send("error", new { message = "Estimate failed: " + ex.Message }); }
        return Task.CompletedTask;
    }

    private void NavigateToNode(int id)
    {
        // Unknown ids, and nodes without an element on the canvas, are ignored without telling the
        // page.
        var node = GaeaNodes.All.FirstOrDefault(n => n.Id == id);
        if (node == null) return;
        var nodeElement = ElementHelper.NodeElement(node);
        if (nodeElement == null) return;
        nodeElement.GoToLocation();
        nodeElement.Select();
    }

    private object[] CalculateResolutionComparison()
    {
        var buildable = GaeaNodes.Exportables;
        // Each resolution is scheduled inside its own try, so one failure turns into an error
        // entry for that row while the other rows are still computed.
        return new[] { 2048, 4096, 8192, 16384 }.Select(resolution =>
        {
            try
            {
                if (buildable.Length == 0)
                    return new { resolution, peak = (long)0, total = (long)0, error = "No export nodes selected" };
                var estimates = NodeScheduler.ScheduleNodes(buildable, new Resolution(resolution));
                return new
                {
                    resolution,
                    peak = estimates.Count > 0 ? estimates.Max(x => x.Finish) : 0L,
                    total = estimates.Sum(x => x.Cost),
                    error = (string?)null
                };
            }
            catch (Exception exception)
            {
                return new { resolution, peak = (long)0, total = (long)0, error = exception.Message };
            }
        }).ToArray();
    }
    /// <summary>
    /// Builds the export-estimate section of the JSON report at the current estimate resolution;
    /// when nothing is set for export it returns only the resolution, a message and an empty node
    /// list.
    /// </summary>
    private object GetFullEstimate()
    {
        var nodes = GaeaNodes.Exportables;
        if (nodes.Length == 0)
            return new { resolution = _estimateResolution, errorMessage = "No export nodes selected", nodes = Array.Empty<object>() };
        var estimates = NodeScheduler.ScheduleNodes(nodes, new Resolution(_estimateResolution));
        return new
        {
            resolution = _estimateResolution,
            peak = estimates.Count > 0 ? estimates.Max(x => x.Finish) : 0L,
            total = estimates.Sum(x => x.Cost),
            releasableBytes = estimates.Count > 0 ? estimates[^1].Total : 0L,
            nodes = estimates.Select((x, i) => new { index = i + 1, nodeId = x.Target.Id, name = x.Target.Name, outputBytes = x.Cost, residentBytes = x.Finish - x.Cost, runningBytes = x.Total, peakBytes = x.Finish }).ToArray()
        };
    }

    private void ExportJson()
    {
        if (_lastSnapshot == null) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Export complete Gaea statistics", Filter = "JSON files (*.json)|*.json", FileName = "Gaea-Statistics.json" };
        // Nothing is written when the dialog is cancelled.
        if (dialog.ShowDialog(this) != true) return;
        object estimate;
        // If the estimate throws, the report is still written, with the error message stored in
        // place of the estimate.
        try { estimate = GetFullEstimate(); }
        catch (Exception exception) { estimate = new { errorMessage = exception.Message }; }
        // The statistics come from the last refresh, while the estimate and resolution comparison
        // are calculated at export time, so the two parts can describe different moments.
        var complete = new
        {
            schemaVersion = 2,
            exportedAt = DateTime.Now,
            complete = true,
            statistics = _lastSnapshot,
            exportEstimate = estimate,
            resolutionComparison = CalculateResolutionComparison()
        };
        File.WriteAllText(dialog.FileName, JsonConvert.SerializeObject(complete, Formatting.Indented));
        Send("notice", new { message = "Complete JSON report exported." });
    }

    private void ExportMarkdown(string markdown)
    {
        // The markdown text is built by the page and sent in the command; a blank string writes
        // nothing and sends no notice.
        if (_lastSnapshot == null || string.IsNullOrWhiteSpace(markdown)) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Export Gaea statistics report", Filter = "Markdown files (*.md)|*.md", FileName = "Gaea-Statistics.md" };
        if (dialog.ShowDialog(this) != true) return;
        File.WriteAllText(dialog.FileName, markdown, System.Text.Encoding.UTF8);
        Send("notice", new { message = "Markdown report exported." });
    }

    private void Send(string type, object data)
    {
        // Every message to the page passes through here, so no posts are made before the page is
        // ready, after closing or once the fallback is shown.
        if (!_ready || _closing || _fallbackShown) return;
        // Messages are wrapped as an object with type and data, which the page uses to dispatch
        // them.
        try { Browser.CoreWebView2?.PostWebMessageAsJson(JsonConvert.SerializeObject(new { type, data })); }
        catch (Exception exception) { Serilog.Log.Warning(exception, "Could not send message to Statistics WebView2"); _ready = false; }
    }
}
