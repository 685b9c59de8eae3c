/*
 * Drives a XAML area that hosts the node graph, its row of graph tabs, the engine state icon, and
 * the build progress bar. The constructor wires the area to events from the graph control, G,
 * BuildOrchestrator, B, Engine.Progress and CancellationProvider. Most handlers post their UI
 * changes through Dispatcher.BeginInvoke at Render priority. Graph tabs are rebuilt from
 * ProjectSession.Terrain.GraphTabs by CreateGraphTabs, and each selection restores the zoom and
 * viewport location stored on the chosen tab. Converting a group to a tab or a tab to a group ends
 * in MoveElementsToTab, which turns connections that now cross tabs into portal connections and
 * takes their elements off the canvas.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using Serilog;
using Button = System.Windows.Controls.Button;
using Canvas = System.Windows.Controls.Canvas;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using DockPanel = System.Windows.Controls.DockPanel;
using Grid = System.Windows.Controls.Grid;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using Separator = System.Windows.Controls.Separator;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using WrapPanel = System.Windows.Controls.WrapPanel;

namespace DalsaTec.Gaea.Areas;

/// <summary>
/// Graph Area. This is where you pass with the node system.
/// </summary>
public partial class GraphArea : Area
{
    /// <summary>
    /// Parameterless handler type for the UpdateWorkspace event declared further down.
    /// </summary>
    public delegate void UpdateWorkspaceHandler();
    #region Fields

    /// <summary>
    /// Canvas-space point from the last CreateToolboxItem call; it is either the mouse position or
    /// the position passed by the caller.
    /// </summary>
    private Point _mousePos;
    /// <summary>
    /// Horizontal offset in pixels applied to the rename popup, so it sits 10 px in from the left
    /// edge of the tab list.
    /// </summary>
    private const double nudge = 10;
    /// <summary>
    /// True only while DeleteGraphTab removes a tab and changes the selected index, so
    /// GraphTabSelectionChanged returns early instead of reacting to those in-between selections.
    /// </summary>
    bool isDeleting = false;
    #endregion Fields

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="GraphArea" /> class.
    /// </summary>
    public GraphArea()
    {
        // Created before InitializeComponent; its EditSuccess handler is attached further down and
        // applies confirmed tab renames.
        editablePopup = new EditablePopup();
        
        InitializeComponent();
        Loaded += GraphArea_Loaded;
        KeyUp += GraphArea_KeyUp;
        
        // graph is the control named in XAML, so these subscriptions only work after
        // InitializeComponent has assigned it.
        graph.SourceUpdated += Graph_SourceUpdated;
        G.AfterNodeConnected += G_AfterNodeConnected;
        G.AfterNodeRenderIntentChanged += G_AfterNodeRenderIntentChanged;
        graph.NodeReset += Graph_NodeReset;
        graph.NodeMutate += Graph_NodeMutate;

        G.AfterNodePreviewLocked += G_AfterNodePreviewLocked;
        G.GraphChanged += Graph_GraphChanged;
        graph.ConvertGroupToTab += Graph_ConvertGroupToTab;
        // Gives the toolbox the same graph instance that this area hosts.
        Toolbox.Graph = graph;
        editablePopup.EditSuccess += EditablePopup_EditSuccess;
        Engine.Progress.ProgressUpdated += Progress_ProgressUpdated;
        Engine.Progress.ProgressTextChanged += Progress_ProgressTextChanged;
        // NodeStarted turns on the busy icon and the wait cursor, NodeFinished restores them, and
        // NodeCompleted refreshes the elapsed time and the count of finished nodes.
        BuildOrchestrator.NodeStarted +=  Build_BuildStarted;
        BuildOrchestrator.NodeFinished += Build_BuildFinished;
        BuildOrchestrator.NodeCompleted += Build_TreeNodeBuildFinished;

        // Suspend and resume show or hide the EngineRect overlay and swap the state icon.
        B.EngineSuspended += Build_EngineSuspended;
        B.EngineResumed += Build_EngineResumed;

        // Cancellation shows a pending icon until CancellationReset puts back the normal heartbeat
        // icon.
        CancellationProvider.CancellationRequested += CancellationProvider_CancellationRequested;
        CancellationProvider.CancellationReset += CancellationProvider_CancellationReset;
    }

    /// <summary>
    /// Sets a yellow pending icon that stays in place until CancellationProvider_CancellationReset
    /// runs.
    /// </summary>
    private void CancellationProvider_CancellationRequested()
    {
        Log.Warning("Cancellation requested!");
        SetStateIcon("shell-acitivity-cancellation-pending", "Accent-Yellow", "Waiting for cancellation. Engine is still on! DO NOT SUSPEND!");
    }

    

    private void CancellationProvider_CancellationReset()
    {
        Log.Information("Cancellation reset!");
        ResetStateIcon();
    }


    /// <summary>
    /// One popup instance serves every tab rename; its DataContext holds the GraphTab being renamed
    /// until EditSuccess fires.
    /// </summary>
    public EditablePopup editablePopup;

    #endregion Constructors

    #region Methods

    /// <summary>
    /// Forwards engine progress text to O.UpdateStatus. It is static because it reads no instance
    /// state.
    /// </summary>
    private static void Progress_ProgressTextChanged(string text)
    {
        O.UpdateStatus(text);
    }

    /// <summary>
    /// Shared click handler that passes the clicked element to O.Shell.ExecuteActionFromElement.
    /// </summary>
    private void Execute(object sender, RoutedEventArgs e)
    {
        O.Shell.ExecuteActionFromElement(sender);
    }

    /// <summary>
    /// The progress value is the number of nodes in state Ok, measured against DotsCount from
    /// Graph_SourceUpdated. With 5 nodes of which 3 are Ok, the bar shows 3 of 5.
    /// </summary>
    private void Build_TreeNodeBuildFinished(Node node, BuildResult result, BuildContext buildContext)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            TotalTime.Text = B.Elapsed;
            NodeProgress.Value = G.Nodes.Count(x => x.State == NodeState.Ok);
        }));
        
        // Runs on the thread that raised the event, outside the posted action. Only a completion
        // of the last selected node triggers B.EmitEnginLastRunTime.
        if (node.Id == PGraph.LastSelectedNodeId) B.EmitEnginLastRunTime();
    }

    /// <summary>
    /// Reports the lock or unlock as a status message, then passes the node to B.SafelyBuildNode
    /// with false as its second argument.
    /// </summary>
    private static void G_AfterNodePreviewLocked(Node sender, bool state)
    {
        if (state) O.UpdateStatus(string.Format(DalsaTec.Gaea.Resources.Localization.Statuses.Undo_NodePreviewLocked, sender.Name));
        else O.UpdateStatus(string.Format(DalsaTec.Gaea.Resources.Localization.Statuses.Undo_NodePreviewUnlocked, sender.Name));
        B.SafelyBuildNode(sender, false);
    }

    /// <summary>
    /// OnCreateGraphTabs is subscribed here rather than in the constructor, so requests from the
    /// graph to rebuild tabs only reach this area once it has loaded.
    /// </summary>
    private void GraphArea_Loaded(object sender, RoutedEventArgs e)
    {
        ShowHideGraphTabs();

        Toolbox.Visibility = User.Options.Toolbox.InGraph.ToVisibility();
        graph.OnCreateGraphTabs += Graph_OnCreateGraphTabs;
        // FindResource throws if the key cannot be found, so the Accent-Purple brush has to exist
        // among the reachable resources.
        NodeProgress.FillBrush = (Brush)FindResource("Accent-Purple");
    }

    /// <summary>
    /// The tab strip is collapsed only when the HideGraphTabs feature is on and exactly one tab
    /// exists. In every other case it is shown.
    /// </summary>
    internal void ShowHideGraphTabs()
    {
        if (Features.HideGraphTabs && ProjectSession.Terrain.GraphTabs.Count == 1) GraphTabsGrid.Collapse();
        else GraphTabsGrid.Visible();
    }

    /// <summary>
    /// A stack is a group created in GroupMode.Stack. See CreateGroup for how its members are
    /// chosen.
    /// </summary>
    internal void CreateStack()
    {
        CreateGroup(GroupMode.Stack);
    }

    /// <summary>
    /// Does nothing when the first selected element is already a group or when any selected node
    /// has a Group id above 0. With an empty selection it still creates an empty group.
    /// </summary>
    internal void CreateGroup(GroupMode mode = GroupMode.Group)
    {
        if (graph.Selection.All.Count > 0)
            if (graph.Selection.All[0] is GroupElement || graph.Selection.Nodes.Any(x => x.Group > 0))
                return;

        var stack = mode == GroupMode.Stack ? "Stack" : "Group";
        // The undo entry is recorded before the model changes.
        U.Add(U.GraphModified($"{stack} added."));

        // The Group model is registered through G.AddGroup before its visual GroupElement is
        // created.
        var group = new Group();
        if (stack == "Stack")
            group.IsStack = mode == GroupMode.Stack;
        group.Name = stack;
        group.Description = stack + " description";
        G.AddGroup(group);

        Element[] toAdd;

        GroupElement ge;
        // For a stack, the members are the ordered chain of nodes from GetPrimaryNodes, not the
        // raw selection. Selected nodes outside the chain and all connections are left out.
        if (stack == "Stack")
        {
            // get nodes. Yes in graph, not current tab.
            toAdd = GetPrimaryNodes().Cast<Element>().ToArray();

            // PrepareStackNodes runs before the nodes are flagged IsInStack.
            O.Graph.PrepareStackNodes(toAdd);

            foreach (var item in toAdd)
            {
                var n = item as NodeElement;
                if (n is not null) n.IsInStack = true;
            }

            ge = graph.AddStackGroup(group, mode);
        }
        else
        {
            // For a plain group, every selected element except connections is added.
            toAdd = graph.Selection.All.Where(x => x is not ConnectionElement).ToArray();
            ge = graph.AddGroup(group);
        }
        
       
        // Children can only be attached once AddStackGroup or AddGroup has returned the element.
        ge.AddChildren(toAdd);

        if (stack == "Stack")
        {
            // Because padding is forced to Compact, hMod below evaluates to 0. Width is 64 per
            // child, so 3 stacked nodes give 192, and height is the tallest node plus
            // StackTopPadding above and below.
            ge.NodeStackPadding = NodeStackPadding.Compact;
            
            // Must run after the IsInStack flags are set and the children are added, because
            // HandleStackExternalConnections tests IsInStack on the nodes at both ends.
            HandleStackExternalConnections(toAdd, ge);

            var hMod = ge.NodeStackPadding == NodeStackPadding.Normal ? 40 : 0;

            ge.Width = ge.Group.Children.Count * 64 + hMod;
            var h = ge.GetMaxNodeHeight() + ge.StackTopPadding * 2;
            ge.Height = h;
            
            // UpdateLayout forces a WPF layout pass so RefreshNodeStack works with measured sizes.
            ge.UpdateLayout();
            ge.RefreshNodeStack();
        }
        
        graph.Selection.Add(ge);
    }

    /// <summary>
    /// For every stacked node, connections that reach the stack are turned into portal connections
    /// through O.Graph.CreatePortalConnection. Mask-typed inputs are skipped. An input whose
    /// connection's GrandParent node is outside the stack is left alone. The second loop creates
    /// portals for connections whose TargetNode is this member and whose GrandParent node is
    /// outside the stack, except those targeting the group's right-most node.
    /// </summary>
    private static void HandleStackExternalConnections(Element[] toAdd, GroupElement ge)
    {
        var node = ge.GetRightMostNode();
        foreach (Element item in toAdd)
        {
            if (item is NodeElement ne)
            {
                foreach (var port in ne.Node.Ins)
                {
                    if (port.Type.HasFlag(PortType.Mask)) continue;
                    if (port.IsConnected)
                    {
                        var con = O.Graph.Connections.FirstOrDefault(x => x.Connection == port.Connection);
                        if (con is not null && !con.Connection.GrandParent.NodeElement().IsInStack) continue;
                        O.Graph.CreatePortalConnection(con);
                    }
                }

                foreach (var connectionElement in O.Graph.Connections)
                {
                    var con = connectionElement.Connection;
                    if (node is not null && con.TargetNode() == node.Node) continue;
                    if (con.TargetNode() == ne.Node && !con.GrandParent.NodeElement().IsInStack)
                    {
                        O.Graph.CreatePortalConnection(connectionElement);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Orders the selected nodes into a chain along their mask ports. The start is the first
    /// selected node whose first Mask input is unconnected or fed by a node outside the selection.
    /// Each next node is a not-yet-visited selected node with a Mask input wired to the current
    /// node's chosen output, matched by parent Id and port name. A selection A→B→C plus an
    /// unrelated node D gives [A, B, C]. An empty selection gives an empty array.
    /// </summary>
    internal NodeElement[] GetPrimaryNodes()
    {
        var selected = O.Graph.Selection.Nodes.ToArray();

        var start = selected.FirstOrDefault(x =>
        {
            var primaryPort = x.Node.Ins.FirstOrDefault(p => p.Type.HasFlag(PortType.Mask));
            var upstream = primaryPort?.Connection?.Target;
            return upstream == null || selected.All(s => s.Node != upstream.Parent);
        });

        if (start == null)
            return Array.Empty<NodeElement>();

        var result = new List<NodeElement>();
        var current = start;

        while (current != null)
        {
            result.Add(current);

            // HasFlag with combined flags is true only when all three bits, Mask, Any and Primary,
            // are set on the port type. If no output qualifies, the chain ends at the current
            // node.
            var output = current.Node.Outs.FirstOrDefault(p => p.Type.HasFlag(PortType.Mask | PortType.Any | PortType.Primary));
            if (output == null) break;

            // The result.Contains check keeps a cycle in the selection from looping forever.
            current = selected.FirstOrDefault(x => !result.Contains(x) &&
                                                   x.Node.Ins.Any(input =>
                                                       input.Type.HasFlag(PortType.Mask) &&
                                                       input.Connection?.Target?.Parent?.Id == output.Parent.Id &&
                                                       input.Connection?.Target?.Name == output.Name));
        }

        return result.ToArray();
    }

    /// <summary>
    /// After hiding the suspended overlay and resetting the icon, the last selected node is passed
    /// to B.SafelyBuildNode so its preview is shown again.
    /// </summary>
    private void Build_EngineResumed()
    {
        EngineRect.FadeOutAndCollapse(0.5, 0);
        ResetStateIcon();
        // auto display
        if (PGraph.LastSelectedNode is not null) B.SafelyBuildNode(PGraph.LastSelectedNode, true);
    }

    /// <summary>
    /// Setting QIconState.Normal ends the LoopAnimation state set in Build_BuildStarted.
    /// SetStateIcon posts its own action, so the icon swap happens in a later dispatcher pass.
    /// </summary>
    private void ResetStateIcon()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            StateIcon.State = QIconState.Normal;
            SetStateIcon("shell-heartbeat", "Icon-Default", "Engine on. Click to suspend.");
        }));
    }

    /// <summary>
    /// brush is a resource key looked up with FindResource, which throws for unknown keys. The
    /// fade-in plays only when the icon actually changes, so repeated calls with the same icon only
    /// update the brush and tooltip.
    /// </summary>
    internal void SetStateIcon(string icon, string brush = "Icon-Default", string tooltip = "Toggle Engine")
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            StateIcon.BorderBrush = (Brush)FindResource(brush);
            if (StateIcon.Icon != icon)
                StateIcon.FadeIn(0.33, 1, 0);
            StateIcon.Icon = icon;
            StateIcon.ToolTip = tooltip;
        }));
    }

    /// <summary>
    /// Shows the EngineRect overlay and a red engine-off icon. Build_EngineResumed reverses both.
    /// </summary>
    private void Build_EngineSuspended()
    {
        EngineRect.FadeInAndShow(0.15, 0);
        SetStateIcon("shell-engine-off", "Accent-Red", "Engine Suspended. Click to resume.");
    }

    /// <summary>
    /// Any change of a node's render intent calls B.Rerender.
    /// </summary>
    private static void G_AfterNodeRenderIntentChanged(Node sender)
    {
        B.Rerender();
    }

    /// <summary>
    /// For Output or Utility target nodes whose UpdateParity returns false, NearestHeightfield
    /// takes the Id found by B.FindNearestHeightfield, or 0 when that returns null. The target node
    /// is then passed to B.SafelyBuildNode in every case.
    /// </summary>
    private static void G_AfterNodeConnected(Node fromNode, Port fromPort, Node toNode, Port toPort)
    {
        if ((toNode.Metadata.Classification is Classification.Output or Classification.Utility) && !toNode.UpdateParity())
        {
            toNode.NearestHeightfield = Gaea.B.FindNearestHeightfield(ref toNode)?.Id ?? 0;
        }

        B.SafelyBuildNode(toNode);
    }

    /// <summary>
    /// The wait cursor is set only when O.AllowCursorOverride allows it. SetStateIcon is called
    /// outside the posted action because it posts its own work.
    /// </summary>
    private void Build_BuildStarted(Node node)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            if (O.AllowCursorOverride) Mouse.OverrideCursor = Cursors.Wait;
            NodeProgress.LastHot = true;
            NodeProgress.UpdateVisual();
            StateIcon.State = QIconState.LoopAnimation;
        }));
        SetStateIcon("shell-activity-heartbeat", "Accent-Blue", "Engine on. Build in progress. DO NOT SUSPEND!");
    }

    /// <summary>
    /// Undoes Build_BuildStarted: it clears the cursor override, resets the icon and marks the
    /// progress bar as not hot, then recounts the Ok nodes.
    /// </summary>
    private void Build_BuildFinished(Node node, BuildResult result, BuildContext buildContext)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            if (O.AllowCursorOverride) Mouse.OverrideCursor = null;
            ResetStateIcon();
            TotalTime.Text = B.Elapsed;
            NodeProgress.LastHot = false;
            NodeProgress.UpdateVisual();

            NodeProgress.Value = G.Nodes.Count(x => x.State == NodeState.Ok);
        }));
        if (node.Id == PGraph.LastSelectedNodeId) B.EmitEnginLastRunTime();
    }

    /// <summary>
    /// Engine.Progress.Amount is read when the posted action runs, not when the event was raised.
    /// </summary>
    private void Progress_ProgressUpdated()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => { Progress.Value = Engine.Progress.Amount; }));
    }

    /// <summary>
    /// DotsCount is at least 1 even for an empty graph. B.AssignBuildOrder is called after the dots
    /// are reloaded.
    /// </summary>
    private void Graph_SourceUpdated(object sender)
    {
        NodeProgress.DotsCount = Math.Max(1, G.Nodes.Count);
        NodeProgress.LoadControl();
        B.AssignBuildOrder();
    }

    /// <summary>
    /// The dropped string is a key into PluginRegistry.Metadata, and unknown keys or null payloads
    /// are ignored. A drop whose source is a Button clears IsDragging first, so no node is created
    /// for it.
    /// </summary>
    private void Grid_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(typeof(string)))
        {
            var tag = (string)e.Data.GetData(typeof(string));

            if (tag is null) return;

            NodeMetadata? nm = null;

            if (PluginRegistry.Metadata.TryGetValue(tag, out var value))
            {
                nm = value;
            }

            if (nm is null) return;

            if (e.Source is Button)
            {
                Toolbox.IsDragging = false;
            }

            if (Toolbox.IsDragging)
            {
                var p = e.GetPosition(graph.GraphCanvas);
                // Subtracting 100 here cancels the +100 that CreateToolboxItem adds. A drop at
                // (500, 300) passes (400, 200), and the node is placed at (500, 300).
                CreateToolboxItem(nm, new Float2((float)p.X - 100, (float)p.Y - 100));
            }

            Toolbox.IsDragging = false;
        }
    }

    private void Grid_DragOver(object sender, DragEventArgs e)
    {
        // Every drag over the area is accepted as a copy and marked handled.
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// With no position, the current mouse position on GraphCanvas is used. Because default is
    /// compared, an explicit (0, 0) is also treated as no position. The node is placed 100 px right
    /// of and below the point, so the mouse at (50, 80) gives (150, 180).
    /// </summary>
    internal void CreateToolboxItem(NodeMetadata metadata, Float2 position = default)
    {
        _mousePos = position == default
            ? Mouse.GetPosition(graph.GraphCanvas)
            : new Point(position.X, position.Y);

        graph.AddNode(metadata, new Float2((float)(_mousePos.X + 100), (float)(_mousePos.Y + 100)), true);
    }

    /// <summary>
    /// Key releases in the graph area go to O.Shell.Shell_KeyUp, so shell shortcuts work here too.
    /// </summary>
    private void GraphArea_KeyUp(object sender, KeyEventArgs e)
    {
        O.Shell.Shell_KeyUp(sender, e);
    }


    #region Graph Tabs 

    /// <summary>
    /// Selects the tab whose Index is 0, not the first item in the list.
    /// </summary>
    private void Graph_OnSelectFirstGraphTab()
    {
        SelectGraphTab(0);
    }

    private void Graph_OnCreateGraphTabs()
    {
        CreateGraphTabs();
    }

    private void GraphTabsListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        GraphTabSelectionChanged();
    }

    public event UpdateWorkspaceHandler UpdateWorkspace;

    /// <summary>
    /// When not loading, SetGraphLocationAndZoom is called before GraphTabIndex changes, so it
    /// still acts while the previous tab is current. When loading, the element refresh, selection
    /// clear and G.GraphTabChanged are skipped.
    /// </summary>
    internal void GraphTabSelectionChanged(bool IsLoading = false)
    {
        if (isDeleting) return;

        if (!IsLoading)
            graph.SetGraphLocationAndZoom();

        graph.RemoveDraggedConnection();
        if (GraphTabsListBox.SelectedItem != null)
            G.GraphTabIndex =
                (GraphTabsListBox.SelectedItem as GraphTab).Index;

        // Receives null when nothing is selected, because of the as cast.
        G.SetPreviewGraphIndex(GraphTabsListBox.SelectedItem as GraphTab);
        // If no tab matches GraphTabIndex, the first tab in the list is used. This requires at
        // least one tab to exist.
        var gTab = ProjectSession.Terrain.GraphTabs.FirstOrDefault(x => x.Index == G.GraphTabIndex) ?? ProjectSession.Terrain.GraphTabs[0];
        ProjectSession.CurrentTerrainState.SelectedTab = gTab.Index;

        // The chosen tab's stored zoom and viewport location are applied to the graph before
        // ApplyTransform.
        graph.ViewportZoom = gTab.ZoomFactor;
        graph.ViewportLocation = gTab.ViewportLocation.ToPoint();

        graph.ApplyTransform();
        graph.OnSourceUpdated();

        if (!IsLoading)
        {
            graph.UpdateGraphElements();
            graph.Selection.Clear(false);
            G.GraphTabChanged();
        }
    }

    private void MiNewGraphTab_OnClick(object sender, RoutedEventArgs e)
    {
        AddNewGraphTab();
    }

    /// <summary>
    /// CreateNewTab returns the new tab's Index, which is then selected through the list box.
    /// </summary>
    internal void AddNewGraphTab()
    {
        var i = CreateNewTab();
        SelectGraphTab(i);
    }

    /// <summary>
    /// Creates the graph tabs from the terrain's graph tab list.
    /// </summary>
    /// <param name="skipSelect">if set to <c>true</c>, the current graph tab is not selected again.</param>
    internal void CreateGraphTabs(bool skipSelect = false)
    {
        // The selection handler is detached while ItemsSource and SelectedItem are reset, so
        // rebinding does not run GraphTabSelectionChanged. It is attached again below.
        GraphTabsListBox.SelectionChanged -= GraphTabsListBox_SelectionChanged;

        // wpf ignores a simple update sometimes... sometimes only works with an empty source
        GraphTabsListBox.ItemsSource = null;
        GraphTabsListBox.ItemsSource = ProjectSession.Terrain.GraphTabs;

        // Removing the handler before adding it keeps repeated calls from stacking duplicate
        // StatusChanged subscriptions.
        GraphTabsListBox.ItemContainerGenerator.StatusChanged -= ItemContainerGenerator_StatusChanged;
        GraphTabsListBox.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;

        // Stays null when no tab has the current GraphTabIndex.
        GraphTabsListBox.SelectedItem = ProjectSession.Terrain.GraphTabs.FirstOrDefault(x => x.Index == G.GraphTabIndex);

        if (GraphTabsListBox != null) GraphTabsListBox.SelectionChanged += GraphTabsListBox_SelectionChanged;

        // SelectGraphTab runs with the selection handler attached again, so a selection change
        // here does reach GraphTabSelectionChanged.
        if (!skipSelect)
            SelectGraphTab(G.GraphTabIndex);

        O.Explorer.RefreshDataView();
        ShowHideGraphTabs();
    }

    /// <summary>
    /// Containers only exist once the generator reports ContainersGenerated. Each tab container
    /// then gets its swatch border, a context menu and an opening hook, and the first container is
    /// tagged "lefttab".
    /// </summary>
    private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
    {
        if (GraphTabsListBox.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
        {
            var first = false;
            foreach (var item in GraphTabsListBox.Items)
            {
                if (item is not GraphTab gTab) continue;
                var lbi = (ListBoxItem)GraphTabsListBox.ItemContainerGenerator.ContainerFromItem(gTab);
                if (lbi is null) continue;

                lbi.BorderBrush = ElementHelper.GetSwatch(gTab.Color);
                lbi.ContextMenu = CreateContextMenuForTab(gTab);
                // The move submenu is rebuilt each time the menu opens, so it lists the tabs that
                // exist at that moment.
                lbi.ContextMenuOpening += (_, _) =>
                {
                    UpdateContextMenuForTab(lbi, gTab);
                };
                if (!first)
                {
                    lbi.Tag = "lefttab";
                    first = true;
                }
            }
        }
    }

    /// <summary>
    /// Item order matters: index 0 is the "Tab to group" entry, which UpdateContextMenuForTab fills
    /// with destinations. Each swatch item stores its swatch name in Tag and the tab in
    /// DataContext, and MiColorGraphTab_Click reads both.
    /// </summary>
    private ContextMenu CreateContextMenuForTab(GraphTab gTab)
    {
        var contextMenu = new ContextMenu();
        var move = new MenuItem { Header = "Tab to group", Icon = "stack-push" };

        contextMenu.Items.Add(move);
        contextMenu.Items.Add(new Separator());
        var rename = new MenuItem { Header = "Rename", DataContext = gTab };
        rename.Click += MiRenameGraphTab_Click;
        contextMenu.Items.Add(rename);
        var delete = new MenuItem
            { Header = "Delete", BorderBrush = FindResource("Accent-Red") as SolidColorBrush, Icon = "square-rounded-x", DataContext = gTab };
        delete.Click += MiDeleteGraphTab_Click;
        contextMenu.Items.Add(delete);
        
        var colorHeader = new MenuItem { Header = "Color", IsEnabled = false };
        contextMenu.Items.Add(colorHeader);

        var wrapPanel = new WrapPanel
            { Width = 150, Orientation = Orientation.Horizontal, Margin = new Thickness(0) };
        var brd = FindResource("ColorSwatchMenu") as Style;
        foreach (var c in ElementHelper.Swatches)
        {
            var b = ElementHelper.GetSwatch(c);
            var mni = new MenuItem
            {
                Style = brd,
                Padding = new Thickness(2, 0, 2, 0),
                Margin = new Thickness(2, 2, 2, 2),
                MinWidth = 20,
                Width = 20,
                Height = 20,
                Background = b,
                BorderBrush = b,
                Tag = c,
                DataContext = gTab
            };

            mni.Click += MiColorGraphTab_Click;
            wrapPanel.Children.Add(mni);
        }

        contextMenu.Items.Add(wrapPanel);

        return contextMenu;
    }

    /// <summary>
    /// Clears and refills the first menu item with one entry per other tab, each with Tag set to
    /// that tab's Index. A final "New Graph" entry has no Tag, which MoveTabItemsToGroup tells
    /// apart by its header text.
    /// </summary>
    private void UpdateContextMenuForTab(ListBoxItem lbi, GraphTab gTab)
    {
        var contextMenu = lbi.ContextMenu;
        var rename = (MenuItem)contextMenu.Items[0];
        rename.Items.Clear();
        foreach (var tab in ProjectSession.Terrain.GraphTabs)
        {
            if (gTab.Index == tab.Index) continue;
            var tabItem = new MenuItem() { Header = tab.Name, Tag = tab.Index };
            tabItem.Click += MoveTabItemsToGroup;
            rename.Items.Add(tabItem);
        }

        // Adds a separator only when other tabs are listed above "New Graph".
        if (ProjectSession.Terrain.GraphTabs.Count > 1)
            rename.Items.Add(new Separator());

        var memi = new MenuItem() { Header = "New Graph" };
        memi.Click += MoveTabItemsToGroup;

        rename.Items.Add(memi);
    }

    /// <summary>
    /// Acts only on a menu item whose Tag is a string swatch name and whose DataContext is a
    /// GraphTab. The color is stored only when that tab's container exists, and the tabs are then
    /// rebuilt.
    /// </summary>
    private void MiColorGraphTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: not null } mni) return;

        if (mni.Tag is not string colour) return;

        var listBox = GraphTabsListBox;

        if (mni.DataContext is GraphTab gTab)
        {
            U.Add(U.GraphModified("Graph color changed."));

            // Access the ListBoxItem container
            if (listBox.ItemContainerGenerator.ContainerFromItem(gTab) is ListBoxItem listBoxItem)
            {
                var newColor = ElementHelper.GetSwatch(colour);
                listBoxItem.BorderBrush = newColor;
                gTab.Color = colour;
                CreateGraphTabs();
            }
        }
    }

    /// <summary>
    /// The undo entry is recorded when the popup opens, before the user confirms a name. The popup
    /// is placed relative to the tab list, 10 px in and 2 px down, and is at least 96 px wide.
    /// </summary>
    private void MiRenameGraphTab_Click(object sender, RoutedEventArgs e)
    {
        var groupData = (sender as MenuItem)?.DataContext;

        if (groupData is GraphTab gd)
        {
            U.Add(U.GraphModified("Graph tab (" + gd.Name + ") renamed"));

            editablePopup.PlacementTarget = GraphTabsListBox;
            editablePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            editablePopup.HorizontalOffset = nudge;
            editablePopup.VerticalOffset = 2;
            editablePopup.DataContext = gd;
            editablePopup.MinWidth = 96;
            editablePopup.Width = Math.Max(96, GraphTabsListBox.ActualWidth);
            editablePopup.ShowPopup(gd.Name);
        }
    }

    private void EditablePopup_EditSuccess(object sender, string text)
    {
        // Empty or whitespace-only names are ignored. Other input is stored as typed, without
        // trimming.
        if (string.IsNullOrEmpty(text.Trim())) return;

        var ctx = editablePopup.DataContext;
        if (ctx is GraphTab gd)
        {
            // First requires a tab with the same Index to still exist when the edit completes.
            var tab = ProjectSession.Terrain.GraphTabs.First(g => g.Index == gd.Index);
            tab.Name = text;
            CreateGraphTabs();
        }
    }

    private void MiDeleteGraphTab_Click(object sender, RoutedEventArgs e)
    {
        // The last remaining tab cannot be deleted. CreateNewTab and GraphTabSelectionChanged both
        // rely on at least one tab existing.
        if (ProjectSession.Terrain.GraphTabs.Count == 1)
        {
            this.MBox("You must have at least one graph tab in your project. You cannot delete this tab until you create another one.", "Cannot delete tab", MessageBoxButton.OK, QTaskDialogIcon.Warning);
            return;
        }

        if (sender is MenuItem menuItem)
        {
            if (menuItem.DataContext is GraphTab graphTab)
            {
                var result = this.MBox("Are you sure you want to delete this Graph \"" + graphTab.Name + "\" ",
                    "Delete Group \"" + graphTab.Name + "\" ?",
                    MessageBoxButton.YesNo, QTaskDialogIcon.Information);
                if (result.Result == QTaskDialogButtonResult.Yes)
                    DeleteGraphTab(((GraphTab)menuItem.DataContext).Index);
            }
        }
    }

    /// <summary>
    /// The default name is "Graph N", with N one more than the tab count, so with 2 tabs the new
    /// one is "Graph 3". The Index is one above the largest existing Index, so after deletions of
    /// tabs 0 and 2 the next is 3. The color cycles through the swatches by Index.
    /// </summary>
    internal int CreateNewTab(string name = "", bool skipUndo = false)
    {
        string n = null;
        n = string.IsNullOrEmpty(name) ? $"Graph {ProjectSession.Terrain.GraphTabs.Count + 1}" : name;
        if (!skipUndo) U.Add(U.GraphModified($"New graph tab ({n}) added"));

        var i = ProjectSession.Terrain.GraphTabs.Max(x => x.Index) + 1;

        var gTab = new GraphTab
            { Name = n, Index = i, Color = ElementHelper.Swatches[i % ElementHelper.Swatches.Length], ViewportLocation = new Float2((float)graph.StartPoint) };
        ProjectSession.Terrain.GraphTabs.Add(gTab);

        // CreateGraphTabs still selects the previous tab, because GraphTabIndex changes only
        // afterwards. Callers such as AddNewGraphTab then select the new one.
        CreateGraphTabs();
        G.GraphTabIndex = gTab.Index;

        return gTab.Index;
    }

    /// <summary>
    /// Matches by GraphTab.Index, not list position. If no tab matches, the list selection is
    /// unchanged, but SelectedTab is still set to the requested index.
    /// </summary>
    internal void SelectGraphTab(int index)
    {
        for (var i = 0; i < GraphTabsListBox.Items.Count; i++)
        {
            if ((GraphTabsListBox.Items[i] as GraphTab).Index != index) continue;
            
            GraphTabsListBox.SelectedItem = GraphTabsListBox.Items[i];
            break;
        }
        ProjectSession.CurrentTerrainState.SelectedTab = index;
    }

    /// <summary>
    /// Groups, nodes and notes on the tab are copied to arrays before deletion, so the source
    /// collections are not changed while being enumerated.
    /// </summary>
    internal void DeleteGraphTab(int index)
    {
        if (GraphTabsListBox.Items.Count >= 1) U.Add(U.GraphModified("Graph tab deleted"));

        var toDelGroups = graph.Groups.Where(x => x.GraphIndex == index).ToArray();
        foreach (var group in toDelGroups)
            graph.DeleteGroupElement(group, false, false);

        var toDelNodes = graph.Source.Values.Where(x => x.GraphIndex == index).ToArray();
        foreach (var node in toDelNodes)
            graph.DeleteNodeElement(node, false);

        var toDelNotes = graph.Notes.Where(x => x.GraphIndex == index).ToArray();
        foreach (var note in toDelNotes)
            graph.DeleteNote(note, false);

        // From here until the flag is cleared, selection changes caused by the removal are ignored
        // by GraphTabSelectionChanged.
        isDeleting = true;
        var tab = ProjectSession.Terrain.GraphTabs.FirstOrDefault(x => x.Index == index);
        if (tab != null)
            ProjectSession.Terrain.GraphTabs.Remove(tab);

        var newIndex = ProjectSession.Terrain.GraphTabs.Min(x => x.Index);

        if (GraphTabsListBox.Items.Count > 0)
        {
            // Prefers the tab just below the deleted Index. Deleting 3 from tabs 0, 1, 2, 3 picks
            // 2. Deleting 1 from tabs 0, 1, 3 gives max(0, 0) = 0.
            var preferredIndex = Math.Max(newIndex, index - 1);
            G.GraphTabIndex = ProjectSession.Terrain.GraphTabs.Any(x => x.Index == preferredIndex) ? preferredIndex : newIndex;
            GraphTabsListBox.SelectedIndex = G.GraphTabIndex;
        }

        isDeleting = false;
        // After the flag is cleared, the tabs are rebound and GraphTabSelectionChanged applies the
        // chosen tab's viewport.
        CreateGraphTabs();

        GraphTabSelectionChanged();
    }

    /// <summary>
    /// Gives the whole tab list the selected tab's border brush, but only when its container exists
    /// and uses a SolidColorBrush.
    /// </summary>
    private void GraphTabsListBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var listBox = GraphTabsListBox;
        if (listBox.SelectedItem is GraphTab graphTab)
        {
            if (listBox.ItemContainerGenerator.ContainerFromItem(graphTab) is ListBoxItem listBoxItem && listBoxItem.BorderBrush is SolidColorBrush )
            {
                GraphTabsListBox.BorderBrush = listBoxItem.BorderBrush;
            }
        }
    }

    #endregion

    /// <summary>
    /// For each node, the connections on its inputs and outputs are reassigned to the target tab. A
    /// connection whose far node stays on another tab becomes a portal, and its element is removed
    /// from the canvas. A node leaves its group when that group lives on a different tab.
    /// </summary>
    internal void MoveElementsToTab(List<Element> elements, int index)
    {
        var makePortals = new List<ConnectionElement>();
        var parsedCons = new List<ConnectionElement>();
        foreach (var item in elements)
        {
            if (item is NodeElement ne)
            {
                if (ne.Group != 0)
                {
                    var group = O.Graph.Groups.FirstOrDefault(x => x.Id == ne.Group);
                    if (group is not null && group.GraphIndex != index) group.RemoveChildren(ne);
                }

                foreach (var port in ne.Node.Ins)
                {
                    if (!port.IsConnected) continue;
                    var con =
                        graph.Connections.FirstOrDefault(x => x.Connection == port.Connection)!;
                    parsedCons.Add(con);
                    con.GraphIndex = index;

                    // For an input port, the node at Connection.Target is the other end of the
                    // connection. If that node is on another tab, the link is kept as a portal
                    // instead of being drawn.
                    if (port.Connection!.Target!.Parent.GraphIndex != index)
                    {
                        graph.CreatePortalConnection(con);
                        makePortals.Add(con);
                    }
                }

                foreach (var port in ne.Node.Outs)
                {
                    // Only the first connection element whose Target is this output port is
                    // handled for each port.
                    var ce = graph.Connections.FirstOrDefault(x => x.Connection.Target == port);
                    if (ce == null) continue;

                    var con =
                        graph.Connections.FirstOrDefault(x => x.Connection == ce.Connection)!;
                    parsedCons.Add(con);
                    con.GraphIndex = index;

                    if (ce.Connection.Parent!.Parent!.GraphIndex != index)
                    {
                        graph.CreatePortalConnection(con);
                        makePortals.Add(con);
                    }
                }

                if (makePortals.Count > 0)
                {
                    foreach (var con in makePortals)
                    {
                       graph.GraphCanvas.Children.Remove(con);
                    }
                }
            }
            else
            {
                // Connection elements in the list that no node already handled become portals when
                // exactly one of their two end nodes is on the target tab.
                if (item is ConnectionElement ce && !parsedCons.Contains(ce))
                {
                    if (((ce.Connection.Target!.Parent.GraphIndex == index) && (ce.Connection.Parent.Parent.GraphIndex != index)) || 
                        ((ce.Connection.Target.Parent.GraphIndex != index) && (ce.Connection.Parent.Parent.GraphIndex == index)))
                    {
                        graph.CreatePortalConnection(ce);
                        graph.GraphCanvas.Children.Remove(ce);
                    }
                }
            }
        }

        // we need to switch tabs to get the right panning
        SelectGraphTab(index);
    }

    /// <summary>
    /// Resets the UI. This should reset EVERYTHING back to a default state as if the app just loaded.
    /// </summary>
    public void Reset(bool skipViewportInit = false)
    {
        // Clears selection and graph content first, then rebuilds the tabs without reselecting.
        // SetInitialViewport runs unless the caller skips it.
        graph.ClearAllSelection();
        graph.ClearGraph();
        CreateGraphTabs(true);
        O.Graph.Selection.Clear();
        if (!skipViewportInit)
            graph.SetInitialViewport();

    }

    /// <summary>
    /// Asks the user to confirm; No or Cancel leaves the group unchanged.
    /// </summary>
    private void Graph_ConvertGroupToTab(GroupElement groupElement)
    {
        var msg = this.MBox(DalsaTec.Gaea.Resources.Localization.Messages.GraphArea_ConvertGroupToTab_Msg,
            DalsaTec.Gaea.Resources.Localization.Messages.GraphArea_ConvertGroupToTab_Title, MessageBoxButton.YesNo,
            QTaskDialogIcon.Warning);
        if (msg.Result == QTaskDialogButtonResult.Cancel || msg.Result == QTaskDialogButtonResult.No) return;
        
        ConvertGroupToTab(groupElement);
    }

    /// <summary>
    /// Locked groups are never converted. The new tab is named after the group's DisplayName and
    /// records its own undo entry.
    /// </summary>
    internal void ConvertGroupToTab(GroupElement groupElement)
    {
        if (groupElement.Group.IsLocked) return;
        var newIndex = CreateNewTab(groupElement.DisplayName, false);
        MoveGroupElements(groupElement, newIndex);

        graph.DeleteGroupElement(groupElement, false, false); //passes down deleting all attached items too
    }

    /// <summary>
    /// Each child id is looked up in graph.Source and graph.Notes, and matches are moved to the new
    /// tab. Connections touching the group become portals when exactly one end is a child.
    /// Connections that belonged to the group move to the new tab and lose their group id (set to
    /// 0).
    /// </summary>
    private void MoveGroupElements(GroupElement groupElement, int newTabId)
    {
        var els = new List<Element>();

        var data = groupElement.DataContext;
        if (data is Group g)
        {
            foreach (var id in g.Children)
            {
                foreach (var node in graph.Source)
                {
                    if (node.Key == id)
                    {
                        node.Value.SetGraphIndex(newTabId);
                        els.Add(node.Value);
                    }
                }

                foreach (var note in graph.Notes)
                {
                    if (note.Id == id)
                    {
                        note.Note.GraphIndex = newTabId;
                        els.Add(note);
                    }
                }
            }

            graph.AffectedConnections.Clear();
            var makePortals = new List<ConnectionElement>();

            foreach (var cons in graph.Connections.Where(x =>
                         g.Children.Contains(x.Connection.ParentId()) ||
                         g.Children.Contains(x.Connection.TargetNodeId())))
            {
                if (g.Children.Contains(cons.Connection.TargetNodeId()) && !g.Children.Contains(cons.Connection.ParentId()))
                {
                    graph.CreatePortalConnection(cons);
                    makePortals.Add(cons);
                }

                if (!g.Children.Contains(cons.Connection.TargetNodeId()) && g.Children.Contains(cons.Connection.ParentId()))
                {
                    graph.CreatePortalConnection(cons);
                    makePortals.Add(cons);
                }

                if (cons.Group == groupElement.Id)
                {
                    cons.SetGraphIndex(newTabId);
                    cons.Group = 0;
                }
            }

            if (makePortals.Count > 0)
            {
                foreach (var cons in makePortals)
                {
                    graph.GraphCanvas.Children.Remove(cons);
                }
            }

            // MoveElementsToTab then repeats the per-node connection pass and selects the new tab.
            MoveElementsToTab(els, newTabId);
            graph.RefreshAll();
        }
    }

    /// <summary>
    /// The exact type check excludes any subclass of GroupElement.
    /// </summary>
    private void MiConvertGroupToTab_OnClick(object sender, RoutedEventArgs e)
    {
        if (graph.SelectedItem == null || graph.SelectedItem.GetType() != typeof(GroupElement)) return;
        ConvertGroupToTab(graph.SelectedItem as GroupElement);
    }

    internal void ConvertTabToGroup(Index id)
    {
        
    }

    /// <summary>
    /// Moves every note, node and connection on the current tab into a new group on the destination
    /// tab. A single undo entry is recorded, so CreateNewTab is called with skipUndo.
    /// </summary>
    private void MoveTabItemsToGroup(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        var currentGraph = ProjectSession.Terrain.GraphTabs.FirstOrDefault(x => x.Index == G.GraphTabIndex)?.Name;
        var result = this.MBox(DalsaTec.Gaea.Resources.Localization.Messages.GraphArea_MoveTabItemsToGroup_Msg,
            string.Format(DalsaTec.Gaea.Resources.Localization.Messages.GraphArea_MoveTabItemsToGroup_Title, currentGraph), MessageBoxButton.YesNo,
            QTaskDialogIcon.Warning);
        if (result.Result == QTaskDialogButtonResult.Cancel || result.Result == QTaskDialogButtonResult.No) return;

        var newGraph = mi.Header.ToString() == "New Graph";

        U.Add(U.GraphModified($"({currentGraph}) Tab converted to group"));

        var oldTab = G.GraphTabIndex;
        var index = newGraph
            ? CreateNewTab(skipUndo: true)
            : (int)mi.Tag;
        // CreateNewTab moves GraphTabIndex to the new tab, so it is restored here. The filters
        // below must pick items from the tab being emptied.
        G.GraphTabIndex = oldTab;

        var toMove = new List<Element>();
        
        foreach (var note in graph.Notes.Where(x => x.Note.GraphIndex == G.GraphTabIndex))
        {
            toMove.Add(note);
            note.SetGraphIndex(index);
        }

        foreach (var node in graph.Source.Values.Where(x => x.Node.GraphIndex == G.GraphTabIndex))
        {
            toMove.Add(node);
            node.SetGraphIndex(index);
        }

        var extents = GetExtents(toMove);
        
        var group = G.AddGroup(new Group());
        group.Name = currentGraph;

        // The group is extents plus 70 wide, but at least 560, and extents plus 90 high, but at
        // least 400. An extents width of 700 gives 770, and a width of 300 gives 560.
        var calcWidth = extents.Width + 70 > 560 ? extents.Width + 70 : 560;
        var calcHeight = extents.Height + 90 > 400 ? extents.Height + 90 : 400;

        // Without positive extents, the group is placed at the viewport location offset by (200,
        // 100). In both cases it is then shifted 30 left and 40 up.
        var vpX = extents.Left > 0 ? extents.Left : O.Graph.ViewportLocation.X + 200;
        var vpY = extents.Top > 0 ? extents.Top : O.Graph.ViewportLocation.Y + 100;
        var groupElem = graph.AddGroup(group, new Float2(vpX - 30, vpY - 40), new Float2(calcWidth, calcHeight));
        
        group.GraphIndex = index;
        groupElem.GraphIndex = index;

        // Every connection on the source tab moves with the items and joins the new group.
        foreach (var connectionElement in graph.Connections.Where(x => x.GraphIndex == G.GraphTabIndex))
        {
            connectionElement.SetGraphIndex(index);
            connectionElement.Group = group.Id;
        }

        // Set before AddChildren and MoveElementsToTab, which end by selecting the destination
        // tab.
        G.GraphTabIndex = index;
        groupElem.AddChildren(toMove);
        MoveElementsToTab(toMove, index);
    }

    /// <summary>
    /// An empty list gives a default Rect, so the caller falls back to the minimum size and the
    /// viewport position. Bounds start from the first element's Position and actual size, then
    /// widen using each element's Canvas left and top.
    /// </summary>
    private static Rect GetExtents(List<Element> elements)
    {
        if (elements.Count <= 0) return default;

        var first = elements[0];
        double x1 = first.Position.X;
        double y1 = first.Position.Y;
        var x2 = first.Position.X + first.ActualWidth;
        var y2 = first.Position.Y + first.ActualHeight;

        foreach (var item in elements)
        {
            if (item is null) continue;
            var left = Canvas.GetLeft(item);
            var top = Canvas.GetTop(item);
            if (left < x1) x1 = left;
            if (top < y1) y1 = top;
            if (left > x2) x2 = left;
            if (top > y2) y2 = top;
        }

        // Pads 200 on the right and 100 at the bottom. First element at (100, 50) sized 150×80,
        // second at left 400: the corners become (100, 50) and (600, 230), a 500×180 rect.
        return new Rect(new Point(x1, y1), new Point(x2 + 200, y2 + 100));
    }

    /// <summary>
    /// The property editor's controls are regenerated only if an editor currently exists.
    /// </summary>
    private static void Graph_NodeReset()
    {
        if (O.PropertyArea.editor != null)
            O.PropertyArea.editor.GenerateControls();
    }

    private void Graph_NodeMutate()
    {
        if (O.PropertyArea.editor != null)
            O.PropertyArea.editor.GenerateControls();
    }

    /// <summary>
    /// G.GraphChanged supplies a tab Index, which is selected in the tab list.
    /// </summary>
    private void Graph_GraphChanged(int index)
    {
        SelectGraphTab(index);
    }

    /// <summary>
    /// The engine is suspended while the nodes are added and resumed afterwards. Nodes are
    /// processed left to right. For each unconnected input a File node is placed 300 px left, and
    /// for each unconnected output an Export node is placed 400 px right.
    /// </summary>
    internal void CreateBridgeNodes(Node[] nodes, bool @in, bool @out, bool primaryOnly)
    {
        B.SetSuspend();
        foreach (var node in nodes.OrderBy(x=>x.Position.X))
        {
            var ins = @in ? node.Ins.Where(x => !primaryOnly || x.IsPrimary()).ToArray() : Array.Empty<Port>();
            var outs = @out ? node.Outs.Where(x => !primaryOnly || x.IsPrimary()).ToArray() : Array.Empty<Port>();

            var oy = 0f;
            var parent = node.NodeElement();
            foreach (var port in ins)
            {
                if (port.IsConnected)
                {
                    // Connected ports still advance the 100 px row offset, so each new node lines
                    // up with its port's row.
                    oy += 100;
                    continue;
                }

                var newNode = graph.AddNode("File",new Float2(node.Position.X - 300, node.Position.Y + oy));
                graph.CreateConnection(newNode, newNode.GetPort("Out"), parent, parent.GetPort(port.Name));
                var f = newNode.Node as Import;

                // A single node gives the port name. With several nodes the name is prefixed, so
                // node "A" with port "In" becomes "A_In".
                f.Name = nodes.Length > 1 ? $"{node.Name}_{port.Name}" : port.Name;
                // The property change on the new node goes through
                // O.PropertyArea.Editor_CommandExecuted rather than a direct assignment.
                O.PropertyArea.Editor_CommandExecuted(f, typeof(Import).GetProperty(nameof(Import.HoudiniIn)), "HoudiniIn");

                newNode.UpdateNodeName();
                oy += 100;
            }

            oy = 0;
            foreach (var port in outs)
            {
                if (port.IsConnected)
                {
                    oy += 100;
                    continue;
                }

                var newNode = graph.AddNode("Export", new Float2(node.Position.X + 400, node.Position.Y + oy));
                graph.CreateConnection(parent, parent.GetPort(port.Name), newNode, newNode.GetPort("In"));
                var f = newNode.Node as Export;
                f.Name = nodes.Length > 1 ? $"{node.Name}_{port.Name}" : port.Name;
                O.PropertyArea.Editor_CommandExecuted(f, typeof(Export).GetProperty(nameof(Export.PrepBridge)), "PrepBridge");
                newNode.UpdateNodeName();
                oy += 100;
            }
        }

        B.SetSuspend(false);
        O.Explorer.RecreateVariables();
        graph.RedrawConnections();
    }

    /// <summary>
    /// Like CreateBridgeNodes, but it adds MacroPort nodes, 300 px left for inputs and 500 px right
    /// for outputs. Connected ports are skipped without advancing the offset, so new nodes pack
    /// together.
    /// </summary>
    internal void CreateMacroPorts(Node[] nodes, bool @in, bool @out, bool primaryOnly)
    {
        B.SetSuspend();

        foreach (var node in nodes.OrderBy(x => x.Position.X))
        {
            var ins = @in ? node.Ins.Where(x => !primaryOnly || x.IsPrimary()).ToArray() : Array.Empty<Port>();
            var outs = @out ? node.Outs.Where(x => !primaryOnly || x.IsPrimary()).ToArray() : Array.Empty<Port>();

            var oy = 0f;
            var parent = node.NodeElement();

            foreach (var port in ins)
            {
                if (port.IsConnected)
                    continue;

                var newNode = graph.AddNode("MacroPort", new Float2(node.Position.X - 300, node.Position.Y + oy));
                graph.CreateConnection(newNode, newNode.GetPort("Out"), parent, parent.GetPort(port.Name));

                if (newNode.Node is MacroPort cp)
                {
                    // The node name is used as a prefix when several nodes are processed or when a
                    // MacroPort already has the port's name. Node "A" port "Out" becomes "A_Out".
                    cp.Name = (G.Graph.Nodes.Values.Any(x => x is MacroPort m && m.Name == port.Name) || nodes.Length > 1)
                        ? $"{node.Name}_{port.Name}"
                        : port.Name;

                    cp.Direction = TransferDirection.Input;
                    cp.Display = MacroPort.ToDisplayIntent(port.RenderIntent);
                    // A port that is not required yields an optional macro port. Direction and
                    // display intent are copied from the source port.
                    cp.IsOptional = !port.IsRequired;
                }

                newNode.UpdateNodeName();

                oy += 100;
            }

            oy = 0;

            foreach (var port in outs)
            {
                if (port.IsConnected)
                    continue;

                var newNode = graph.AddNode("MacroPort", new Float2(node.Position.X + 500, node.Position.Y + oy));
                graph.CreateConnection(parent, parent.GetPort(port.Name), newNode, newNode.GetPort("In"));

                if (newNode.Node is MacroPort dw)
                {
                    dw.Name = (G.Graph.Nodes.Values.Any(x => x is MacroPort m && m.Name == port.Name) || nodes.Length > 1)
                        ? $"{node.Name}_{port.Name}"
                        : port.Name;
                    dw.Direction = TransferDirection.Output;
                    dw.Display = MacroPort.ToDisplayIntent(port.RenderIntent);
                    dw.IsOptional = !port.IsRequired;
                }

                newNode.UpdateNodeName();

                oy += 100;
            }
        }

        B.SetSuspend(false);
        O.Explorer.RecreateVariables();
        graph.RedrawConnections();
    }

    private void BtnZoomActual_OnClick(object sender, RoutedEventArgs e)
    {
        graph.Zoom100();
    }

    private void BtnZoomIn_OnClick(object sender, RoutedEventArgs e)
    {
        GraphZoomIn();
    }

    private void BtnZoomOut_OnClick(object sender, RoutedEventArgs e)
    {
        GraphZoomOut();
    }

    internal void GraphZoomIn()
    {
        // Each click changes zoom by 0.1; ApplyTransform has to run for the new zoom to show.
        graph.ViewportZoom += .1;
        graph.ApplyTransform();
    }

    internal void GraphZoomOut()
    {
        graph.ViewportZoom -= .1;
        graph.ApplyTransform();
    }

    #endregion Methods

    /// <summary>
    /// Clicking the state icon calls B.ToggleSuspend. The suspend and resume events then update the
    /// icon.
    /// </summary>
    private void StateIcon_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        B.ToggleSuspend();
    }
}
