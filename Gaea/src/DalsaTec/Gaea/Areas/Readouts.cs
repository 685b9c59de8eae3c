/*
 * Builds a readout table that is redrawn whenever the node graph, the selection or a build
 * changes, and shows project, single-node, multi-node or memory figures. Engine events are queued
 * onto the panel's dispatcher and funnelled into a short one-shot timer, so a burst of events
 * causes only one redraw. RenderReadout clears the row group, picks a view from the memory flag
 * and the selection count, and fills rows through Section, Add and AddNote. Height min and max for
 * the selected node's primary output are kept in fields and measured again only when the map
 * instance changes or a build finishes.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using global::Humanizer;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;
using AppGlobals = DalsaTec.Gaea.O;

#endregion

namespace DalsaTec.Gaea.Areas;

public partial class Readouts : Area
{
    #region Class Fields

    /// <summary>
    /// The brushes are frozen and static, so they are immutable and shared by every panel instance.
    /// </summary>
    private static readonly Brush LabelBrush = CreateBrush(140, 148, 151);
    private static readonly Brush HeadingBrush = CreateBrush(205, 215, 219);
    private static readonly Brush ErrorBrush = CreateBrush(227, 110, 94);
    private const double DefaultFontSize = 13;
    private const double MinFontSize = 9;
    private const double MaxFontSize = 24;

    /// <summary>
    /// Background-priority timer that restarts on each request and stops on its first tick, so it
    /// acts as a 120 ms debounce.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;

    /// <summary>
    /// Guards against attaching the engine handlers twice when Loaded fires again after an
    /// Unloaded.
    /// </summary>
    private bool _subscribed;
    private bool _showMemory;
    /// <summary>
    /// Map whose height range is held in _measuredMin and _measuredMax, compared by reference and
    /// not by content.
    /// </summary>
    private Map _measuredMap;
    private bool _hasMeasurement;
    private float _measuredMin;
    private float _measuredMax;

    #endregion

    #region Constructors

    public Readouts()
    {
        InitializeComponent();

        _refreshTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(120) };
        _refreshTimer.Tick += RefreshTimer_Tick;

        Loaded += Readouts_Loaded;
        Unloaded += Readouts_Unloaded;
        IsVisibleChanged += Readouts_IsVisibleChanged;
        PreviewMouseWheel += Readouts_PreviewMouseWheel;
        ReadoutViewer.SizeChanged += (_, _) => UpdateColumnWidth();
        ReadoutViewer.Loaded += (_, _) => UpdateColumnWidth();

        // Sets the 13 pt base size before the first render and sizes the columns if the viewer
        // already has a width.
        UpdateTypography(DefaultFontSize);
    }

    #endregion Constructors

    #region Event Handlers

    private void Readouts_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, for example after re-parenting, so the handlers are
        // attached only when the flag is clear.
        if (!_subscribed)
        {
            G.AfterNodeChanged += G_AfterNodeChanged;
            BuildNotifier.NodeFinished += Build_BuildFinished;
            _subscribed = true;
        }

        // The cached height range is dropped so a reloaded panel measures again instead of showing
        // figures from before it was unloaded.
        _hasMeasurement = false;
        _measuredMap = null;
        RefreshNodeStats();
    }

    private void Readouts_Unloaded(object sender, RoutedEventArgs e)
    {
        _refreshTimer.Stop();

        // Detaches the handlers so engine events stop queuing work for an unloaded panel; Loaded
        // attaches them again.
        if (_subscribed)
        {
            G.AfterNodeChanged -= G_AfterNodeChanged;
            BuildNotifier.NodeFinished -= Build_BuildFinished;
            _subscribed = false;
        }

        _hasMeasurement = false;
        _measuredMap = null;
    }

    private void Readouts_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            RefreshNodeStats();
        }
        else
        {
            // Hidden panels stop their pending redraw; becoming visible again requests a fresh
            // one.
            _refreshTimer.Stop();
        }
    }

    private void Readouts_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Control + wheel changes the text size; other wheel input scrolls as usual.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
        {
            return;
        }

        // Only the sign of Delta is used, so one notch changes the size by one point whatever its
        // magnitude; for example, 24 plus one stays clamped at 24.
        double step = e.Delta > 0 ? 1 : -1;
        double size = Math.Clamp(ReadoutDocument.FontSize + step, MinFontSize, MaxFontSize);
        UpdateTypography(size);
        // Marking the event handled stops the viewer from also scrolling on a Ctrl+wheel.
        e.Handled = true;
    }

    private void UpdateTypography(double size)
    {
        ReadoutDocument.FontSize = size;
        // Line height follows the font at 1.5 times its size, so 13 pt gives 19.5; the cells use
        // BlockLineHeight, so this value applies to every row.
        ReadoutDocument.LineHeight = size * 1.5;
        UpdateColumnWidth();
    }

    private void UpdateColumnWidth()
    {
        double available = ReadoutViewer.ActualWidth;
        // Before layout, ActualWidth is 0 and cannot be split; the SizeChanged or Loaded handler
        // calls this again once a width exists.
        if (available <= 0 || double.IsInfinity(available) || double.IsNaN(available))
        {
            return;
        }

        Thickness padding = ReadoutDocument.PagePadding;
        available -= padding.Left + padding.Right + 4;
        available = Math.Max(available, 40);

        // The label column gets twelve font sizes but never more than 42 percent. For example, 400
        // wide with 10 of page padding leaves 386, and the label is min(156, 162.1) = 156 at 13
        // pt, so the value column is 230.
        double labelWidth = Math.Min(ReadoutDocument.FontSize * 12, available * 0.42);
        double valueWidth = available - labelWidth;
        ReadoutTable.Columns[0].Width = new GridLength(labelWidth);
        ReadoutTable.Columns[1].Width = new GridLength(valueWidth);
    }

    private void Build_BuildFinished(Node node, BuildResult result, BuildContext context) => OnBuildCompleted(node, result);

    private void Build_AncestorBuildFinished(Node node, BuildResult result, BuildContext context) => OnBuildCompleted(node, result);

    private void OnBuildCompleted(Node node, BuildResult result)
    {
        // A cancelled build changes no output, so the readout is left as it is.
        if (result == BuildResult.Cancelled)
        {
            return;
        }

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Only the selected node's measurement can be stale, because the height range is kept
            // for the selection alone.
            if (node == EngineFacade.Selected)
            {
                _hasMeasurement = false;
                _measuredMap = null;
            }

            RequestRefresh();
        });
    }

    private void G_AfterNodeChanged(Node sender)
    {
        // The refresh is queued at Background priority, so it runs after the current graph update
        // has finished on the dispatcher.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, RequestRefresh);
    }

    private void RequestRefresh()
    {
        // Hidden or unloaded panels skip the work; becoming visible or loaded requests a refresh
        // anyway.
        if (!IsLoaded || !IsVisible)
        {
            return;
        }

        // Coalesce same-turn graph, selection, and build events before walking
        // node collections and caches.
        _refreshTimer.Stop();
        // Stop followed by Start resets the interval, so the render happens 120 ms after the last
        // request in a burst.
        _refreshTimer.Start();
    }

    private void RefreshTimer_Tick(object sender, EventArgs e)
    {
        // Stopping first makes the tick one-shot; otherwise the table would be rebuilt every 120
        // ms.
        _refreshTimer.Stop();
        RenderReadout();
    }

    #endregion

    #region Methods

    internal void RefreshNodeStats()
    {
        // Any normal refresh request leaves the memory view; the memory view persists only until
        // this method is called.
        _showMemory = false;
        RequestRefresh();
    }

    private void RenderReadout()
    {
        if (!IsLoaded || !IsVisible)
        {
            return;
        }

        // Rows are rebuilt from scratch on every render, and Section uses the row count to decide
        // whether to add a top gap.
        ReadoutRows.Rows.Clear();

        try
        {
            if (_showMemory)
            {
                RenderMemory();
            }
            else
            {
                // Zero selected gives project totals, one gives node detail, and two or more give
                // combined figures.
                switch (AppGlobals.Graph.Selection.All.Count)
                {
                    case 0:
                        ReadOut_None();
                        break;

                    case 1:
                        ReadOut_SingleNode();
                        break;

                    default:
                        ReadOut_MultipleNodes();
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex.Message);
            Log.Fatal(StringExtensions.Sanitize(ex.ToString()));
            // Rows written before the exception are removed, so the table holds only the error row
            // and never a half-drawn readout.
            ReadoutRows.Rows.Clear();
            Add("Error", "Readout unavailable", ErrorBrush);
        }
    }

    internal void ReadOut_Memory()
    {
        // The memory view renders at once instead of through the timer, and later event-driven
        // refreshes keep showing memory while the flag stays set.
        _showMemory = true;
        _refreshTimer.Stop();
        RenderReadout();
    }

    private void RenderMemory()
    {
        Section("MEMORY");
        using (Process process = Process.GetCurrentProcess())
        {
            // The Process object is disposed straight after its working set is read.
            Add("Process", Size(process.WorkingSet64));
        }

        // Passing false reads the heap size without forcing a collection, so the figure can
        // include garbage not yet collected.
        Add("Managed Heap", Size(GC.GetTotalMemory(false)));

        Section("GAEA POOLS");
        Add("Rented", Size((long)PoolManager.TotalRentedBytes));
        Add("Pooled", Size((long)PoolManager.TotalPooledBytes));
        Add("Dead", Size((long)PoolManager.TotalDeadBytes));

        Section("ALLOCATIONS");
        Add("GC Allocated", Size(GC.GetTotalAllocatedBytes(false)));
        AddNote("Cumulative allocations, not current RAM");
    }

    private void ReadOut_None()
    {
        IEnumerable<Node> nodes = G.Nodes;
        bool filtered = AppGlobals.Explorer.FilterCriteria != FilterCriteria.None;
        // With a filter active, totals cover only the explorer tree nodes that match it, and the
        // section heading names the filter.
        if (filtered)
        {
            nodes = AppGlobals.Explorer.TreeNodes
                .Where(x => x.MatchesCriteria)
                .Select(x => x.Node.Node);
        }

        Node[] graphNodes = nodes.ToArray();
        int currentResolution = EngineFacade.BuildDefinition.Sizing.Resolution;
        // Only nodes with a save definition count as export sources; their exportables are split
        // into color and all other render intents.
        Node[] savable = graphNodes.Where(x => x.SaveDefinition is not null).ToArray();
        int heightExports = savable.Sum(x => x.Exportables.Count(e => e.RenderIntent != RenderIntent.Color));
        int colorExports = savable.Sum(x => x.Exportables.Count(e => e.RenderIntent == RenderIntent.Color));

        Section(filtered ? $"PROJECT · {AppGlobals.Explorer.FilterCriteria.Humanize()}" : "PROJECT");
        Add("Nodes", graphNodes.Length.ToString("N0"));
        Add("Resolution", $"{currentResolution:N0} × {currentResolution:N0}");
        Add("Exports", $"{heightExports + colorExports:N0} ({heightExports} Height, {colorExports} Color)");

        Section("BUILD");
        Add("Built", $"{graphNodes.Count(n => n.State == NodeState.Completed):N0} / {graphNodes.Length:N0}");
        int errorCount = graphNodes.Count(n => n.State == NodeState.Error);
        Add("Errors", errorCount.ToString("N0"), graphNodes.Any(n => n.State == NodeState.Error) ? ErrorBrush : null);

        Section("MEMORY");
        Add("Cache", Size(graphNodes.Sum(n => EngineFacade.CacheSizeEstimation(n.Id))));
        // Estimated data size is the export cost at the current resolution, summed over the listed
        // nodes.
        Add("Est. Data Size", Size(graphNodes.Sum(n => n.EstimateRenderCost(currentResolution.ToRes(), true))));
    }

    private void ReadOut_SingleNode()
    {
        Node single = EngineFacade.Selected;
        if (single is null)
        {
            // The selection count can be one while no node is reported as selected, so the project
            // view is shown instead.
            ReadOut_None();
            return;
        }

        Section(single.Name?.ToUpperInvariant() ?? "NODE");
        Add("ID / Type", $"{single.Id} · {single.Metadata.Instance.Name}");
        // Baked nodes show their cache status next to their state.
        Add("State", single.StateOverride == StateOverride.Baked ? $"{single.State} · {single.CacheStatus}" : single.State.ToString(), single.State == NodeState.Error ? ErrorBrush : null);

        Section("PERFORMANCE");
        Add("Build Time", Duration(single.BuildTime));
        Add("Cache", Size(EngineFacade.CacheSizeEstimation(single.Id)));

        if (single.State == NodeState.Error)
        {
            Section("ERROR");
            AddNote(single.LastError?.ToString() ?? "Unknown build error", ErrorBrush);
            // An errored node shows only its error text, with no outputs or height rows.
            return;
        }

        Section("OUTPUTS");
        bool hasOutputs = false;
        Map measurementMap = null;
        foreach (Port port in single.Outs)
        {
            // Ports with no cached data are skipped, so only built outputs are listed.
            Map map = EngineFacade.GetCache(single.Id, port.Name)?.Data;
            if (map is null)
            {
                continue;
            }

            hasOutputs = true;
            Add(port.DisplayName ?? port.Name, $"{map.Resolution} · {map.NumberOfChannels}ch · {map.Info.RenderIntent.Humanize()}");
            // Holds the first single-channel output on a primary port; the null from a
            // non-matching port leaves it open for later ports.
            measurementMap ??= port.IsPrimary() && map.NumberOfChannels == 1 ? map : null;
        }

        if (!hasOutputs)
        {
            AddNote("No cached outputs");
        }

        if (measurementMap is not null)
        {
            // Min and max are measured again only for a new map instance, so repeated refreshes of
            // the same output skip scanning it.
            if (!_hasMeasurement || !ReferenceEquals(measurementMap, _measuredMap))
            {
                MapFlip.GetExtents(measurementMap, out _measuredMax, out _measuredMin);
                _measuredMap = measurementMap;
                _hasMeasurement = true;
            }

            Section("HEIGHT");
            Add("Min", Height(_measuredMin));
            Add("Max", Height(_measuredMax));
            Add("Range", Height(_measuredMax - _measuredMin));
        }

        if (WPF.NotEmpty(single.RecoveredData))
        {
            Section("RECOVERY DATA");
            AddNote(RecoveryText.GetTelemetryFriendlyName(single.RecoveredData));
        }
    }

    private void ReadOut_MultipleNodes()
    {
        // Uses the selection's node list, which can hold fewer entries than the count used to
        // choose this view; with none, only the count row is shown.
        Node[] nodes = AppGlobals.Graph.Selection.Nodes.Select(x => x.Node).ToArray();
        Section("SELECTION");
        Add("Nodes", $"{nodes.Length:N0} selected");

        if (nodes.Length == 0)
        {
            return;
        }

        // The common state row appears only when every node's state equals the first one's.
        if (nodes.All(n => n.State == nodes[0].State))
        {
            Add("Common State", nodes[0].State.ToString());
        }

        Section("BUILD");
        Add("Built", nodes.Count(n => n.State == NodeState.Completed).ToString("N0"));
        int errorCount = nodes.Count(n => n.State == NodeState.Error);
        Add("Errors", errorCount.ToString("N0"), nodes.Any(n => n.State == NodeState.Error) ? ErrorBrush : null);
        Add("Other States", nodes.Count(n => n.State != NodeState.Completed && n.State != NodeState.Error).ToString("N0"));
        Add("Node Time", Duration(nodes.Sum(n => n.BuildTime)));

        Section("CACHE");
        Dictionary<int, CacheCollection> clusters = EngineFacade.GetCaches();
        int entryCount = 0;
        int cachedNodes = 0;
        long size = 0;
        foreach (Node node in nodes)
        {
            // A node counts as cached if it has a key in the cache dictionary, even when its
            // collection is null and adds no entries.
            if (clusters.TryGetValue(node.Id, out CacheCollection collection))
            {
                cachedNodes++;
                entryCount += collection?.Count ?? 0;
            }

            // Size estimation runs for every selected node, including nodes without a cache entry.
            size += EngineFacade.CacheSizeEstimation(node.Id);
        }

        Add("Cached Nodes", cachedNodes.ToString("N0"));
        Add("Entries", entryCount.ToString("N0"));
        Add("Total Size", Size(size));
    }

    private void Section(string title)
    {
        // The first section gets no top gap, and later ones are spaced by 0.85 of the font size,
        // which is 11.05 at 13 pt.
        double gap = ReadoutRows.Rows.Count == 0 ? 0 : ReadoutDocument.FontSize * 0.85;
        TableRow row = new();
        row.Cells.Add(CreateCell(title, HeadingBrush, TextAlignment.Right, new Thickness(0, gap, 12, 0), FontWeights.SemiBold));
        row.Cells.Add(new TableCell());
        ReadoutRows.Rows.Add(row);
    }

    private void Add(string label, string value, Brush brush = null)
    {
        TableRow row = new();
        row.Cells.Add(CreateCell(label, LabelBrush, TextAlignment.Right, new Thickness(0, 0, 12, 0)));
        // A null value is shown as "-", and a value with no brush uses the heading color.
        row.Cells.Add(CreateCell(value ?? "-", brush ?? HeadingBrush, TextAlignment.Left, new Thickness(0)));
        ReadoutRows.Rows.Add(row);
    }

    private void AddNote(string message, Brush brush = null)
    {
        TableRow row = new();
        // A note leaves the label column empty, so its text lines up with the values.
        row.Cells.Add(new TableCell());
        row.Cells.Add(CreateCell(message, brush ?? LabelBrush, TextAlignment.Left, new Thickness(0)));
        ReadoutRows.Rows.Add(row);
    }

    private static TableCell CreateCell(string text, Brush foreground, TextAlignment alignment, Thickness padding, FontWeight? weight = null)
    {
        Paragraph paragraph = new(new Run(text ?? string.Empty))
        {
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            Foreground = foreground,
            TextAlignment = alignment,
            FontWeight = weight ?? FontWeights.Normal,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };

        return new TableCell(paragraph) { Padding = padding };
    }

    private static Brush CreateBrush(byte r, byte g, byte b)
    {
        SolidColorBrush brush = new(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Humanizer formats the byte count with a unit, so 1536 bytes reads as 1.5 KB.
    /// </summary>
    private static string Size(long bytes) => bytes.Bytes().Humanize();

    private static string Duration(double milliseconds)
    {
        // NaN, infinite and negative times are shown as "-" instead of a number.
        if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds < 0)
        {
            return "-";
        }

        if (milliseconds < 1.0)
        {
            return $"{milliseconds:0.##} ms";
        }

        if (milliseconds < 1000)
        {
            return $"{milliseconds:0.#} ms";
        }

        if (milliseconds < 60000)
        {
            return $"{milliseconds / 1000:0.##} s";
        }

        // Times of one minute or more are shown as whole minutes plus seconds; for example, 75500
        // ms gives 1 and 15500 / 1000, so "1m 15.5s".
        return $"{(int)(milliseconds / 60000)}m {(milliseconds % 60000 / 1000):00.#}s";
    }

    /// <summary>
    /// Shows the raw value to four places and that value multiplied by the terrain height; for
    /// example, 0.25 with a height of 2000 gives "0.2500 / 500.0 m".
    /// </summary>
    private static string Height(float value) => $"{value:0.0000} / {value * EngineFacade.Terrain.Height:N1} m";

    #endregion
}
