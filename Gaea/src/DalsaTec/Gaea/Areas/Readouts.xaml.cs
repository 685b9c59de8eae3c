/*
 * Renders a text readout of project, selection or process memory statistics into two parallel text
 * blocks, `headers` for labels and `currentNode` for values. Graph-change and build events are
 * posted to the dispatcher and funnelled into `RequestRefresh`, which restarts a 120 ms background
 * timer so a burst of events collapses into one `RenderReadout`. `RenderReadout` clears both
 * blocks and picks a renderer by selection count, or the memory view while `_showMemory` is set.
 * Event handlers are added on `Loaded` and removed on `Unloaded`, guarded by `_subscribed`. Every
 * renderer writes through `Section`, `Add` and `AddNote`, which append one run to each block and
 * then a shared line break.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Humanizer;
using Serilog;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Services;
using DalsaTec.Gaea.Services.EngineAccessors;
using DalsaTec.Gaea.Utilities;

namespace DalsaTec.Gaea.Areas
{
    /// <summary>
    /// Interaction logic for Readouts.xaml
    /// </summary>
    public partial class Readouts : Area
    {
        /// <summary>
        /// Coalesces rapid graph, graph-layout and build events into one UI update.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;

        /// <summary>
        /// Indicates the readout has subscribed to graph events
        /// </summary>
        private bool _subscribed;

        /// <summary>
        /// Indicates whether the readout showing information on memory usage
        /// </summary>
        private bool _showMemory = false;
        /// <summary>
        /// The last height map whose extremes were measured; with `_hasMeasurement` it lets
        /// `ReadOut_SingleNode` skip rescanning the same map on each refresh, and
        /// `OnBuildCompleted` clears both when the selected node rebuilds.
        /// </summary>
        private Map _measuredMap;
        private bool _hasMeasurement;
        /// <summary>
        /// Extremes of `_measuredMap` in map units, converted to metres only when formatted by
        /// `Height`.
        /// </summary>
        private float _measuredMin;
        private float _measuredMax;

        public Readouts()
        {
            InitializeComponent();

            // Ticks run on this control's dispatcher at Background priority; `RefreshTimer_Tick`
            // stops the timer, so each start yields at most one render.
            _refreshTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {                
                Interval = TimeSpan.FromMilliseconds(120)
            };
            _refreshTimer.Tick += RefreshTimer_Tick;

            // Subscriptions follow `Loaded` and `Unloaded` so the handlers exist only while the
            // control is in the visual tree.
            Loaded += Readouts_Loaded;
            Unloaded += Readouts_Unloaded;
            IsVisibleChanged += Readouts_IsVisibleChanged;
            PreviewMouseWheel += Readouts_PreviewMouseWheel;
        }

        /// <summary>
        /// Handles the readout control being loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Readouts_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribe the data from events only occurs once
            if (!_subscribed)
            {
                // The `_subscribed` guard keeps a repeated `Loaded` from attaching handlers twice,
                // which would double every refresh request.
                NodeAccessor.AfterNodeChanged += G_AfterNodeChanged;
                Build.BuildFinished += Build_BuildFinished;
                Build.AncestorBuildFinished += Build_AncestorBuildFinished;

                _subscribed = true;
            }            
            // Runs on every load, which also leaves the memory view.
            RefreshNodeStats();
        }

        /// <summary>
        /// Handles the control being unloaded from the visual tree
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Readouts_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cancels a pending tick so nothing renders after unloading.
            _refreshTimer.Stop();

            if (!_subscribed)
                return;

            NodeAccessor.AfterNodeChanged -= G_AfterNodeChanged;
            Build.BuildFinished -= Build_BuildFinished;
            Build.AncestorBuildFinished -= Build_AncestorBuildFinished;

            _subscribed = false;
        }

        /// <summary>
        /// Handles increasing or decreasing the text size on the readouts
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Readouts_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only Ctrl+wheel resizes; a plain wheel passes through untouched.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return;

            // One point per notch regardless of the size of `Delta`; for example 11 becomes 12,
            // and the clamp keeps the result within 9..24, so further scrolling at 24 stays at 24.
            double delta = e.Delta > 0 ? 1 : -1;

            double newSize = Math.Clamp(currentNode.FontSize + delta, 9, 24);

            // Both blocks get the same size and line height so labels stay level with values; a
            // size of 12 gives a line height of 18.
            headers.FontSize = newSize;
            currentNode.FontSize = newSize;
            headers.LineHeight = newSize * 1.5;
            currentNode.LineHeight = newSize * 1.5;

            // Handling the tunnelled event keeps the wheel from also reaching the bubbling
            // `MouseWheel` handlers.
            e.Handled = true;
        }

        /// <summary>
        /// Handles hiding or showing the readout 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Readouts_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A control that becomes visible rebuilds its stats view, because `RequestRefresh`
            // ignored events while it was hidden.
            if (IsVisible)
            {
                RefreshNodeStats();
                return;
            }

            // Hidden: drop any pending render.
            _refreshTimer.Stop();
        }

        /// <summary>
        ///  Indicates a node build has finished with state updated
        /// </summary>
        /// <param name="node"></param>
        /// <param name="result"></param>
        /// <param name="context"></param>
        private void Build_BuildFinished(Node node, BuildResult result, BuildContext context)
        {
            // Both build events share one path through `OnBuildCompleted`.
            OnBuildCompleted(node, result);
        }

        /// <summary>
        /// Event handler indicates a build has been finished with a nodes ancestors and state updated
        /// </summary>
        /// <param name="node">The node for which build finished</param>
        /// <param name="result"></param>
        /// <param name="context"></param>
        private void Build_AncestorBuildFinished(Node node, BuildResult result, BuildContext context)
        {
            OnBuildCompleted(node, result);
        }

        /// <summary>
        /// Event handler for when a build has completed, updates the build exec time
        /// </summary>
        /// <param name="node"></param>
        /// <param name="result"></param>
        private void OnBuildCompleted(Node node, BuildResult result)
        {
            // Skipped builds do not change the readout
            if (result == BuildResult.Skipped)
                return;

            // Posting to the control's dispatcher means the measurement fields and the timer are
            // only touched on the UI thread, whichever thread raised the event.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // Only a rebuild of the selected node invalidates the stored height extremes,
                // forcing a rescan even if the same `Map` instance is handed back with new
                // contents.
                if (node == GraphRuntime.SelectedNode)
                {
                    _hasMeasurement = false;
                    _measuredMap = null;
                }
                RequestRefresh();
            });
        }

        /// <summary>
        /// Refreshes after the graph has changed
        /// </summary>
        private void G_AfterNodeChanged(Node sender)
        {
            // Same dispatcher hop as the build events, ending in the debounced refresh.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, RequestRefresh);
        }

        private void RequestRefresh()
        {
            // Unloaded or hidden controls ignore requests; `Loaded` and `IsVisibleChanged` refresh
            // them later.
            if (!IsLoaded || !IsVisible)
                return;

            // Stop then start restarts the interval: events arriving 50 ms apart keep postponing
            // the render until 120 ms pass quietly.
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer one-shot.
            _refreshTimer.Stop();
            RenderReadout();
        }

        /// <summary>
        /// Shows the readouts
        /// </summary>
        internal void RefreshNodeStats()
        {
            // Switches back from the memory view to selection stats.
            _showMemory = false;
            RequestRefresh();
        }

        private void RenderReadout()
        {
            // Checked again because the control may be hidden or unloaded between the timer start
            // and the tick, and `ReadOut_Memory` calls this directly.
            if (!IsLoaded || !IsVisible)
                return;

            headers.Inlines.Clear();
            currentNode.Inlines.Clear();

            try
            {
                // The memory view overrides any selection while `_showMemory` is set.
                if (_showMemory)
                {
                    RenderMemory();
                    return;
                }

                // A count of zero falls to `ReadOut_None`; the multiple case reads
                // `Selection.Nodes` rather than `All`, and `ReadOut_MultipleNodes` handles an
                // empty result.
                switch (O.Graph.Selection.All.Count)
                {
                    case > 1:
                        ReadOut_MultipleNodes();
                        break;

                    case 1:
                        ReadOut_SingleNode();
                        break;

                    default:
                        ReadOut_None();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure replaces the partly written readout with one error row, clearing
                // both blocks so rows stay paired.
                Log.Fatal(ex.Message);
                Log.Fatal(ex.ToString());
                headers.Inlines.Clear();
                currentNode.Inlines.Clear();
                Add("Error", "Readout unavailable", ErrorBrush);
            }
        }

        /// <summary>
        /// Shows memory usage
        /// </summary>
        internal void ReadOut_Memory()
        {
            // Renders at once, bypassing the debounce; later events still render the memory view
            // until `RefreshNodeStats` clears the flag.
            _showMemory = true;
            _refreshTimer.Stop();
            RenderReadout();
        }

        private void RenderMemory()
        {
            Section("MEMORY");
            // The `Process` object is disposed right after reading its working set.
            using (var process = Process.GetCurrentProcess())
            {
                Add("Process", Size(process.WorkingSet64));
            }
            // `false` reads the heap size without forcing a collection first.
            Add("Managed Heap", Size(GC.GetTotalMemory(false)));

            Section("GAEA POOLS");
            Add("Rented", Size(GaeaUnsafeMemory.Rented));
            Add("Pooled", Size(GaeaUnsafeMemory.Pooled));
            Add("Dead", Size(GaeaUnsafeMemory.Leaked));

            Section("ALLOCATIONS");
            // A running total since process start, hence the note beneath it.
            Add("GC Allocated", Size(GC.GetTotalAllocatedBytes()));
            AddNote("Cumulative allocations, not current RAM");
        }

        /// <summary>
        /// Renders a readout with no nodes selected
        /// </summary>
        private void ReadOut_None()
        {
            // Without a filter every graph node counts; with one, only explorer tree entries
            // matching the criteria.
            var nodes = GraphRuntime.All;
            var filtered = O.Explorer.FilterCriteria != FilterCriteria.None;
            if (filtered)
            {
                nodes = [.. O.Explorer.TreeNodes
                    .Where(x => x.MatchesCriteria)
                    .Select(x => x.Node.Node)];
            }

            var resolution = GraphRuntime.Terrain.Sizing.Resolution;
            // Only nodes with a save definition contribute exports, split by render intent; three
            // saved exportables, two non-colour and one colour, show as "3 (2 Height, 1 Color)".
            var savedNodes = nodes.Where(x => x.SaveDefinition != null).ToArray();
            var exports = savedNodes.Sum(x => x.Exportables.Count(e => e.RenderIntent != RenderIntent.Color));
            var colorExports = savedNodes.Sum(x => x.Exportables.Count(e => e.RenderIntent == RenderIntent.Color));

            Section(filtered ? $"PROJECT · {O.Explorer.FilterCriteria.Humanize()}" : "PROJECT");
            Add("Nodes", $"{nodes.Length:N0}");
            Add("Resolution", $"{resolution:N0} × {resolution:N0}");
            Add("Exports", $"{exports + colorExports:N0} ({exports} Height, {colorExports} Color)");

            Section("BUILD");
            // Only `Successful` nodes count as built.
            Add("Built", $"{nodes.Count(n => n.State == NodeState.Successful):N0} / {nodes.Length:N0}");
            Add("Errors", $"{nodes.Count(n => n.State == NodeState.Errored):N0}",
                nodes.Any(n => n.State == NodeState.Errored) ? ErrorBrush : null);

            Section("MEMORY");
            Add("Cache", Size(nodes.Sum(n => GraphRuntime.Cache(n.Id))));
            // Estimates each node's work size at the current terrain resolution and sums them.
            Add("Est. Data Size", Size(nodes.Sum(n => Memory.GetWorkSize(n, Numerics.GetSize(resolution), true))));
        }

        /// <summary>
        /// Renders the readout when a single node is selected
        /// </summary>
        private void ReadOut_SingleNode()
        {
            // With a count of one the selected node can still be null, so this falls back to the
            // project view.
            var node = GraphRuntime.SelectedNode;
            if (node is null)
            {
                ReadOut_None();
                return;
            }
            Section(node.Name?.ToUpperInvariant() ?? "NODE");
            Add("ID / Type", $"{node.Id} · {node.Metadata.Instance.Name}");
            // The cache status is shown only for nodes whose state override is None.
            Add("State", node.StateOverride == StateOverride.None ? $"{node.State} · {node.CacheStatus}" : node.State.ToString(),
                node.State == NodeState.Errored ? ErrorBrush : null);

            Section("PERFORMANCE");
            Add("Build Time", Duration(node.BuildTime));
            Add("Cache", Size(GraphRuntime.Cache(node.Id)));

            // Errored nodes stop after the error text, showing no outputs or heights.
            if (node.State == NodeState.Errored)
            {
                Section("ERROR");
                AddNote(node.LastError?.ToString() ?? "Unknown build error", ErrorBrush);
                return;
            }

            Section("OUTPUTS");
            var any = false;
            Map heightChannel = null;
            foreach (var output in node.Outs)
            {
                // Outputs with no cached data are skipped; if none have data, a note says so.
                var data = GraphRuntime.GetCache(node.Id, output.Name)?.Data;
                if (data is null)
                    continue;
                any = true;
                Add(output.DisplayName ?? output.Name,
                    $"{data.Resolution} · {data.NumberOfChannels}ch · {data.Info.RenderIntent.Humanize()}");
                // Heights come from the first primary output with exactly one channel.
                if (heightChannel is null && output.IsPrimary() && data.NumberOfChannels == 1)
                    heightChannel = data;
            }

            if (!any)
                AddNote("No cached outputs");

            if (heightChannel is not null)
            {
                // Rescans only when the map instance differs from the last one measured or the
                // measurement was invalidated.
                if (!_hasMeasurement || heightChannel != _measuredMap)
                {
                    Algorithms.MinAndMax(heightChannel, out _measuredMax, out _measuredMin);
                    _measuredMap = heightChannel;
                    _hasMeasurement = true;
                }

                Section("HEIGHT");
                Add("Min", Height(_measuredMin));
                Add("Max", Height(_measuredMax));
                // With a min of 0.2 and a max of 0.7 the range shows 0.5000.
                Add("Range", Height(_measuredMax - _measuredMin));
            }

            if (node.RecoveredData.NotEmpty())
            {
                Section("Recovery Data");
                AddNote(node.RecoveredData.ToString());
            }
        }

        /// <summary>
        /// Renders the readout when more than one node is selected
        /// </summary>
        private void ReadOut_MultipleNodes()
        {
            // With no nodes, only the count row appears.
            var nodes = O.Graph.Selection.Nodes.Select(x => x.Node).ToArray();
            Section("SELECTION");
            Add("Nodes", $"{nodes.Length:N0} selected");
            if (nodes.Length == 0)
                return;

            // "Common State" appears only when every selected node shares one state.
            if (nodes.All(n => n.State == nodes[0].State))
                Add("Common State", nodes[0].State.ToString());

            Section("BUILD");
            Add("Built", $"{nodes.Count(n => n.State == NodeState.Successful):N0}");
            Add("Errors", $"{nodes.Count(n => n.State == NodeState.Errored):N0}",
                nodes.Any(n => n.State == NodeState.Errored) ? ErrorBrush : null);
            // Everything neither successful nor errored, so the three build rows add up to the
            // selection size.
            Add("Other States", $"{nodes.Count(n => n.State != NodeState.Successful && n.State != NodeState.Errored):N0}");
            // Sums per-node build times; this is not wall-clock time.
            Add("Node Time", Duration(nodes.Sum(n => n.BuildTime)));

            Section("CACHE");
            // A node with an entry in `AllCaches` counts as cached even if that entry is null,
            // adding no entries; its size is summed either way.
            var caches = GraphRuntime.AllCaches();
            var cacheEntries = 0;
            var cachedNodes = 0;
            long size = 0;
            foreach (var n in nodes)
            {
                if (caches.TryGetValue(n.Id, out var cache))
                {
                    cachedNodes++;
                    cacheEntries += cache?.Count ?? 0;
                }
                size += GraphRuntime.Cache(n.Id);
            }
            Add("Cached Nodes", $"{cachedNodes:N0}");
            Add("Entries", $"{cacheEntries:N0}");
            Add("Total Size", Size(size));
        }

        /// <summary>
        /// Each access creates a new brush from the hex string.
        /// </summary>
        private static Brush LabelBrush => "#8C9497".SolidBrush();
        private static Brush HeadingBrush => "#CDD7DB".SolidBrush();
        private static Brush ErrorBrush => "#E36E5E".SolidBrush();

        private void Section(string title)
        {
            // Every section but the first starts with a blank row.
            if (headers.Inlines.Count > 0)
                AddLineBreak();
            headers.Inlines.Add(new Run(title) { Foreground = HeadingBrush, FontWeight = FontWeights.SemiBold });
            // A bold non-breaking space fills the value column's row beside the title.
            currentNode.Inlines.Add(new Run("\u00A0") { FontWeight = FontWeights.SemiBold });
            AddLineBreak();
        }

        private void Add(string label, string value, Brush brush = null)
        {
            headers.Inlines.Add(new Run(label) { Foreground = LabelBrush });
            // A null value shows as a dash, in monospaced Consolas so digits line up.
            currentNode.Inlines.Add(new Run(value ?? "—")
            {
                Foreground = brush ?? HeadingBrush,
                FontFamily = new FontFamily("Consolas")
            });
            AddLineBreak();
        }

        private void AddNote(string message, Brush brush = null)
        {
            // A space fills the label column so the note sits on the value side.
            headers.Inlines.Add(new Run(" "));
            currentNode.Inlines.Add(new Run(message) { Foreground = brush ?? LabelBrush });
            AddLineBreak();
        }

        private void AddLineBreak()
        {
            headers.Inlines.Add(new LineBreak());
            currentNode.Inlines.Add(new LineBreak());
        }

        /// <summary>
        /// Humanizer byte formatting; for example, 1536 bytes reads as 1.5 KB.
        /// </summary>
        private static string Size(long bytes) => bytes.Bytes().Humanize();

        /// <summary>
        /// NaN, infinite or negative input gives a dash; 0.456 gives "0.46 ms", 250.4 gives "250.4
        /// ms", 1500 gives "1.5 s", and 125000 gives "2m 05s" (integer minutes plus the remainder
        /// 5000 ms as seconds).
        /// </summary>
        private static string Duration(double milliseconds)
        {
            if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds < 0)
                return "—";
            if (milliseconds < 1)
                return $"{milliseconds:0.##} ms";
            if (milliseconds < 1000)
                return $"{milliseconds:0.#} ms";
            if (milliseconds < 60000)
                return $"{milliseconds / 1000:0.##} s";
            return $"{(int)(milliseconds / 60000)}m {(milliseconds % 60000) / 1000:00.#}s";
        }

        private static string Height(float value)
        {
            // Shows the raw value and its metre equivalent; 0.5 with a terrain height of 2000
            // reads "0.5000 / 1,000.0 m" in an English culture.
            return $"{value:0.0000} / {value * GraphRuntime.Terrain.Height:N1} m";
        }
    }
}
