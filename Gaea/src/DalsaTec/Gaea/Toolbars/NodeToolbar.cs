/*
 * Keeps a node toolbar in step with the graph selection: it shows or collapses panels and menu
 * items and fills a per-node commands menu by reflection. On first load it subscribes to
 * selection, node, connection and group events. Each of these leads into the parameterless-or-node
 * ChangeToolbarVisibility, which reads the selection counts, sets visibility, rebuilds the portals
 * and commands menus, and for a given node refreshes render intent and presets. The render intent
 * handlers change the selected node's override, drop an underlay that points at that node, and
 * rerender.
 */
using System.Linq;
using System.Windows.Controls;
using Humanizer;

namespace DalsaTec.Gaea.Toolbars;

public partial class NodeToolbar : UserControl
{
    /// <summary>
    /// Created over ctxPortalMenu. It is rebuilt whenever exactly one node is selected, or when the
    /// selected node takes part in a new connection.
    /// </summary>
    internal readonly PortalMenuGenerator portalGenerator;
    /// <summary>
    /// Set after the first Loaded run, so a later Loaded event does no second subscription pass.
    /// </summary>
    bool initialized;

    public NodeToolbar()
    {
        InitializeComponent();
        Loaded += NodeToolbar_Loaded;

        // Has to follow InitializeComponent, because ctxPortalMenu only exists after the XAML is
        // loaded.
        portalGenerator = new PortalMenuGenerator(ctxPortalMenu);
    }

    private void Selection_SelectionChanged(object sender)
    {
        ChangeToolbarVisibility();
    }

    private void NodeToolbar_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (initialized) return;

        // Each handler is removed before it is added, so a handler is attached at most once even
        // if this code runs again.
        O.Graph.Selection.SelectionChanged -= ChangeToolbarVisibility;
        O.Graph.Selection.SelectionChanged += ChangeToolbarVisibility;

        G.AfterNodeSelected -= ChangeToolbarVisibility;
        G.AfterNodeSelected += ChangeToolbarVisibility;

        NodeGraphHub.ConnectionSelected -= ChangeToolbarVisibility;
        NodeGraphHub.ConnectionSelected += ChangeToolbarVisibility;

        G.AfterNodePreviewLocked -= G_AfterNodePreviewLocked;
        G.AfterNodePreviewLocked += G_AfterNodePreviewLocked;

        G.AfterNodeConnected -= G_AfterNodeConnected;
        G.AfterNodeConnected += G_AfterNodeConnected;

        G.AfterNodeDeleted -= G_AfterNodeDeleted;
        G.AfterNodeDeleted += G_AfterNodeDeleted;

        G.AfterGroupDeleted -= G_AfterGroupDeleted;
        G.AfterGroupDeleted += G_AfterGroupDeleted;

