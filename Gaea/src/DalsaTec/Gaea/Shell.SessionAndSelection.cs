/*
 * Manages the main window's project session and graph selection. Opening a file clears the
 * selection, hides the terminal and drops autosaves before the session loads the project; the
 * session's opening callback then closes the old file and prepares a new one. The static recovery
 * helpers check each node against its metadata. When ports or connections are dropped, they are
 * recorded in the startup migration report (when one exists), in the node's RecoveredData JSON
 * array and in the log. Selection changes on the graph go to per-kind handlers that drive the
 * properties view and explorer, with `_hadMultipleSelection` carrying state between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Humanizer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Areas;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Controls.Interactions;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.IO;
using Serilog;
using Action = System.Action;
using ExecutionContext = DalsaTec.Gaea.Engine.ExecutionContext;

namespace DalsaTec.Gaea;

public partial class Shell : Window
{
    /// <summary>
    /// The graph selection, terminal panel and autosaves are all cleared before the session is
    /// asked to open the project, so none of them is touched while loading runs.
    /// </summary>
    internal void OpenFile(string fileName)
    {
        Log.Verbose("action-E62A6C");
        O.Graph.Selection.Clear(false);
        HidePanel(Terminal);
        ClearAutoSaves();
        ProjectSession.OpenProject(fileName, false);
    }

    /// <summary>
    /// Runs when the session reports an opening file. The current file is closed first, then the
    /// startup project is saved and a new file set up. The displayed name is read from
    /// ProjectSession.Filename, not from the argument.
    /// </summary>
    private void Session_FileOpening(string filename)
    {
        Log.Verbose("action-2EC51D");
        CloseFile();
        ProjectSession.SaveStartupProject();
        SetupNewFile();
        UpdateProjectName(ProjectSession.Filename);
    }

    /// <summary>
    /// O.IsLoading is held true across the whole rebuild. The properties view gets the terrain and
    /// the selected tab before the graph is reconstructed, so SelectGraphTab can then pick that
    /// same tab in the rebuilt graph.
    /// </summary>
    private void RecreateGraphFromTerrain()
    {
        Log.Verbose("action-5986D8");
        O.IsLoading = true;
        PropertiesView.LoadNodes(ProjectSession.Terrain);
        PropertiesView.SelectedDocumentId = ProjectSession.CurrentTerrainState.SelectedTab;
        GraphArea.graph.Reconstruct();
        GraphArea.SelectGraphTab(ProjectSession.CurrentTerrainState.SelectedTab);
        O.Explorer.RecreateTree();
        O.IsLoading = false;
    }

    private void CommandClearPassiveCache()
    {
        Log.Verbose("action-9A4FB6");
        // Holding left Shift offloads every cache in the default cluster instead of deleting
        // anything; only the delete branch shows an alert and raises the cache status change.
        if (Keyboard.IsKeyDown(Key.LeftShift))
        {
            foreach (KeyValuePair<int, CacheCollection> nodeCaches in ProjectSession.GetClusterDictionary(CacheClusters.Default))
            {
                foreach (Cache cache in nodeCaches.Value.Values) cache.Offload();
            }
        }
        else
        {
            if (NodeCacheManager.ClearOffloadedCaches())
            {
                ShowAlert("Cache", "Passive cache deleted.", AlertType.Information);
            }
            else
            {
                ShowAlert("Cache", "Passive cache was not found.", AlertType.Warning);
            }

            ProjectSession.TriggerCacheStatusChanged();
        }
    }

    /// <summary>
    /// Brings every node's ports in line with its metadata instance, then drops connection records
    /// whose endpoints no longer resolve. Both passes share one id lookup built before any change,
    /// so a node missing from the graph counts as unavailable.
    /// </summary>
    private static void RecoverPorts()
    {
        // The node set is snapshotted so both passes walk the same nodes. ToDictionary throws if
        // two nodes share an Id.
        Node[] nodes = O.Nodes.Values.ToArray();
        Dictionary<int, Node> lookup = nodes.ToDictionary(x => x.Id);
        // The report may be null; every write to it uses ?., so recovery still runs without one.
        MigrationReport report = ProjectSession.Startup;
        string document = ProjectSession.Terrain.Id.ToString();
        foreach (Node node in nodes)
        {
            List<Port> current = node.Metadata.Instance.Ports;
            // Port names are compared ordinally (case-sensitive). A true result from Add means the
            // metadata port is missing on the node. It also means a name listed twice in metadata
            // is added only once.
            HashSet<string> existing = node.Ports
                .Select(x => x.Name)
                .ToHashSet(StringComparer.Ordinal);
            foreach (Port port in current)
            {
                if (existing.Add(port.Name))
                {
                    // The new port takes its name, type, accumulator, display name, order and
                    // render intent from the metadata port and is parented to this node.
                    Port restored = new(port.Name, port.Type)
                    {
                        Parent = node,
                        Accumulator = port.Accumulator,
                        DisplayName = port.DisplayName,
                        Order = port.Order,
                        RenderIntent = port.RenderIntent
                    };
                    node.Ports.Add(restored);
                    report?.Add(document, node.Id, node.Name, "Port added",
                        $"Added new {restored.Type} port '{restored.Name}'.");
                    Log.Debug($"Port added: {node.Metadata.Name} - {restored.Name}");
                }
            }

            // Ports are retired only for nodes whose metadata cannot create ports, since such
            // nodes may legitimately hold ports absent from the metadata list.
            if (!node.Metadata.CanCreatePorts)
            {
                HashSet<string> expected = current.Select(x => x.Name)
                    .ToHashSet(StringComparer.Ordinal);
                // A copy is enumerated because ports are removed from node.Ports inside the loop.
                foreach (Port port in node.Ports.ToArray())
                {
                    // A port named "Mask" is kept even when the metadata does not list it.
                    if (port.Name == "Mask")
                    {
                        continue;
                    }

                    if (!expected.Contains(port.Name))
                    {
                        // A connected retired port has its connection logged first, so in
                        // RecoveredData the removed-connection entry comes before the retired-port
                        // entry.
                        if (port.Record is not null)
                        {
                            RecoverConnection(node, port, "Destination port retired", lookup);
                        }

                        AppendPortRecovery(node, new
                        {
                            Reason = "Retired port", port.Name, Type = port.Type.ToString()
                        });
                        node.Ports.Remove(port);
                        report?.Add(document, node.Id, node.Name, "Port removed",
                            $"The '{port.Name}' port is no longer available.", true);
                        Log.Warning($"Port removed: {node.Metadata.Name} - {port.Name}");
                    }
                }
            }
        }

        // The second pass runs after every node's ports are settled, so endpoint checks see final
        // port sets. The checks run in order and the first failure is the reason. Example: From=5,
        // To=9, both present, but node 9 has no In port named ToPort gives "Destination port
        // unavailable".
        foreach (Node node in nodes)
        {
            foreach (Port port in node.Ports)
            {
                ConnectionRecord record = port.Record;
                if (record is null)
                {
                    continue;
                }

                string problem = null;
                // Only ids in the snapshot lookup count as present, so a record naming a node
                // outside O.Nodes is treated as unavailable.
                if (!lookup.TryGetValue(record.From, out Node source))
                {
                    problem = "Source node unavailable";
                }
                else if (!lookup.TryGetValue(record.To, out Node target))
                {
                    problem = "Destination node unavailable";
                }
                else if (!source.Ports.Any(x => x.Name == record.FromPort &&
                    x.Type.HasFlag(PortType.Out)))
                {
                    problem = "Source port unavailable";
                }
                else if (!target.Ports.Any(x => x.Name == record.ToPort &&
                    x.Type.HasFlag(PortType.In)))
                {
                    problem = "Destination port unavailable";
                }

                if (problem is not null)
                {
                    RecoverConnection(node, port, problem, lookup);
                }
            }
        }
    }

    /// <summary>
    /// Builds a detail line such as "A (#3):Out → Missing node (#7):In. Destination node
    /// unavailable." with "Missing node" for ids absent from the lookup. It records that line in
    /// RecoveredData, the report and the log, then clears the record.
    /// </summary>
    private static void RecoverConnection(Node node, Port port, string reason,
        IReadOnlyDictionary<int, Node> lookup)
    {
        ConnectionRecord record = port.Record;
        // A port with no record returns at once, so a connection already removed by the
        // retired-port path is not reported twice.
        if (record is null)
        {
            return;
        }

        string from = lookup.TryGetValue(record.From, out Node source)
            ? source.Name : "Missing node";
        string to = lookup.TryGetValue(record.To, out Node target)
            ? target.Name : "Missing node";
        string detail = $"{from} (#{record.From}):{record.FromPort} → {to} (#{record.To}):" +
                        $"{record.ToPort}. {reason}.";
        AppendPortRecovery(node, new
        {
            Reason = reason,
            Source = from,
            Destination = to,
            Record = record
        });
        ProjectSession.Startup?.Add(ProjectSession.Terrain.Id.ToString(), node.Id,
            node.Name, "Connection removed", detail, true);
        Log.Warning($"Connection removed: {detail}");
        // Cleared last because the record is still needed for the detail text and the serialized
        // recovery entry.
        port.Record = null;
    }

    /// <summary>
    /// Keeps RecoveredData as one compact JSON array. An existing array is extended, a single token
    /// becomes the first element, and unparseable text is kept as a Reason/Data object. Any
    /// failure, such as serializing `data`, is reported and logged instead of thrown, so recovery
    /// continues.
    /// </summary>
    private static void AppendPortRecovery(Node node, object data)
    {
        try
        {
            JArray records = [];
            if (!string.IsNullOrWhiteSpace(node.RecoveredData))
            {
                try
                {
                    var parsed = JToken.Parse(node.RecoveredData);
                    if (parsed is JArray array)
                    {
                        records = array;
                    }
                    else
                    {
                        records.Add(parsed);
                    }
                }
                catch (JsonException)
                {
                    records.Add(new JObject
                    {
                        ["Reason"] = "Previous recovery data",
                        ["Data"] = node.RecoveredData
                    });
                }
            }

            // The anonymous object is converted by Json.NET, so a nested ConnectionRecord is
            // stored with its serialized properties.
            records.Add(JObject.FromObject(data));
            node.RecoveredData = records.ToString(Formatting.None);
        }
        catch (Exception ex)
        {
            string message = $"Could not preserve recovery metadata: {ex.Message}";
            ProjectSession.Startup?.Add(ProjectSession.Terrain.Id.ToString(), node.Id,
                node.Name, "Recovery metadata unavailable", message, true);
            Log.Warning(message);
        }
    }

    /// <summary>
    /// When a node's SaveDefinition names a different node id, the node gets a JSON deep copy
    /// retargeted to its own id. The original object is not modified, so the node it names keeps
    /// it. An exception for one node is logged and the loop moves on.
    /// </summary>
    private static void RecoverSaveDefinitions()
    {
        Log.Verbose("action-98240D");
        foreach (Node node in GraphNodes.All)
        {
            try
            {
                if (node.SaveDefinition is not null &&
                    node.SaveDefinition.Node != node.Id)
                {
                    node.SaveDefinition = node.SaveDefinition.CloneObjectThroughJson() as SaveDefinition;
                    node.SaveDefinition.Node = node.Id;
                }
            }
            catch (Exception)
            {
                Log.Verbose("action-4B7BA0");
            }
        }
    }
    
    private static void SaveMigrationCopy(string filename)
    {
        Log.Verbose("action-11D138");
        try
        {
            // Only when Metadata has a "Version" that parses and is older than App.GaeaVersion is
            // a backup made; missing or unparseable versions skip it.
            if (ProjectSession.project.Metadata.ContainsKey("Version") &&
                System.Version.TryParse(ProjectSession.project.Metadata["Version"],
                    out System.Version savedVersion) &&
                savedVersion < App.GaeaVersion)
            {
                Log.Information(
                    $"File was last saved with {savedVersion.ToString(4)}. Migrating to updated format, and saving migration backup to Autosave folder.");
                // Example: Canyon.terrain becomes Migration_Canyon_<timestamp>.terrain in the
                // autosave folder; File.Copy overwrites a file of that name.
                string path = $@"{Paths.Autosaves}\Migration_{Path.GetFileNameWithoutExtension(filename)}_{PathHelper.Timestamp()}.terrain";
                File.Copy(filename, path, true);
            }
        }
        catch (Exception ex)
        {
            Log.Verbose($"{"action-326512"}: {ex}");
            Log.Error("Failed saving migratory copy.");
            Log.Error(ex.ToString().Scrub());
        }
    }

    /// <summary>
    /// Only autosaves add an MRU entry, labelled with the running index and clock time, e.g.
    /// "Autosave 3 @ 14:05:09", after which the next label uses 4. The autosave menu is rebuilt
    /// after every save type.
    /// </summary>
    private void Session_FileSaved(ProjectSession.SaveMode saveType, string filename = "",
        string reason = "")
    {
        Log.Verbose("action-23B7D0");
        if (saveType == ProjectSession.SaveMode.Autosave)
        {
            ProjectSession.MruAutosaves.Add($"Autosave {AutosaveIndex} @ {DateTime.Now:HH:mm:ss}", filename);
            AutosaveIndex++;
        }

        RecreateAutosaveMenu();
        Log.Debug("Autosave menu recreated");
    }

    /// <summary>
    /// Returns before doing anything while events are disabled. Outside the Building and Preview
    /// contexts a default preset is applied. A GraphModified entry naming the node is passed to
    /// U.Add in either case.
    /// </summary>
    private static void G_BeforeNodeAdded(Node sender)
    {
        Log.Verbose("action-B4CCB0");
        if (O.AreEventsDisabled)
        {
            return;
        }

        ExecutionContext context = ProjectSession.CurrentExecutionContext;
        if (context != ExecutionContext.Building && context != ExecutionContext.Preview)
        {
            ApplyDefaultPresetOnNodeCreate(sender);
        }

        U.Add(U.GraphModified($"Node added: {sender.Name}"));
    }

    internal void Shell_KeyUp(object sender, KeyEventArgs e)
    {
        // Shortcuts are skipped while any text box has focus, except one inside the terminal.
        if (Keyboard.FocusedElement is TextBox box && O.TerminalArea?.terminal?.IsAncestorOf(box) != true)
        {
            return;
        }

        // Arrow keys never reach the router on key up; the graph's arrow handling is in
        // Graph_PreviewKeyDown.
        if (e.Key is Key.Left or Key.Up or Key.Right or Key.Down)
        {
            return;
        }

        shortcutRouter.Handle(e);
    }

    private void Graph_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox)
        {
            return;
        }

        if (e.Key is not (Key.Up or Key.Down or Key.Left or Key.Right))
        {
            return;
        }

        ModifierKeys modifiers = Keyboard.Modifiers;
        // Accepts no modifier, Control alone or Shift alone; combinations such as Ctrl+Shift fall
        // through untouched.
        if (modifiers is not (ModifierKeys.None or ModifierKeys.Control or ModifierKeys.Shift))
        {
            return;
        }

        // The lookup always uses ModifierKeys.None, so Up, Ctrl+Up and Shift+Up run the same
        // shortcut. The event is marked handled only when one ran.
        if (QActions.Registry.ExecuteShortcut(e.Key, ModifierKeys.None))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Needs both a context and a previous render. isFlat is flipped first: flat mode passes a copy
    /// of the "Out" cache data and the render bytes converted to Gray16 to B.TransmitTerrain, and
    /// leaving it asks B to render "Out" again.
    /// </summary>
    private void ToggleFlatView()
    {
        Log.Verbose("action-D9B94A");
        if (ProjectSession.Context is null || LastRender.Bytes is null)
        {
            return;
        }

        try
        {
            isFlat = !isFlat;
            if (isFlat)
            {
                B.TransmitTerrain(ProjectSession.Context.GetCache("Out").Data.Copy(),
                    ImageConversion.ToGray16(LastRender.Bytes));
            }
            else
            {
                B.Render(ProjectSession.Context, "Out");
            }
        }
        catch (Exception ex)
        {
            Log.Verbose($"{"action-01D794"}: {ex}");
            ErrorDialogs.ShowErrorIfNotCanceled(ex, "Flat mode toggle failed.");
        }
    }

    /// <summary>
    /// Read and flipped by ToggleFlatView to choose between the two display paths.
    /// </summary>
    public bool isFlat { get; set; }

    /// <summary>
    /// Shows a wait cursor around a blocking, compacting full collection. CompactOnce makes this
    /// collection also compact the large object heap, after which the runtime resets the setting.
    /// </summary>
    private static void ForcedGC()
    {
        Log.Verbose("action-81B233");
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        GCSettings.LargeObjectHeapCompactionMode =
            GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
        Mouse.OverrideCursor = null;
    }

    private void FreeMemory()
    {
        Log.Verbose("action-6BDA19");
        // Throttled to one collection per 60 seconds: a call 30 s after the last collection
        // returns at once. lastFreeMem moves only when a collection actually runs.
        if ((DateTime.Now - lastFreeMem).TotalSeconds < 60)
        {
            return;
        }

        GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized);
        lastFreeMem = DateTime.Now;
    }

    private void UpdateMemoryUsage()
    {
        try
        {
            // The Process object is created once and reused; Refresh is needed because it
            // otherwise keeps the working-set value from its earlier read.
            self ??= Process.GetCurrentProcess();

            self.Refresh();
            memset = self.WorkingSet64;
            rented = (long)PoolManager.TotalRentedBytes;
            pooled = (long)PoolManager.TotalPooledBytes;
            dead = (long)PoolManager.TotalDeadBytes;
            // Whatever the working set holds beyond the pool totals. Example: 8 GB working set, 5
            // GB rented, 1 GB pooled, 0.5 GB dead leaves 1.5 GB. It goes negative if the totals
            // exceed the working set.
            remains = memset - (rented + pooled + dead);

            // UI controls are touched only inside the dispatched callback. The callback reads the
            // fields when it runs, so a later call may have replaced them by then.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(() =>
            {
                var sRented = rented.Bytes().Humanize("0.0 GB");
                var sPooled = pooled.Bytes().Humanize("0.0 GB");
                var sDead = dead.Bytes().Humanize("0.0 GB");
                var sRemains = remains.Bytes().Humanize("0.0 GB");
                var sMemSet = memset.Bytes().Humanize("0.0 GB");
                btnMemory.Content = $@"{sRented} / {sMemSet}";
                btnMemory.ToolTip = $"Memory Statistics\n\nTotal Cache: {sRented}\n" +
                                    $"Hot Memory: {sPooled}\n" +
                                    $"Warm Memory: {sDead}\n" +
                                    $"Other Uses: {sRemains}\n" +
                                    $"Total Memory: {sMemSet}";
            }));
        }
        catch (Exception ex)
        {
            ErrorDialogs.ShowErrorIfNotCanceled(ex, "MemCheck");
        }
    }

    private void MiReload_OnClick(object sender, RoutedEventArgs e)
    {
        ProjectSession.Reload();
    }

    private void Graph_SelectionChanged(object sender)
    {
        GraphSelectionChanged();
    }

    private void GraphSelectionChanged()
    {
        Log.Verbose("action-A8D032");
        var selection = O.Graph.Selection;
        // An empty selection focuses the graph and clears panels. Passing the previous
        // multi-selection flag as skipCheck forces a full clear when leaving a multiple selection.
        if (selection is null || selection.IsNone)
        {
            O.Graph.Focus();
            Keyboard.Focus(O.Graph);
            HandleNoSingleSelection(_hadMultipleSelection);
            _hadMultipleSelection = false;
            return;
        }

        if (selection.IsMultiple)
        {
            // Set before any handler runs, so HandleNoSingleSelection's final ClearSelections
            // always fires within this branch.
            _hadMultipleSelection = true;
            if (selection.Nodes.Count > 0)
            {
                // Connections are ignored for this test. When only nodes remain, two or more clear
                // the panels. With exactly one node and Shift held, panels are cleared and the
                // node is shown only if no connections are selected. Without Shift, the current
                // element is shown.
                var checkElements = selection.All.Where(x => x is not ConnectionElement);
                if (checkElements.All(x => x is NodeElement))
                {
                    if (selection.Nodes.Count > 1)
                    {
                        HandleNoSingleSelection();
                        return;
                    }

                    if (selection.Nodes.Count == 1)
                    {
                        bool shiftDown = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                        if (shiftDown)
                        {
                            HandleNoSingleSelection();
                            if (selection.Connections.Count == 0)
                            {
                                HandleSingleNodeSelection(selection.Nodes[0]);
                            }
                        }
                        else
                        {
                            HandleSingleNodeSelection(selection.Current as NodeElement);
                        }
                    }

                    return;
                }
            }

            // Here only connections, or a mix with groups or notes, remain. A single connection or
            // a single current group is opened for editing; more than one forces a full clear.
            if (selection.All.All(x => x is ConnectionElement))
            {
                if (ProjectSession.Context is not null)
                {
                    HandleNoSingleSelection();
                }

                if (selection.Connections.Count > 1)
                {
                    HandleNoSingleSelection(true);
                    return;
                }

                if (selection.Connections.Count == 1)
                {
                    PropertiesView.EditConnection(selection.Connections[0].Connection);
                }
            }
            else
            {
                if (ProjectSession.Context is not null)
                {
                    HandleNoSingleSelection();
                }

                if (selection.Groups.Count > 1)
                {
                    HandleNoSingleSelection(true);
                    return;
                }

                if (selection.Groups.Count == 1)
                {
                    if (selection.Current is GroupElement group)
                    {
                        PropertiesView.EditGroup(group.Group);
                    }
                }
            }

            return;
        }

        // Each single-element case calls HandleNoSingleSelection before setting PreviousElement,
        // because that call resets PreviousElement to null.
        _hadMultipleSelection = false;
        switch (selection.Current)
        {
            case NodeElement n:
                HandleSingleNodeSelection(n);
                break;

            case GroupElement g:
                HandleNoSingleSelection(true);
                O.Graph.PreviousElement = g;
                PropertiesView.SelectGroup(g.Group);
                PropertiesView.EditGroup(g.Group);
                break;

            case NoteElement note:
                HandleNoSingleSelection(true);
                PropertiesView.EditNote(note.Note);
                break;

            case ConnectionElement ce:
                if (ProjectSession.Context is not null)
                {
                    HandleNoSingleSelection(true);
                }

                HandleSingleConnectionSelection(ce);
                O.Graph.PreviousElement = ce;
                break;

            case null:
                HandleNoSingleSelection();
                break;
        }
    }

    private void HandleSingleConnectionSelection(ConnectionElement ce)
    {
        ce.IsSelected = true;
        PropertiesView.EditConnection(ce.Connection);
    }

    /// <summary>
    /// The property toolbar is shown before the node is selected, and connection references on the
    /// graph are cleared afterwards.
    /// </summary>
    private void HandleSingleNodeSelection(NodeElement ne)
    {
        Log.Verbose("action-FB35AA");
        O.PropertyArea.ShowPropertyToolbar();
        ne.Select();
        O.Graph.ClearConnectionReferences();
    }

    /// <summary>
    /// Without skipCheck it returns early when nothing needs clearing, or when a connection or
    /// group is current and there is no context. When only selections exist, it clears them, resets
    /// PreviousElement, focuses the window and stops. Otherwise each active editor is cleared and
    /// the explorer reselects the current graph.
    /// </summary>
    private void HandleNoSingleSelection(bool skipCheck = false)
    {
        Log.Verbose("action-9D8925");
        if (!skipCheck)
        {
            if (O.Graph.Selection.IsNone && ProjectSession.Context == null &&
                PropertiesView.Connection is null && PropertiesView.Group is null)
            {
                return;
            }

            if (O.Graph.Selection.Current is ConnectionElement && ProjectSession.Context == null)
            {
                return;
            }

            if (O.Graph.Selection.Current is GroupElement && ProjectSession.Context == null)
            {
                return;
            }

            if (ProjectSession.Context == null && PropertiesView.Connection is null && PropertiesView.Group is null)
            {
                PropertiesView.ClearSelections();
                O.Graph.PreviousElement = null;
                Keyboard.Focus(this);
                return;
            }
        }

        if (ProjectSession.Context != null)
        {
            PropertiesView.ClearSelections();
        }

        if (PropertiesView.Connection is not null)
        {
            PropertiesView.ClearConnection();
        }

        if (PropertiesView.Group is not null)
        {
            PropertiesView.ClearGroup();
        }

        if (_hadMultipleSelection)
        {
            PropertiesView.ClearSelections();
        }

        O.Graph.PreviousElement = null;
        O.PropertyArea.editor?.Clear();
        O.PropertyArea.ClearFamilyItems();
        O.PropertyArea.HidePropertyToolbar();
        // If no tree item matches the selected document id, the explorer selection is left
        // unchanged.
        var graphItem = O.Explorer.TreeGraphs.FirstOrDefault(x =>
            x.Id == PropertiesView.SelectedDocumentId);
        if (graphItem is not null)
        {
            graphItem.IsSelected = true;
        }
    }

    private void CommandNewGraphTab()
    {
        Log.Verbose("action-219AC4");
        O.GraphArea.AddNewGraphTab();
    }

    /// <summary>
    /// After the wrapped node is placed, the position is set again and the template applied at
    /// once, so the returned element already has its template parts.
    /// </summary>
    public NodeElement AddNode(Node n, Float2 position)
    {
        Log.Verbose("action-FDAFEE");
        NodeElement ne = GraphArea.graph.AddNode(PropertiesView.WrapElement(n, false), position, true);
        ne.Position = position;
        ne.ApplyTemplate();
        return ne;
    }
}
