/*
 * Manages connections and session lifecycle for the Simplex window. It re-links and regroups
 * connections after a paste, reroutes ports around portal layers, and funnels both paste
 * restoration and connection deletion through HandleConnections. HandleConnections records the
 * endpoints on sg and then calls AddItems and UpdateLinks. The session and startup methods rebuild
 * world, graph, caches and editor subscriptions in a fixed order, open a command-line or recent
 * file after a delay, and attach or detach the same handler set in pairs. Most methods log their
 * locals with the exception and rethrow; NetStartupTasks logs and carries on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Gaea.Core;
using Gaea.Core.Parameters;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.World;
using Gaea.Extensions;
using Gaea.Internals;
using Gaea.Layers.Portals;
using Gaea.UI.Controls;
using Gaea.UI.Controls.Ookii;
using Gaea.UI.Dialogs;
using Gaea.UI.Editors;
using Gaea.UI.Graph;
using Gaea.UI.Graph.Internal;
using Gaea.UI.Helpers;
using Telerik.Windows.Controls;
using Telerik.Windows.Diagrams.Core;

namespace Gaea.UI
{
    public partial class Simplex : Window, IComponentConnector
    {
        #region Methods

        /// <summary>
        /// Runs over the items of a paste and does three things. It replays incoming and mask links
        /// of pasted nodes through HandleConnections. It sends outgoing links of their out ports
        /// through DeleteConnections. It then aligns connection groups with their endpoint nodes,
        /// and finally fits the view with a 40-unit margin.
        /// </summary>
        private void RestorePastedConnections(IEnumerable<object> items)
        {
            // These locals are declared outside the try so the catch can log whatever state had
            // been reached when a failure occurred.
            IEnumerable<NodeVisual> nodes = null;
            IEnumerable<RadDiagramConnection> connections = null;
            NodeVisual[] pastedNodes = null;
            NodeVisual node = null;
            string sourcePort = null;
            NodeVisual sourceNode = null;
            LayerBase sourceLayer = null;

            try
            {
                List<object> itemList = items.ToList();
                nodes = itemList.OfType<NodeVisual>();
                connections = itemList.OfType<RadDiagramConnection>();
                // Materialising the nodes once gives a stable array. The later Contains checks
                // then test against the same snapshot instead of re-running the OfType query.
                pastedNodes = nodes as NodeVisual[] ?? nodes.ToArray();

                foreach (NodeVisual pastedNode in pastedNodes)
                {
                    node = pastedNode;
                    foreach (Port port in node.Layer.Ports)
                    {
                        if (port.Type == PortType.In || port.Type == PortType.Mask)
                        {
                            if (port.IsConnected())
                            {
                                // The port's Parent holds the id of the source layer and Reference
                                // holds the name of the source port. The matching NodeVisual is
                                // found among sg.Items by that layer id.
                                Guid parentId = port.Parent;
                                sourcePort = port.Reference;
                                sourceNode = sg.Items.OfType<NodeVisual>().FirstOrDefault(x => x.Layer.Id == parentId);
                                sourceLayer = sourceNode.Layer;

                                // Sources in GlobalUI.DefaultGroup are skipped, so only links from
                                // grouped nodes are re-established.
                                if (GraphExtensions.GetGroup(sourceNode) == GlobalUI.DefaultGroup)
                                    continue;

                                HandleConnections(sourceLayer, sourcePort, sourceNode, node, port.Name);
                                // A connected input or mask port is finished here, so it never
                                // reaches the out-port branch below.
                                continue;
                            }
                        }

                        if (port.Type == PortType.Out)
                        {
                            Port outPort = port;
                            // Keeps only outgoing links that leave through the connector named
                            // after this out port and end on a NodeVisual. The query is lazy and
                            // is evaluated while the loop below runs.
                            IEnumerable<Telerik.Windows.Diagrams.Core.IConnection> outgoing = node.OutgoingLinks
                                .Where(c => c.SourceConnectorPosition == outPort.Name)
                                .Clone()
                                .Select(c => new { Connection = c, Target = c.Target as NodeVisual })
                                .Where(x => x.Target != null)
                                .Select(x => x.Connection);

                            foreach (Telerik.Windows.Diagrams.Core.IConnection connection in outgoing)
                            {
                                DeleteConnections(connection);
                            }
                        }
                    }
                }

                // For connections that came with the paste: if both endpoints share a non-default
                // group but the connection is still in the default group, it adopts that group.
                // For example, endpoints in group 3 with the connection in the default group leads
                // to the connection being set to 3.
                foreach (RadDiagramConnection connection in connections)
                {
                    LayerBase fromLayer = (connection.Source as NodeVisual).Layer;
                    // The source node is resolved again from its layer with GetGraphNodeForLayer,
                    // rather than being taken directly from connection.Source.
                    NodeVisual fromNode = sg.GetGraphNodeForLayer(fromLayer);
                    NodeVisual toNode = connection.Target as NodeVisual;
                    int fromGroup = GraphExtensions.GetGroup(fromNode);
                    int toGroup = GraphExtensions.GetGroup(toNode);
                    int connectionGroup = GraphExtensions.GetGroup(connection);

                    if (fromGroup == toGroup && fromGroup != GlobalUI.DefaultGroup && connectionGroup == GlobalUI.DefaultGroup)
                        GraphExtensions.SetGroup(connection, fromGroup);
                }

                // Sweeps every connection in sg. Any connection whose two endpoints were both
                // pasted takes the source node's group whenever the two groups differ.
                foreach (Telerik.Windows.Diagrams.Core.IConnection item in sg.Connections)
                {
                    var connection = (RadDiagramConnection)item;
                    NodeVisual fromNode = connection.Source as NodeVisual;
                    NodeVisual toNode = connection.Target as NodeVisual;
                    int fromGroup = GraphExtensions.GetGroup(fromNode);
                    int connectionGroup = GraphExtensions.GetGroup(connection);

                    if (pastedNodes.Contains(fromNode) && pastedNodes.Contains(toNode) && connectionGroup != fromGroup)
                        GraphExtensions.SetGroup(connection, fromGroup);
                }

                sg.AutoFit(new Thickness(40), false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, this, items, nodes, connections, pastedNodes, node, sourcePort, sourceNode, sourceLayer);
                throw;
            }
        }

        /// <summary>
        /// Rewires ports that feed from a portal so they point straight at the layer behind the
        /// portal pair, then removes the portals from World.Layers. Errors are logged and not
        /// rethrown.
        /// </summary>
        private static void NetStartupTasks()
        {
            List<Portal> portalsToQuickConnect = new List<Portal>();

            try
            {
                // Only layers that have ports are scanned, and ToList takes a snapshot so
                // World.Layers is not enumerated while portals are being removed later.
                var layerList = World.Layers.Where(x => x.Ports.Any()).ToList();

                foreach (LayerBase layer in layerList)
                {
                    foreach (Port port in layer.Ports.Where(p => p.IsConnected()))
                    {
                        // Applies only to a non-portal layer whose connected port has a parent and
                        // whose parent layer is a BasePortal.
                        if (layer.NodeType != NodeType.BasePortal && port.Parent != Guid.Empty && Project.GetLayer(port.Parent).NodeType == NodeType.BasePortal)
                        {
                            var portal = Project.GetLayer(port.Parent) as Portal;
                            // The portal's first port leads to the paired portal. That paired
                            // portal's first port, in turn, names the real source layer and port.
                            var otherPort = Project.GetLayer(portal.Ports[0].Parent) as Portal;

                            portalsToQuickConnect.Add(portal);
                            portalsToQuickConnect.Add(otherPort);

                            // Worked example: layer A's port In has parent P1, P1.Ports[0].Parent
                            // is P2, and P2.Ports[0] points to layer B with Reference Out. After
                            // this step, A.In.Parent becomes B.Id and A.In.Reference becomes Out.
                            LayerBase otherLayer = Project.GetLayer(otherPort.Ports[0].Parent);

                            var publicePort = otherLayer.Ports.Get(otherPort.Ports[0].Reference);

                            // Both the source port and the rewired port are marked
                            // PortalState.Dependent.
                            publicePort.State = PortalState.Dependent;
                            port.Parent = otherLayer.Id;
                            port.Reference = publicePort.Name;
                            port.State = PortalState.Dependent;
                        }
                    }
                }

                // Portals are gathered during the scan and removed only afterwards. Distinct
                // ensures that a portal shared by several ports, or added as both member and
                // partner, is removed just once.
                foreach (Portal qc in portalsToQuickConnect.Distinct())
                {
                    World.Layers.Remove(qc);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Shared by paste restoration and connection deletion. It looks up the source port by name
        /// and marks it Unused unless it is Private. It then stores both endpoints on sg before
        /// calling AddItems and UpdateLinks.
        /// </summary>
        internal void HandleConnections(LayerBase layer, string sPort, NodeVisual fromNode,
            NodeVisual targetNode, string targetPort)
        {
            Port port = null;

            try
            {
                port = layer.Ports.Get(sPort);
                // Private ports keep their state, and every other state is reset to Unused.
                if (port.State != PortalState.Private)
                    port.State = PortalState.Unused;

                // The four endpoint values are assigned to sg fields before AddItems and
                // UpdateLinks run, because the call itself passes none of them.
                sg._fromShape = fromNode;
                sg._fromPort = sPort;
                sg._toShape = targetNode;
                sg._toPort = targetPort;

                sg.AddItems(true, true, true, 0, false, false);

                sg.UpdateLinks();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, this, layer, sPort, fromNode, targetNode, targetPort, port);
                throw;
            }
        }

        internal void RemoveSelectedConnections()
        {
            try
            {
                // Returns early when nothing is selected, so no deletion or status message
                // happens.
                if (!sg.SelectedItems.Any())
                    return;

                // ToList copies the selected connections, so the deletions below do not iterate
                // sg.Connections directly.
                DeleteConnections(sg.Connections
                    .Where(connection => connection.IsSelected)
                    .ToList()
                );
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, this);
                throw;
            }
        }

        /// <summary>
        /// Reads the source layer, both connector names and the target shape from the connection.
        /// It re-resolves the source node from its layer and passes everything to
        /// HandleConnections.
        /// </summary>
        internal void DeleteConnections(Telerik.Windows.Diagrams.Core.IConnection connection)
        {
            LayerBase fromLayer = null;
            string fromPort = null;
            NodeVisual fromNode = null;
            NodeVisual toShape = null;
            string toPort = null;
            try
            {
                fromLayer = (connection.Source as NodeVisual).Layer;
                fromPort = connection.SourceConnectorPosition;
                fromNode = sg.GetGraphNodeForLayer(fromLayer);
                toShape = connection.Target as NodeVisual;
                toPort = connection.TargetConnectorPosition;

                HandleConnections(fromLayer, fromPort, fromNode, toShape, toPort);
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex,
                    this, 
                    connection, 
                    fromLayer, 
                    fromPort,
                    fromNode,
                    toShape,
                    toPort
                );
                throw;
            }
        }

        /// <summary>
        /// Walks the enumerator by hand so the connection being processed is held in a local that
        /// the catch can log. The status message is reported only once, after every connection has
        /// been handled.
        /// </summary>
        private void DeleteConnections(IEnumerable<Telerik.Windows.Diagrams.Core.IConnection> connections)
        {
            IEnumerator<Telerik.Windows.Diagrams.Core.IConnection> enumerator = null;
            Telerik.Windows.Diagrams.Core.IConnection connection = null;
            try
            {
                enumerator = connections.GetEnumerator();
                using (enumerator)
                {
                    while(enumerator.MoveNext())
                    {
                        connection = enumerator.Current;
                        DeleteConnections(connection);
                    }
                }
                NotifyStatus("Connections Deleted");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, this, connections, enumerator, connection);
                throw;
            }
        }

        /// <summary>
        /// Handler for uk.LayerSourceUpdated, which InitializeWindow subscribes; it only reloads
        /// the layer source.
        /// </summary>
        private void LoadEventAEditor(object sender)
        {
            try
            {
                ReloadLayerSource();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, this, sender);
                throw;
            }
        }

        /// <summary>
        /// Attaches the five sg event handlers that UnloadAEditor detaches. It also gives sc a
        /// default parameter list when it has no Preferences yet. Dispatcher processing is
        /// suspended during the work.
        /// </summary>
        private void LoadEditorDelegates()
        {
            DispatcherProcessingDisabled processingDisabled = default;

            try
            {
                // DisableProcessing stops the dispatcher from running queued work while handlers
                // attach. The finally block disposes the token, so processing resumes even if a
                // step throws.
                processingDisabled = this.Dispatcher.DisableProcessing();

                try
                {
                    sg.NodeAdded += NodeAddedHandler;
                    sg.NodeConnected += NodeConnectedHandler;
                    sg.NodeDisconnected += NodeDisconnectedHandler;
                    sg.ConnectionDeleted += DeleteConnections;
                    sg.SelectionChanged += Graph_SelectionChanged;

                    sc.Visible = true;

                    // Only when sc has no Preferences is a list built, holding Size and Cell
                    // Resolution. Both take the project's current settings as their values and
                    // accept 1 to 16384.
                    if (sc.Preferences == null)
                    {
                        var iedt = sc;

                        var para = new ParamList();
                        var paraList = para;

                        var size = new PDouble("Size", Project.Current.Settings.Size, 1, 16384, false);
                        size.SetDisplayType(ParameterDisplayType.NoQuickConnect);
                        paraList.Add(size);

                        var facets = new PDouble("Cell Resolution", Project.Current.Settings.Resolution, 1, 16384, false);
                        facets.SetDisplayType(ParameterDisplayType.DontUse);
                        para.Add(facets);

                        iedt.Setup(para);
                        sc.UpdateView();
                    }
                }
                finally
                {
                    processingDisabled.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, this, processingDisabled);
                throw;
            }
        }

        /// <summary>
        /// Mirror of LoadEditorDelegates. Clearing EditorReset drops all of its subscribers, and
        /// removing the same five handlers prevents duplicate invocations after the next
        /// LoadEditorDelegates.
        /// </summary>
        private void UnloadAEditor()
        {
            DispatcherProcessingDisabled processingDisabled = default;
            try
            {
                processingDisabled = this.Dispatcher.DisableProcessing();
                try
                {
                    EditorReset = null;
                    sg.NodeAdded -= NodeAddedHandler;
                    sg.NodeConnected -= NodeConnectedHandler;
                    sg.NodeDisconnected -= NodeDisconnectedHandler;
                    sg.ConnectionDeleted -= DeleteConnections;
                    sg.SelectionChanged -= Graph_SelectionChanged;
                }
                finally
                {
                    processingDisabled.Dispose();
                }
                // NullMethods runs after dispatcher processing has been re-enabled.
                NullMethods();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, this, processingDisabled);
                throw;
            }
        }

        /// <summary>
        /// Builds an empty session in a fixed order. It stops rendering, detaches editor handlers,
        /// resets the engine with seed 0, and clears layers, graph, viewport, caches and history.
        /// It then creates and activates a new Terrain and reattaches handlers. Finally it loads
        /// quickstart or default content and schedules a view refresh.
        /// </summary>
        internal void NewSession(bool rand = false)
        {
            try
            {
                log.Info("Starting New Session");
                og.Text = "Untitled";
                RenderTimerStop();
                je = false;
                UnloadAEditor();

                GlobalUI.applySeedRecommendation = null;
                GlobalUI.applyRecipeRecommendation = null;

                ResetEngine(SeedValue.From(0), false, false);
                World.Layers.Clear();
                sg.Clear();
                sg.ResetViewport(false);
                EditorReset?.Invoke(this);
                CleanupCaches();
                NodeCache.Current.Clear(CacheLevel.All, false);
                Project.SetHistory(new History());
                // The new terrain receives a fresh id, the default file name and the selected
                // workflow path. Its Definition starts with zero facets and a Scale1 of 0.
                Terrain terrain = new Terrain
                {
                    Id = Guid.NewGuid(),
                    Name = GetDefaultFileName(),
                    Path = GlobalUI.SelectedWorkflow,
                    Definition = new Definition
                    {
                        Facets = 0,
                        Scale1 = 0f
                    }
                };

                terrain.Settings = CreateDefaultSettings();
                terrain.Activate();
                World.Build.Settings.Seed = SeedValue.From(0);
                World.Build.Settings.Format = GlobalUI.Preferences.Build.Format;
                AddConnectors();
                kf.Clear();
                LoadEditorDelegates();

                // Content is loaded when neither GlobalUI.tempBool nor rand is set, or whenever
                // the recipe is None. For example, rand true with Recipe.None still loads, while
                // rand true with any other recipe skips loading.
                if ((!GlobalUI.tempBool && !rand) || GlobalUI.recipe == Recipe.None)
                {
                    // If the most recent file exists and mm is false, that file is imported as a
                    // quickstart with mk set for the duration. The title and FilePath are then
                    // cleared so the result stays Untitled; otherwise CreateDefaults runs and nf
                    // is set.
                    if (File.Exists(AppPaths.MostRecentPath) && !mm)
                    {
                        mk = true;
                        GlobalUI.ImportQuickstart = true;
                        ImportRecipe(AppPaths.MostRecentPath, 0);
                        og.Text = "Untitled";
                        RenderTimerStop();
                        AppSession.FilePath = "";
                        mk = false;
                    }
                    else
                    {
                        CreateDefaults();
                        nf = true;
                    }
                }

                // tempBool is cleared whichever branch ran.
                GlobalUI.tempBool = false;

                SetupWindow();

                mk = false;
                je = false;

                GraphEnable();

                se.Reset();

                if (GlobalWriter.IsDebugMode)
                {
                    AppSession.Log(new[] { "New Session Created", "--------" });
                    AppSession.Log(new[] { "--------", "--------)" });
                    AppSession.Log(new[] { "Session", "Reset", "--------" });
                }

                RefreshPreviews();
                RefreshStatus();

                if (Project.Layers.Count == 0)
                {
                    EditorReset?.Invoke(this);
                }

                // One-shot 100 ms timer. Elapsed fires off the UI thread, so RefreshView is
                // marshalled back with BeginInvoke at ApplicationIdle priority.
                var initalRefreshTimer = new Timer(100) { AutoReset = false };
                initalRefreshTimer.Elapsed += (ss, ee) =>
                {
                    try
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(RefreshView));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, this, ss, ee);
                        throw;
                    }
                };

                initalRefreshTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, this, rand);
                throw;
            }
        }

        /// <summary>
        /// Reconfigures vh from World.ViewportSettings while EditorUpdatedHandler is detached. It
        /// reattaches the handler afterwards, and removing it first keeps repeated calls from
        /// stacking a second subscription.
        /// </summary>
        private void SetupWindow()
        {
            try
            {
                vh.Updated -= EditorUpdatedHandler;
                vh.Setup(World.ViewportSettings);

                // The view is updated only when je is false.
                if (!je)
                {
                    vh.UpdateView();
                }

                vh.Updated += EditorUpdatedHandler;
                PerformanceMonitor.Instance.Mark(0);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, this);
                throw;
            }
        }

        /// <summary>
        /// Builds the window: theme, node library, toolbars, menus, shortcuts and type cache. It
        /// restores or creates the panel layout, optionally starts a watchdog process, loads
        /// plugins, and queues OnWindowReady at Background priority so it runs after pending
        /// higher-priority dispatcher work.
        /// </summary>
        private void InitializeWindow()
        {
            try
            {
                kq.Stop();
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                AppSession.Log(new[] { "Initializing", string.Format("Build: {0}", World.Build.Settings.Name) });
                AppSession.Log(new[] { "Loading", "--------" });

                ThemeManager.Apply();
                NodeLibrary.Load();
                InitializeToolbars();
                InitializeMenus();
                InitializeShortcuts();
                InitializeNodeLibrary();
                NodeTypes.Load(string.Concat(GlobalUI.Preferences.DataFolder, "\\Types.cache"), GlobalUI._types);

                // A saved Layout.xml in the config folder takes precedence; otherwise a 300-pixel
                // kb width is applied along with the current heights.
                if (File.Exists(string.Concat(AppPaths.ConfigFolder, "\\Layout.xml")))
                {
                    RestoreLayout();
                }
                else
                {
                    kb = new GridLength(300, GridUnitType.Pixel);
                    ml = kb.Value;
                    ks = qr.Height;
                    // With a non-standard viewport configuration, kt is zero height and uj is
                    // collapsed.
                    if (GlobalUI.Preferences.ViewportConfig == ViewportConfig.Standard)
                    {
                        kt = qq.Height;
                    }
                    else
                    {
                        kt = new GridLength(0);
                        uj.Visibility = Visibility.Collapsed;
                    }
                    ApplyDefaultLayout();
                }

                SetStatusVisible(false);
                sg.IsEnabled = true;
                InitializeMinimap();
                uk.LayerSourceUpdated += LoadEventAEditor;
                InitializeBuildPanel();

                if (GlobalWriter.IsDebugMode)
                {
                    try
                    {
                        // In debug mode the watchdog receives this process id and the engine
                        // process id as its two arguments.
                        Process.Start("Watchdog.exe", string.Format("{0} {1}", Process.GetCurrentProcess().Id, EngineHost.Process.Id));
                    }
                    catch (Exception)
                    {
                        // If the watchdog cannot start, the error is shown and logged. A
                        // still-running engine process is killed and the application exits with
                        // code 1.
                        MboxService.Show(this, "The watchdog process could not be started.", "Startup Error", MessageBoxButton.OK, TaskDialogIcon.Error, "", TaskDialogIcon.Error);
                        log.Fatal("Watchdog could not be started.");
                        if (EngineHost.Process != null && !EngineHost.Process.HasExited)
                        {
                            EngineHost.Process.Kill();
                        }
                        Environment.Exit(1);
                        return;
                    }
                }

                GlobalWriter.Milestone("UI Ready");
                LoadPlugins();
                UpdateChecker.SetEnabled(false);
                ri.IsEnabled = !UpdateChecker.IsChecking();
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(OnWindowReady));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, this);
                throw;
            }
        }

        /// <summary>
        /// Records the log file path in the registry. It writes DataFolder and CacheFolder entries
        /// only when their .set marker files are absent, with both entries taking the data folder.
        /// It starts timers and autosave, checks for updates, and shows the Start dialog modally,
        /// which blocks until it closes.
        /// </summary>
        private void CompleteStartup()
        {
            try
            {
                GlobalUI.LogFilePath = string.Concat(GlobalUI.Preferences.DataFolder, "\\", AppPaths.LogFileName);
                AppRegistry.Set("LogFile", GlobalUI.LogFilePath);

                if (!File.Exists(string.Concat(AppPaths.ConfigFolder, "\\DataFolder.set")))
                {
                    AppRegistry.Set("DataFolder", GlobalUI.Preferences.DataFolder);
                }

                if (!File.Exists(string.Concat(AppPaths.ConfigFolder, "\\CacheFolder.set")))
                {
                    AppRegistry.Set("CacheFolder", GlobalUI.Preferences.DataFolder);
                }

                // From the fifth launch onward, nt is enabled and the feedback prompt is shown.
                if (AppRegistry.LaunchCount >= 5)
                {
                    nt.IsEnabled = true;
                    ShowFeedbackPrompt();
                }

                vh.Updated += EditorUpdatedHandler;
                kr.Start();
                StartAutosave();
                GlobalWriter.Milestone("Startup Complete");
                SetAutoRefresh(false);
                SetGraphLocked(false);
                RefreshStatus();
                CheckForUpdates();
                kz.Start();
                ld.Start();

                Start startDialog = new Start();
                startDialog.Owner = this;
                startDialog.IsStartup = true;
                startDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, this);
                throw;
            }
        }

        /// <summary>
        /// Chooses between opening a file and starting a new session. args[0] is the executable
        /// path, so args[1] is the first user argument. An existing argument path replaces
        /// AppSession.FilePath; failing that, an existing saved FilePath is used; otherwise
        /// NewSession runs.
        /// </summary>
        private void ProcessCommandLine()
        {
            bool openFile = false;
            string[] args = null;
            string path = null;

            try
            {
                args = Environment.GetCommandLineArgs();
                if (args.Length > 1)
                {
                    path = args[1];
                    if (File.Exists(path))
                    {
                        PrepareFileLoad();
                        AppSession.FilePath = path;
                        openFile = true;
                    }
                    else if (File.Exists(AppSession.FilePath))
                    {
                        openFile = true;
                    }
                    else
                    {
                        NewSession(false);
                    }
                }
                else if (File.Exists(AppSession.FilePath))
                {
                    openFile = true;
                }
                else
                {
                    NewSession(false);
                }

                if (openFile)
                {
                    // Opening is deferred by a one-shot 500 ms timer and then dispatched at
                    // ApplicationIdle, so OpenStartupFile runs on the UI thread once pending work
                    // has drained.
                    var openTimer = new Timer(500) { AutoReset = false };
                    openTimer.Elapsed += (ss, ee) =>
                    {
                        try
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(OpenStartupFile));
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex, this, ss, ee);
                            throw;
                        }
                    };
                    openTimer.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, this, openFile, args, path);
                throw;
            }
        }
        #endregion
    }
}
