/*
 * Builds and refreshes the window's bookmark menu and bookmark buttons, the menu for moving
 * selected graph items to another tab, and the menu for toggling output ports as portals. It also
 * handles window-level events such as maximize, close, docking and interface scale. Bookmarks are
 * node ids kept in the current terrain state's NodeBookmarks; adding or removing one records an
 * undo entry and then rebuilds both the menu and the button strip through UpdateBookmarkMenu.
 * Menus are rebuilt from scratch whenever they open or change, and each item's Tag holds the node
 * id, tab index or Port that its click handler reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AvalonDock;
using Microsoft.Web.WebView2.Core;
using DalsaTec.Gaea.Areas;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Resources.Localization;
using Serilog;
using Babel.Licensing;
using System.Windows.Threading;
using static DalsaTec.Gaea.Debug;

namespace DalsaTec.Gaea;

public partial class Shell
{
    #region Event methods

    internal void UpdateBookmarkMenu()
    {
        // Rebuilds the given menu so that "Add bookmark" is always its first item. A separator and
        // one RemovableMenuItem per bookmark follow only when bookmarks exist. The SubmenuClosed
        // handler is removed before it is added, so repeated rebuilds of the same menu keep
        // exactly one subscription.
        void CreateBookmarkMenu(MenuItem m)
        {
            Log.Verbose($"{L()}");
            m.SubmenuClosed -= BookmarkMenu_SubmenuClosed;
            m.SubmenuClosed += BookmarkMenu_SubmenuClosed;
            m.Items.Clear();

            var addBookmarkMenu = new MenuItem
            {
                Header = "Add bookmark", Icon = "bookmark-plus"
            };
            addBookmarkMenu.Click += AddBookmark_Click;
            m.Items.Add(addBookmarkMenu);

            var bookmarks = G.CurrentTerrain.State.NodeBookmarks;
            if (!bookmarks.Any()) return;

            m.Items.Add(new Separator());

            foreach (var bookmark in bookmarks)
            {
                // A bookmark whose node lookup or metadata access throws is logged and skipped, so
                // one stale id does not stop the rest of the menu from being built.
                try
                {
                    var bmNode = ProjectSession.FindNodeById(bookmark);
                    // The first callback navigates to the bookmarked node and the second removes
                    // the bookmark. Both capture the loop's id, and Tag keeps the same id on the
                    // item.
                    var mi = new RemovableMenuItem(() => BookmarkClicked(bookmark),
                        () => BookmarkClicked(bookmark, true))
                    {
                        Header = bmNode.Name,
                        Tag = bookmark,
                        Icon = bmNode.Metadata.FamilyIcon,
                        BorderBrush = WPF.GetToolboxBrush(bmNode.Metadata.Toolbox)
                    };
                    m.Items.Add(mi);
                }
                catch (Exception e)
                {
                    Log.Verbose($"{L()}: {e}");
                    Log.Error($"Bookmark item could not be created.");
                    Log.Error(e.ToString());
                }
            }
        }

        Log.Verbose($"{L()}");
        // Update bookmarks both in menu and below toolbar (if not hidden)
        CreateBookmarkMenu(O.GraphArea.GraphToolbar.mnuBookmarks);
        // The strip is cleared whether or not buttons follow, so hiding shortcuts or removing the
        // last bookmark leaves it empty.
        O.GraphArea.stackBookmarks.Children.Clear();
        var quickBookmarks = G.CurrentTerrain.State.NodeBookmarks;
        if (quickBookmarks.Any() && !User.Options.Interface.HideBookmarkShortcuts)
        {
            var baseButtonBookmark = (Style)FindResource("BookmarkButton");
            foreach (var bookmark in quickBookmarks)
            {
                try
                {
                    var bmNode = ProjectSession.FindNodeById(bookmark);
                    var button = new Button
                    {
                        Background = WPF.GetToolboxBrush(bmNode.Metadata.Toolbox),
                        Tag = bookmark,
                        ToolTip = bmNode.Name,
                        Style = baseButtonBookmark
                    };
                    // The handler reads the id back from the sender's Tag rather than from the
                    // loop variable; the int cast relies on Tag having been set to the bookmark id
                    // just above.
                    button.Click += (sender, _) => BookmarkClicked((int)((FrameworkElement)sender).Tag);
                    O.GraphArea.stackBookmarks.Children.Add(button);
                }
                catch (Exception e)
                {
                    Log.Verbose($"{L()}: {e}");
                    Log.Error($"Bookmark item could not be created.");
                    Log.Error(e.ToString());
                }
            }
        }

        // The explorer tree is rebuilt after every bookmark change as well.
        O.Explorer.RecreateTree();
    }

    /// <summary>
    /// Calls Reset on each RemovableMenuItem in the closed menu; the OfType filter skips the
    /// separator and the plain "Add bookmark" item.
    /// </summary>
    private void BookmarkMenu_SubmenuClosed(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem m) return;
        foreach (var item in m.Items.OfType<RemovableMenuItem>())
        {
            item.Reset();
        }
    }

    /// <summary>
    /// Does nothing without a current node. Otherwise it adds the id, records the undo entry,
    /// rebuilds menu and buttons, then refreshes state.
    /// </summary>
    private void AddBookmark_Click(object sender, RoutedEventArgs e)
    {
        Log.Verbose($"{L()}");
        if (G.CurrentNode == null) return;

        G.CurrentTerrain.State.NodeBookmarks.Add(G.CurrentNode.Id);
        U.Add(U.GraphModified($"Node {G.CurrentNode.Name} added to bookmark"));
        UpdateBookmarkMenu();
        G.RefreshState();
    }

    /// <summary>
    /// The value is a node id used as a key into the graph source and the bookmark collection.
    /// </summary>
    private void BookmarkClicked(int nodeId, bool remove = false)
    {
        Log.Verbose($"{L()}");
        // When the lookup returns null for the id, the click is ignored for both navigation and
        // removal.
        var ne = O.Graph.Source[nodeId];
        if (ne == null) return;
        
        if (!remove)
        {
            // Navigation is queued at Render priority, so it runs after the click handler returns
            // instead of inside it.
            Dispatcher.BeginInvoke(DispatcherPriority.Render,(Action)(() => GoToBookmark(nodeId)));
            return;
        }
        
        // The undo entry is recorded before the id is removed. The rebuild is also queued, so the
        // menu that raised this click is not cleared while its own handler is still running.
        U.Add(U.GraphModified($"Node {ne.Node.Name} removed from bookmarks"));
        G.CurrentTerrain.State.NodeBookmarks.Remove(nodeId);
        Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)UpdateBookmarkMenu);
    }

    internal void GoToBookmarkByIndex(int bookmarkIndex)
    {
        Log.Verbose($"{L()}");
        var bookmarks = G.CurrentTerrain.State.NodeBookmarks;
        // An out-of-range index is ignored.
        if (bookmarkIndex >= bookmarks.Count) return;
        // Indexes the collection in enumeration order, so with three bookmarks index 2 picks the
        // third enumerated id.
        GoToBookmark(bookmarks.ToArray()[bookmarkIndex]);
    }

    internal void GoToBookmark(int nodeId)
    {
        Log.Verbose($"{L()}");
        var ne = O.Graph.Source[nodeId];
        if (ne == null) return;

        // The tab is switched first, so that the selection, pan and zoom that follow act on the
        // graph that actually shows the node.
        if (G.CurrentTabIndex != ne.GraphIndex) O.GraphArea.SelectGraphTab(ne.GraphIndex);
        GraphArea.graph.Selection.Current = ne;
        ne.Select();
        O.Graph.PanToLocation(ne.Position);
        O.Graph.ZoomSelection();
        G.RefreshState();
    }

    /// <summary>
    /// Syncs the check marks with the user's graph options every time the menu opens; Zoom
    /// Selection is enabled only when at least one element is selected.
    /// </summary>
    private void MiDataViewAreaMenu_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        Log.Verbose($"{L()}");
        miZoomSelection.IsEnabled = O.Graph.Selection.All.Count >= 1;
        miShowGrid.IsChecked = User.Options.Graph.ShowGrid;
        miSnapToGrid.IsChecked = User.Options.Graph.SnapToGrid;
        miSnapToItems.IsChecked = User.Options.Graph.SnapToItems;
    }

    private void CommandSelectUpstreamFromMenu() => SelectAncestors();
    private void CommandSelectDownstreamFromMenu() => SelectDescendants();

    /// <summary>
    /// Performs the same sync for the Graph menu and also enables the selection-dependent commands;
    /// the Move To submenu is rebuilt on every opening.
    /// </summary>
    private void MiGraph_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        var isNodeSelected = G.CurrentNode != null;

        Log.Verbose($"{L()}");
        miZoomSelection2.IsEnabled = O.Graph.Selection.All.Count >= 1;
        miShowGrid2.IsChecked = User.Options.Graph.ShowGrid;
        miSnapToGrid2.IsChecked = User.Options.Graph.SnapToGrid;
        miSnapToItems2.IsChecked = User.Options.Graph.SnapToItems;
        miSelectAncestors.IsEnabled = isNodeSelected;
        miSelectDescendants.IsEnabled = isNodeSelected;
        PrepareMoveToMenu(MiMoveSelected2);

        // With at most one element selected and no group or stack selected, grouping, combining,
        // moving and stacking are all disabled. For example, a single selected node gives Count 1,
        // so all four items are disabled.
        if (O.Graph.Selection.All.Count <= 1 && !O.Graph.Selection.IsGroupSelected && !O.Graph.Selection.IsStackSelected)
        {
            miGroupUnGroup2.IsEnabled = false;
            miCombineNodes2.IsEnabled = false;
            MiMoveSelected2.IsEnabled = false;
            miStackUnStack.IsEnabled = false;
            return;
        }

        var groupedSelected = O.Graph.Selection.All.OfType<GroupElement>().FirstOrDefault();
        var nodeCount = O.Graph.Selection.All.OfType<NodeElement>().Count();
        // Group enables for any selected node or when the first selected group element is in Group
        // mode; Stack follows the same pattern with Stack mode; Combine needs at least two nodes.
        // For example, a lone selected stack with zero nodes enables Stack and disables Group.
        miGroupUnGroup2.IsEnabled = nodeCount >= 1 || groupedSelected?.Mode == GroupMode.Group;
        miCombineNodes2.IsEnabled = nodeCount >= 2; 
        miStackUnStack.IsEnabled = nodeCount >= 1 || groupedSelected?.Mode == GroupMode.Stack;
    }

    /// <summary>
    /// Lists every graph tab except the current one, each tagged with its tab index, and ends with
    /// a "New Graph" entry. MoveSelectedItemClicked recognises that entry by its header text, so
    /// the two strings must match.
    /// </summary>
    internal static void PrepareMoveToMenu(MenuItem m)
    {
        Log.Verbose($"{L()}");
        m.IsEnabled = true;
        m.Items.Clear();

        foreach (var tab in ProjectSession.Terrain.GraphTabs)
        {
            if (tab.Index == G.CurrentTabIndex) continue;
            var miGraph = new MenuItem { Header = tab.Name, Tag = tab.Index};
            miGraph.Click += MoveSelectedItemClicked;
            m.Items.Add(miGraph);
        }

        // With a single tab no tab entries are listed above, so the separator is skipped.
        if (ProjectSession.Terrain.GraphTabs.Count > 1) m.Items.Add(new Separator());
        
        var miNewGraph = new MenuItem { Header = "New Graph" };
        miNewGraph.Click += MoveSelectedItemClicked;
        m.Items.Add(miNewGraph);
    }

    private static void MoveSelectedItemClicked(object sender, RoutedEventArgs e)
    {
        Log.Verbose($"{L()}");
        if (sender is not MenuItem m) return;
        // The new-graph choice is detected by header text only; every other item is expected to
        // carry an int tab index in Tag.
        var newGraph = m.Header.ToString() == "New Graph";
        U.Add(U.GraphModified($"Selected items moved to ({m.Header.ToString()}) Tab"));

        int newGraphIndex;
        if (newGraph)
        {
            // Takes the last tab's index on the assumption that CreateNewTab appends the new tab
            // at the end of GraphTabs.
            O.GraphArea.CreateNewTab("", false);
            newGraphIndex = ProjectSession.Terrain.GraphTabs.Last().Index;
        }        
        else newGraphIndex = (int)m.Tag;

        // The current tab index is set before the move. Connections are filtered out of the moved
        // set, and ToList snapshots the selection before MoveElementsToTab changes it.
        G.CurrentTabIndex = newGraphIndex;
        var selected = O.GraphArea.graph.Selection.All.Where(x => x.Type != ElementType.Connection).ToList();
        O.GraphArea.MoveElementsToTab(selected, newGraphIndex);
        
        O.GraphArea.graph.RefreshAll();
        O.GraphArea.graph.RefreshAll();
    }

    /// <summary>
    /// Builds one item per output port of the first selected node: the primary port first if there
    /// is one, then the other ports sorted by name. Ports that are already portals get the x icon
    /// and a red accent border.
    /// </summary>
    internal void PopulateConvertToPortal(MenuItem m)
    {
        Log.Verbose($"{L()}");
        m.Items.Clear();
        var accentColor = (Brush)FindResource("Accent-Red");

        // Only the first selected element is looked at; if it is not a node, the menu stays empty
        // after the Clear above.
        if (O.Graph.Selection.All[0] is not NodeElement ne) return;

        var primaryPort = ne.Node.Outs.FirstOrDefault(x => x.IsPrimary());
        if (primaryPort != null)
        {
            var miPrimary = new MenuItem();
            if (primaryPort.IsPortal)
            {
                miPrimary.Icon = "square-rounded-x";
                miPrimary.BorderBrush = accentColor;
            }
            miPrimary.Header = primaryPort.Name;
            miPrimary.Tag = primaryPort;
            miPrimary.Click += MiPort_Click;
            m.Items.Add(miPrimary);
        }

        var otherPorts =
            from p in ne.Node.Outs
            where p.IsPrimary() == false
            orderby p.Name
            select p;

        foreach (var port in otherPorts)
        {
            var mi = new MenuItem();
            if (port.IsPortal)
            {
                mi.Icon = "square-rounded-x";
                mi.BorderBrush = accentColor;
            }
            mi.Header = port.Name;
            mi.Tag = port;
            mi.Click += MiPort_Click;
            m.Items.Add(mi);
        }
    }

    /// <summary>
    /// Toggles the portal state of the Port stored in the clicked item's Tag on the first selected
    /// node, resolving the port element by name.
    /// </summary>
    private static void MiPort_Click(object sender, RoutedEventArgs e)
    {
        Log.Verbose($"{L()}");
        if (sender is not MenuItem mi || mi.Tag == null) return;
        var selectedPort = mi.Tag as Port;
        if (O.Graph.Selection.All[0] is NodeElement ne)
        {
            var portElement = ne.GetPort(selectedPort!.Name);
            // Converting a port sets PortalState.SetByUser and removing one sets
            // PortalState.NetSelectable. In both branches the undo entry is recorded before the
            // change.
            if (!portElement.IsPortal)
            {
                U.Add(U.GraphModified($"{selectedPort.Name} converted to portal."));
                portElement.SetPortalState(PortalState.SetByUser);
                portElement.IsPortal = true;
            }
            else
            {
                U.Add(U.GraphModified($"{selectedPort.Name} portal removed."));
                portElement.SetPortalState(PortalState.NetSelectable);
                portElement.IsPortal = false;
            }

            // The node is reconstructed after the flag changes, and state is refreshed afterwards.
            ne.Construct();
            G.RefreshState();
        }
    }
    #endregion

    #region Undo

    /// <summary>
    /// Each call adds one subscription to each of the two events.
    /// </summary>
    public void UndoHandlers()
    {
        Log.Verbose($"{L()}");
        G.BeforeNodeAdded += G_BeforeNodeAdded;
        U.UndoApplied += U_UndoApplied;
    }

    /// <summary>
    /// For the two listed undo types, reselects the affected node. A seed undo also regenerates the
    /// property editor controls and rebuilds the node. The status line shows the description for
    /// every undo type.
    /// </summary>
    private static void U_UndoApplied(Undo undo)
    {
        Log.Verbose($"{L()}");
        switch (undo.Type)
        {
            case UndoType.NodeGlobalInterested:
                // The node variable is scoped to the whole switch, so the seed case reuses it with
                // a fresh lookup.
                var node = ProjectSession.FindNodeById(undo.ElementId);
                O.Graph.Source[node.Id].Select();
                O.PropertyArea.RefreshModifierUI();
                O.PropertyArea.RefreshModifiers();
                break;
            case UndoType.NodeSeed:
                node = ProjectSession.FindNodeById(undo.ElementId);
                O.Graph.Source[node.Id].Select();
                O.PropertyArea.editor?.GenerateControls();
                B.SafelyBuildNode(node);
                break;
        }
        O.UpdateStatus($"Undo: {undo.Description}");
    }

    #endregion

    /// <summary>
    /// Leaving the maximized state drops the border and the margin. Entering it uses a
    /// single-border style and an 8-pixel margin, the same margin that OnStateChanged applies for
    /// the maximized state.
    /// </summary>
    private void ToggleMaximize()
    {
        Log.Verbose($"{L()}");
        if (WindowState == WindowState.Maximized)
        {
            WindowStyle = WindowStyle.None;
            RootElement.Margin = new Thickness(0.0);
            WindowState = WindowState.Normal;
            return;
        }

        WindowStyle = WindowStyle.SingleBorderWindow;
        RootElement.Margin = new Thickness(8.0);
        WindowState = WindowState.Maximized;
    }

    private void OnStateChanged(object sender, EventArgs e)
    {
        Log.Verbose($"{L()}");
        if (WindowState == WindowState.Maximized)
        {
            RootElement.Margin = new Thickness(8.0);
            btnMax.Content = "2";
            return;
        }

        RootElement.Margin = new Thickness(0.0);
        btnMax.Content = "1";

        // After a restore, a window larger than the work area shrinks to 90% of it, and an edge
        // past the work area's left or top moves 40 pixels inside. For example, a 2000-pixel-wide
        // window on a 1920-pixel work area becomes 1728 pixels wide.
        var workArea = SystemParameters.WorkArea;
        if (Width > workArea.Width) Width = workArea.Width * 0.9;
        if (Height > workArea.Height) Height = workArea.Height * 0.9;
        if (Left < workArea.Left) Left = workArea.Left + 40;
        if (Top < workArea.Top) Top = workArea.Top + 40;
    }
    
    private void Shell_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        Log.Verbose($"{L()}");
        if (G.IsUnsaved)
        {
            var result = MboxService.MboxFull(this, Messages.Shell_SaveUnsavedChanges_Msg, Messages.Shell_SaveUnsavedChanges_Title, MessageBoxButton.YesNoCancel, QTaskDialogIcon.Question);
            // Cancel aborts the close, Yes saves before continuing, and No continues without
            // saving.
            switch (result.Result)
            {
                case QTaskDialogButtonResult.Cancel:
                    e.Cancel = true;
                    return;
                case QTaskDialogButtonResult.Yes:
                    SaveFile();
                    break;
            }
        }

        PreCloseSanitization();
        CloseFile();

        // For a floating license the close is held while the release runs on the thread pool.
        // PushFrame runs a nested message loop until the finally block clears Continue, which
        // happens on success and on error alike.
        if (LicenseService.Kind == LicenseKind.Floating)
        {
            e.Cancel = true;
            var frame = new DispatcherFrame();
            _ = Task.Run(async () =>
            {
                try
                {
                    await ProjectSession.ReleaseLicenseAsync(false);
                }
                catch (Exception ex)
                {
                    Log.Verbose($"{L()}: {ex}");
                    MboxService.MBox(this, $"Error releasing floating license: {ex.Message}");
                }
                finally
                {
                    frame.Continue = false;
                }
            });
            Dispatcher.PushFrame(frame);
        }

        // Cancel is cleared again so that the close proceeds after a floating license release.
        e.Cancel = false;
        G.QuitApp = true;

        CloseWindowSanitization();
        ExitCleanup();
    }

    /// <summary>
    /// Closes the map viewers first, then every other application window except this one.
    /// </summary>
    private void CloseWindowSanitization()
    {
        Log.Verbose($"{L()}");
        for (var i = 0; i < O.MapViewers.Count; i++)
            O.MapViewers[i].Close();

        for (var i = 0; i < Application.Current.Windows.Count; i++)
        {
            var w = Application.Current.Windows[i];
            if (w != this) w.Close();
        }
    }

    /// <summary>
    /// Runs in order: clears the graph, saves options and statistics, and saves the layout when it
    /// is remembered. Before saving, the non-fullscreen layout is restored so that the fullscreen
    /// arrangement is not stored. It then deletes the temporary layout, closes windows and unloads.
    /// </summary>
    private void PreCloseSanitization()
    {
        Log.Verbose($"{L()}");
        O.Graph?.ClearGraph();
        User.SaveOptions();
        UsageStatistics.SaveStatistics();

        if (User.Options.Application.RememberLayout)
        {
            if (isFullscreen) RestoreNonFullscreenLayout();
            SaveLayout(LastLayoutFile);
        }

        IoHelpers.DeleteFileIfExists($@"{Paths.Cache}\temp.layout");

        foreach (Window win in Application.Current.Windows)
        {
            try
            {
                win.Close();            
            }
            catch (Exception)
            {
                // Close on dialogs, dependents, etc has been done or thrown null ref
                Log.Verbose($"{L()}");
            }
        }

        G.Unload();
    }

    /// <summary>
    /// Logs the clean exit, flushes and closes the logger, and hides the console window if one
    /// exists.
    /// </summary>
    private static async Task ExitCleanup()
    {
        Log.Verbose($"{L()}");
        Log.Information($"Clean exit.");
        await Log.CloseAndFlushAsync();
        if (ConsoleWindow.HasConsole) ConsoleWindow.Hide();
    }

    private void Shell_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Log.Verbose($"{L()}");
        // Need to check for moemnt that mouse is over menu items, as they don't handle the mouse event, bubble it up
        if (!dragRectangle.IsMouseOver) return;

        // Restoring here applies the same work-area clamp as OnStateChanged.
        if (WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(this);

            var workArea = SystemParameters.WorkArea;
            if (Width > workArea.Width) Width = workArea.Width * 0.9;
            if (Height > workArea.Height) Height = workArea.Height * 0.9;
            if (Left < workArea.Left) Left = workArea.Left + 40;
            if (Top < workArea.Top) Top = workArea.Top + 40;
        }
        else
        {
            SystemCommands.MaximizeWindow(this);
        }

        // Marks the event handled so that the double-click does not bubble further.
        e.Handled = true;
    }

    #region Chrome

    private void SetupChrome()
    {
        Log.Verbose($"{L()}");
        // Any left-button press that reaches the window starts a window drag.
        MouseLeftButtonDown += (_, _) => DragMove();
    }

    #endregion

    #region Docking events

    private void DockingManager_ContentDocked(object sender, ContentDockedEventArgs e)
    {
        Log.Verbose($"Docked: {e.Content.ContentId}");
        if (e.Content.Content is Area area)
        {
            // Docked content gets an identity scale, while floated content below gets the user's
            // UiScale directly.
            area.LayoutTransform = new ScaleTransform(1, 1);
        }
    }

    private void DockingManager_ContentFloated(object sender, ContentFloatedEventArgs e)
    {
        Log.Verbose($"Floated: {e.Content.ContentId}");
        if (e.Content.Content is Area area)
        {
            area.LayoutTransform = new ScaleTransform(User.Options.UiScale, User.Options.UiScale);
            // A floating pane taller than the shell is cut to half the shell's height; for
            // example, a 1200-pixel pane in a 1000-pixel shell becomes 500 pixels.
            if (e.Content.FloatingHeight > ActualHeight)
                e.Content.FloatingHeight = ActualHeight * 0.5;
        }
    }

    #endregion

    #region userinterface events

    /// <summary>
    /// Stores the scale in the options and in UIScale, applies it to UIScaler, and shows it as a
    /// percentage in the menu header, so 1.25 gives "Interface Scale (125%)". The options are saved
    /// straight away.
    /// </summary>
    internal void UpdateUIScale(double scale, bool setCheck = false)
    {
        Log.Verbose($"{L()}");
        User.Options.UiScale = UIScale = scale;
        UIScaler.ScaleX = UIScaler.ScaleY = scale;
        miUiScale.Header = $"Interface Scale ({Math.Round(UIScale * 100)}%)";
        O.SetInterfaceScale(scale);
        User.SaveOptions();
    }

    #endregion

    #region Old tests

    public static void AutoLayoutSelectedNodes(object sender, RoutedEventArgs e)
    {
        Log.Verbose($"{L()}");
    }

    public static void LayoutNodes(object sender, RoutedEventArgs e)
    {
        Log.Verbose($"{L()}");
    }
    /// <summary>
    /// Walks up the visual tree starting at child itself and returns the first element of type T.
    /// It returns null once the root is passed.
    /// </summary>
    private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = child;
        while (parent != null)
        {
            if (parent is T typed) return typed;
            parent = VisualTreeHelper.GetParent(parent);
        }

        return null;
    }

    #endregion
}