        initialized = true;
        // Syncs the toolbar once with whatever is already selected when the control loads.
        ChangeToolbarVisibility();
    }

    private void G_AfterGroupDeleted(Engine.Fx.Group sender)
    {
        ChangeToolbarVisibility();
    }

    private void G_AfterNodeDeleted(Engine.Fx.Node sender)
    {
        // Unlike the group handler, this passes the deleted node on, so the node-specific steps at
        // the end of ChangeToolbarVisibility run with it.
        ChangeToolbarVisibility(sender);
    }

    private void G_AfterNodeConnected(Engine.Fx.Node fromNode, Engine.Fx.Port fromPort, Engine.Fx.Node toNode, Engine.Fx.Port toPort)
    {
        // The portals menu is rebuilt only when the selected node is one end of the new
        // connection.
        if (toNode.Id == O.SelectedNode?.Id || fromNode.Id == O.SelectedNode?.Id)
        {
            portalGenerator.GeneratePortalsMenu();
        }
    }

    private void G_AfterNodePreviewLocked(Engine.Fx.Node sender, bool state)
    {
        tglPreviewLock.IsChecked = state;
    }

    /// <summary>
    /// These overloads fit the event signatures to the core method and drop their sender, so the
    /// node-specific steps are skipped.
    /// </summary>
    private void ChangeToolbarVisibility(object sender)
    {
        ChangeToolbarVisibility();
    }

    private void ChangeToolbarVisibility(Engine.Fx.Group sender)
    {
        ChangeToolbarVisibility();
    }

    private void ChangeToolbarVisibility(Engine.Fx.Connection sender)
    {
        ChangeToolbarVisibility();
    }

    private void ChangeToolbarVisibility(Engine.Fx.Node? sender = null)
    {
        // When the user option is off, the toolbar collapses and returns at once, so no menus are
        // rebuilt.
        if (User.Options.Nodes.ShowToolbar)
        {
            if (!IsVisible) Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            if (IsVisible) Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        var isSingle = O.Graph.Selection.NodeCount == 1;
        var isMulti = O.Graph.Selection.NodeCount > 1;
        var isStack = O.Graph.Selection.IsStackSelected;
        var isGroup = O.Graph.Selection.IsGroupSelected;
        // A specific selected connection and the AllConnections flag both count as a connection
        // state. For example, zero nodes plus one connection makes isNothing false, which hides
        // stkNone and shows stkConnections.
        var isConnection = O.Graph.Selection.IsConnectionSelected || O.Graph.Selection.AllConnections;
        var isNothing = O.Graph.Selection.NodeCount == 0 && !isConnection;

        var nothingVisibility = WPF.ToVisibility(isNothing);
        var singleNodeVisibility = WPF.ToVisibility(isSingle);
        var manyNodeVisibility = WPF.ToVisibility(isMulti);
        var connectionVisibility = WPF.ToVisibility(isConnection);

        stkNone.Visibility = nothingVisibility;

        stkNode.Visibility = singleNodeVisibility;
        stkMany.Visibility = manyNodeVisibility;

        // Stack and group buttons show for a multi-selection, or when a stack or group is already
        // selected.
        btnStack.Visibility = WPF.ToVisibility(isStack || isMulti);
        btnGroup.Visibility = WPF.ToVisibility(isGroup || isMulti);

        stkStack.Visibility = WPF.ToVisibility(isGroup || isStack);

        stkConnections.Visibility = connectionVisibility;
        // Interjecting needs one specific connection, so the AllConnections flag alone leaves this
        // hidden.
        btnInterjectConnection.Visibility = WPF.ToVisibility(O.Graph.Selection.IsConnectionSelected);

        mnuHeader.Visibility = singleNodeVisibility;
        mnuIntentDefault.Visibility = singleNodeVisibility;
        mnuIntentHeightfield.Visibility = singleNodeVisibility;
        mnuIntentMask.Visibility = singleNodeVisibility;
        miHelp.Visibility = singleNodeVisibility;
        mnuMutate.Visibility = singleNodeVisibility;
        mnuRefresh.Visibility = singleNodeVisibility;

        mnuCombine.Visibility = manyNodeVisibility;
        mnuMixer.Visibility = manyNodeVisibility;
        // The bulk mutate and refresh items show both for several nodes and for an empty
        // selection. For example, two nodes gives isMulti true, and zero nodes with no connection
        // gives isNothing true.
        mnuMutateAll.Visibility = WPF.ToVisibility(isMulti || isNothing);
        mnuRefreshAll.Visibility = WPF.ToVisibility(isMulti || isNothing);

        // The toggle reflects only a passed node; every call without one leaves it unchecked.
        tglPreviewLock.IsChecked = sender?.IsPreviewLocked ?? false;

        mnuPortals.Visibility = singleNodeVisibility;

        if (isSingle) portalGenerator.GeneratePortalsMenu();

        BuildCommandsMenu();

        if (sender != null)
        {
            RefreshRenderIntentMenu();

            // Presets are loaded by the node's metadata name into miNodePresets.
            O.Shell.LoadNodePresets(miNodePresets, sender.Metadata.Name);
        }
    }

    /// <summary>
    /// Lists the selected node's public bool properties whose ParameterAttribute type is Command as
    /// clickable menu items, and hides stkNodeCommands when there are none.
    /// </summary>
    private void BuildCommandsMenu()
    {
        void CommandExecute(object sender, System.Windows.RoutedEventArgs m)
        {
            // The PropertyInfo comes back from the clicked item's DataContext and is run against
            // the node selected at click time.
            O.PropertyArea.Editor_CommandExecuted(O.SelectedNode, (sender as System.Windows.FrameworkElement)!.DataContext as System.Reflection.PropertyInfo, "");
        }

        // Cleared first, so repeated rebuilds do not pile up duplicate items.
        mnuNodeCommands.Items.Clear();

        var node = O.SelectedNode;

        if (node == null)
        {
            WPF.Collapse(stkNodeCommands);
            return;
        }

        WPF.AddHeader(mnuNodeCommands, "Node Commands");

        var props = node.GetType().GetProperties();
        var any = false;
        var i = 1;

        foreach (var prop in props)
        {
            if (prop.PropertyType == typeof(bool))
            {
                // First requires every public bool property of the node type to carry a
                // ParameterAttribute; if one has none, it throws InvalidOperationException.
                var attr = prop.GetCustomAttributes(false).First(x => x is Engine.Fx.ParameterAttribute) as Engine.Fx.ParameterAttribute;
                var name = prop.GetCustomAttributes(false).FirstOrDefault(x => x is Engine.Fx.NameAttribute) as Engine.Fx.NameAttribute;

                if (attr!.ParameterType == Engine.Fx.Parameters.Command)
                {
                    // A NameAttribute wins. Otherwise the property name is humanized, so
                    // "AutoLevel" becomes "Auto level".
                    var pName = name?.Name ?? prop.Name.Humanize();

                    // i starts at 1, so the border brushes cycle through Color1, Color2, Color3,
                    // Color0, then Color1 again. The icon is the attribute's Default as text, or
                    // "node-commands".
                    var item = new System.Windows.Controls.MenuItem { BorderBrush = (System.Windows.Media.Brush)FindResource($"ParamsA-Color{i % 4}"), Header = pName, DataContext = prop, Icon = attr.Default?.ToString() ?? "node-commands" };
                    item.Click += CommandExecute;

                    mnuNodeCommands.Items.Add(item);

                    any = true;
                    i++;
                }
            }
        }

        if (any) WPF.Visible(stkNodeCommands);
        else WPF.Collapse(stkNodeCommands);
    }

    private void MiHelp_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (O.SelectedNode == null)
            return;

        var meta = O.SelectedNode.Metadata;
        Serilog.Log.Information("Open help for " + meta.Name);

        // The address is built from the node's toolbox and name, lowercased as a whole, and handed
        // to explorer.exe to open.
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"https://docs.product.example/reference/nodes/{meta.Toolbox.ToString()}/{meta.Name}".ToLower()
        };
        System.Diagnostics.Process.Start(startInfo);
    }

    private void BakeMenu_OnSubmenuOpened(object sender, System.Windows.RoutedEventArgs e)
    {
        O.Shell.RefreshBakeCommandUi();
    }


    /// <summary>
    /// Shared click handler that lets the shell act on the element that was clicked.
    /// </summary>
    void Execute(object sender, System.Windows.RoutedEventArgs e)
    {
        O.Shell.ExecuteActionFromElement(sender);
    }

    private void MnuIntentDefault_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Relies on a selected node, since this item is visible only for a single-node selection.
        O.SelectedNode.RenderIntentOverride = null;
        RefreshRenderIntentMenu();
        // If this node is the viewport underlay, the underlay is cleared in both places and the
        // session is notified before the rerender.
        if (ViewportNodeStates.UnderlayNodeId == O.SelectedNode.Id)
        {
            ViewportNodeStates.UnderlayNodeId = 0;
            O.SelectedNode.UnderlayNode = 0;
            ProjectSession.OnUnderlayNodeIdChanged();
        }

        B.Rerender();
    }

    private void MnuIntentHeightfield_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Color nodes cannot be forced to heightfield or mask, matching the disabled items set in
        // RefreshRenderIntentMenu.
        if (O.SelectedNode.IsColor) return;
        O.SelectedNode.RenderIntentOverride = Engine.Fx.RenderIntent.Heightfield;
        RefreshRenderIntentMenu();
        if (ViewportNodeStates.UnderlayNodeId == O.SelectedNode.Id)
        {
            ViewportNodeStates.UnderlayNodeId = 0;
            O.SelectedNode.UnderlayNode = 0;
            ProjectSession.OnUnderlayNodeIdChanged();
        }

        B.Rerender();
    }

    private void MnuIntentMask_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (O.SelectedNode.IsColor) return;
        O.SelectedNode.RenderIntentOverride = Engine.Fx.RenderIntent.Mask;
        RefreshRenderIntentMenu();
        if (ViewportNodeStates.UnderlayNodeId == O.SelectedNode.Id)
        {
            ViewportNodeStates.UnderlayNodeId = 0;
            O.SelectedNode.UnderlayNode = 0;
            ProjectSession.OnUnderlayNodeIdChanged();
        }

        B.Rerender();
    }

    private void RefreshRenderIntentMenu()
    {
        if (O.SelectedNode == null) return;

        mnuIntentHeightfield.IsEnabled = !O.SelectedNode.IsColor;
        mnuIntentMask.IsEnabled = !O.SelectedNode.IsColor;

        // Only one intent item can be checked at a time, because the override is null, Heightfield
        // or Mask.
        mnuIntentDefault.IsChecked = O.SelectedNode.RenderIntentOverride == null;
        mnuIntentHeightfield.IsChecked = O.SelectedNode.RenderIntentOverride == Engine.Fx.RenderIntent.Heightfield;
        mnuIntentMask.IsChecked = O.SelectedNode.RenderIntentOverride == Engine.Fx.RenderIntent.Mask;
    }
}
