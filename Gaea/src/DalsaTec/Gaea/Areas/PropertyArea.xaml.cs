/*
 * Drives the property panel. It follows graph selection, builds an editor for the selected node,
 * group or note, and keeps the panel's notices, command toolbar, gizmo, memory dots, render intent
 * menu and snapshots in step. The constructor subscribes to graph, build, preset, variable and
 * selection events, and most paths end in ChangeTarget, which detaches and clears the old editor,
 * creates a new one, sets up node-specific UI and reattaches handlers. Edits come back through
 * Editor_Updated and Editor_CommandExecuted, which pass the change to U or act on it, request a
 * build through B and mark the project dirty. initialState, savedState and UndoNode hold copies of
 * the selected node for revert, save/load state and previous-value lookup.
 */
using System;
using System.Reflection;
using System.Timers;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Controls.Gizmos;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Editors;
using DalsaTec.Gaea.Editors.GradientCapture;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Render;
using DalsaTec.Gaea.Resources.Localization;
using Serilog;
using Humanizer;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Nodes.Modifiers;

namespace DalsaTec.Gaea.Areas;

/// <summary>
/// Interaction logic for PropertyArea.xaml
/// </summary>
public partial class PropertyArea : Area
{
    #region Constructors

    /// <summary>
    /// Subscribes to static events on G, V, the build orchestrator, the preset service and the
    /// graph hub. The modifier stack starts hidden and the command border collapsed until a node is
    /// targeted. InitializeModifierControls runs last, after InitializeComponent has created the
    /// controls it searches for.
    /// </summary>
    public PropertyArea()
    {
        InitializeComponent();
        G.BeforeNodeChanged += G_BeforeNodeChanged;
        G.AfterNodeChanged += Graph_AfterNodeChanged;
        G.AfterNodeBypassed += G_AfterNodeBypassed;

        WPF.Hide(ModifierStack);
        WPF.Collapse(CommandBorder);

        G.AfterNodePreviewLocked += G_AfterNodePreviewLocked;
        G.AfterNodeReset += G_AfterNodeReset;
        G.AfterGroupSelected += G_AfterGroupSelected;

        PresetService.NodePresetApplied += PresetService_NodePresetApplied;

        BuildOrchestrator.NodeStarted += Build_BuildStarted;
        BuildOrchestrator.NodeFinished += Build_BuildFinished;
        NodeGraphHub.NodeSelected += Session_GizmoAllowedChanged;
        G.AfterNodeRenderIntentChanged += G_AfterNodeRenderIntentChanged;
        V.VariableChanged += A_VariableChanged;
        V.VariablesRefreshed += A_VariablesUpdated;
        G.AfterNodeDeleted += G_AfterNodeDeleted;
        G.AfterGroupDeleted += G_AfterGroupDeleted;
        SizeChanged += PropertyArea_SizeChanged;
        memNode.DotRecalled += MemNode_DotRecalled;
        memNode.DotStored += MemNode_DotStored;
        InitializeModifierControls();
    }

    #endregion

    /// <summary>
    /// Maps a modifier name to the toggle or menu item whose Tag carries it; filled once by
    /// InitializeModifierControls.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _modifierControls = new();

    /// <summary>
    /// The gizmo type last shown, None after hiding, or null when the node has no gizmo attribute.
    /// </summary>
    private GizmoType? LastGizmo;
    /// <summary>
    /// The editor for the current target; null when nothing, or more than one node, is selected.
    /// </summary>
    public Controls.EditorBase? editor;
    /// <summary>
    /// Snapshot taken when a node becomes the target; RevertChanges_Click restores from it, and
    /// ChangeTarget clears it.
    /// </summary>
    private Node? initialState;
    /// <summary>
    /// Set while Save State is checked; unchecking loads it back and clears it.
    /// </summary>
    private Node? savedState;
    /// <summary>
    /// Parameter copy of the selected node, refreshed after each edit so that Editor_Updated can
    /// read a property's previous value.
    /// </summary>
    private Node? UndoNode;
    /// <summary>
    /// These width-band flags make controls regenerate only when the panel crosses the 300-pixel
    /// mark.
    /// </summary>
    private bool isSmall;
    private bool isLarge;
    /// <summary>
    /// Flipped by the ToggleTiling command and reset to false by every ChangeTarget.
    /// </summary>
    private bool IsTiledPreview;

    private void G_AfterNodeBypassed(Node sender)
    {
        B.SafelyBuildNodeAsync(sender, true);
    }

    private void G_AfterNodeRenderIntentChanged(Node sender)
    {
        RefreshRenderIntentMenu();
    }

    private void G_AfterGroupDeleted(Group sender)
    {
        ChangeTarget(null);
    }

    /// <summary>
    /// Before the selection moves, the outgoing node's memory dots are saved onto it; SetupNodeUI
    /// loads the incoming node's dots through RetrieveMemories.
    /// </summary>
    private void G_BeforeNodeChanged(Node sender)
    {
        if (ProjectSession.LastSelectedNode != null)
            StoreMemories(ProjectSession.LastSelectedNode);
    }

    private void G_AfterNodeDeleted(Node sender)
    {
        ChangeTarget(null);
    }

    /// <summary>
    /// A null node disables the gizmo toggle.
    /// </summary>
    private void Session_GizmoAllowedChanged(Node node)
    {
        tglGizmo.IsEnabled = node?.GizmoAllowed ?? false;
    }

    /// <summary>
    /// Stores a full copy of the selected node in the dot, modifiers included, labelled with the
    /// current local time; nothing is stored when no node is selected.
    /// </summary>
    private void MemNode_DotStored(object sender, MemoryDotEventArgs e)
    {
        if (ProjectSession.LastSelectedNode == null) return;

        e.Dot.Data = CreateNodeCopy(ProjectSession.LastSelectedNode);
        e.Dot.Label = DateTime.Now.ToString();

        memNode.Refresh();
    }

    /// <summary>
    /// Copies parameters and a fresh clone of the modifiers from the dot's copy onto the selected
    /// node, then rebuilds it and syncs the controls; a dot whose Data is not a Node is ignored.
    /// </summary>
    private void MemNode_DotRecalled(object sender, MemoryDotEventArgs e)
    {
        if (e.Dot.Data is Node node)
        {
            G.CopyNodeParameters(ProjectSession.LastSelectedNode, node);
            ProjectSession.LastSelectedNode.Modifiers = NodeExtensions.CloneObjectThroughJson(node.Modifiers) as List<Modifier>;
            RefreshNode();
            RefreshModifierUI();
        }
    }

    /// <summary>
    /// A selected group goes through the deselection path, which reads the group from the graph's
    /// selected item.
    /// </summary>
    private void G_AfterGroupSelected(Group sender)
    {
        Graph_AfterNodeChanged(null);
    }

    /// <summary>
    /// With a width of 250 the small branch runs once, and later events below 300 return early
    /// until the width goes past 300. A width of exactly 300 changes neither flag.
    /// </summary>
    private void PropertyArea_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var width = e.NewSize.Width;

        if (width < 300)
        {
            if (isSmall)
                return;

            isSmall = true;
            isLarge = false;

            editor?.GenerateControls();
        }
        else if (width > 300)
        {
            if (isLarge)
                return;

            isLarge = true;
            isSmall = false;
            editor?.GenerateControls();
        }
    }

    /// <summary>
    /// A bulk variable refresh regenerates the controls and rebuilds the selected node.
    /// </summary>
    private void A_VariablesUpdated(Variable v)
    {
        ApplyAndRegenerateControls();
    }

    private void A_VariableChanged(Variable v)
    {
        // Posted at Render priority. Each binding of the changed variable has its node passed to
        // B.SafelyBuildNode, and then the controls are regenerated once.
        Dispatcher.BeginInvoke(
            DispatcherPriority.Render,
            new Action(() =>
            {
                // Apply variable changes to nodes straight away...
                if (v != null)
                    foreach (var binding in v.Bindings)
                    {
                        var n = ProjectSession.FindNode(binding.Node);
                        B.SafelyBuildNode(n);
                    }

                ApplyAndRegenerateControls();
            })
        );
    }

    /// <summary>
    /// In interactive builds, a node whose jobs are not finished is built again and the UI update
    /// is skipped; once its jobs finish they are cleared. Non-interactive builds skip both steps
    /// and go straight to the UI update.
    /// </summary>
    private void Build_BuildFinished(Node node, BuildResult result, BuildContext buildContext)
    {
        
        if (!ProjectSession.IsNonInteractiveBuild())
        {
            if (node.IsJobFinished)
                node.ClearJobs();
            else
            {
                B.SafelyBuildNode(node, true);
                return;
            }
        }

        
            Dispatcher.BeginInvoke(
                DispatcherPriority.Render,
                new Action(() =>
                {
                    // The status icon returns to normal even when the warning part below bails
                    // out.
                    mnuIcon.State = QIconState.Normal;

                    // Without an error on the node, the warning banner keeps the visibility it
                    // already had.
                    if (WarningBorder == null || warningText == null || node?.LastError == null)
                        return;

                    try
                    {
                        // The banner is shown only for a failed build (what the engine reports for
                        // missing inputs). Other results set the text but keep the border collapsed.
                        WarningBorder.Visibility = WPF.ToVisibility(result == BuildResult.Failed);
                        warningText.Text = node.LastError?.TrimEnd('\n');
                    }
                    catch (NullReferenceException)
                    {
                        // ignored
                    }
                }
                ));
        
    }

    private void Build_BuildStarted(Node node)
    {
        // Only builds at Normal renderer quality start the icon animation.
        if (B.Current.Quality != RendererQuality.Normal)
            return;

        Dispatcher.BeginInvoke(
            DispatcherPriority.Render,
            new Action(() =>
            {
                mnuIcon.State = QIconState.LoopAnimation;
            }
            ));
    }

    private void PresetService_NodePresetApplied()
    {
        // A preset only affects the panel when a node element is selected; see ApplyNodeSettings.
        ApplyNodeSettings();
    }

    private void G_AfterNodeReset(Node sender)
    {
        RefreshModifierUI();
    }

    private void G_AfterNodePreviewLocked(Node sender, bool state)
    {
        // Only locking re-evaluates the descendant alert; unlocking leaves it as it is.
        if (state)
            Dispatcher.BeginInvoke(
                    DispatcherPriority.Render,
                    new Action(DescendantWarning)
                );
    }

    /// <summary>
    /// The previous value is read from UndoNode before UndoNode is refreshed from the node, so the
    /// label shows the old and new values and the refreshed copy holds the new value for the next
    /// edit. Groups and notes only refresh their graph elements. Every target refreshes the
    /// on-screen property when OSD is on, and the session is marked dirty.
    /// </summary>
    internal void Editor_Updated(object sender, IPropable target, PropertyInfo pi)
    {
        if (target is Node node)
        {
            // UndoNode must already hold a copy of this node when an edit arrives;
            // Graph_AfterNodeChanged sets it on selection.
            var prevValue = UndoNode.GetProperty(pi.Name);
            UpdateUndoNode(node);
            U.Add(U.NodeParameterEdited(
                node, 
                pi, 
                $"{node.Name}: {pi.Name} {WPF.Sanitize(prevValue)} → {WPF.Sanitize(pi.GetValue(node))}", 
                prevValue
            ));

            // Animate pin position if required
            O.Shell.Viewport2DArea.UpdatePositionInLayers();

            B.SafelyBuildNode(node, true);
            node.IsDirty = true;
        }

        if (target is Group g)
        {
            GroupElement? ge = O.Graph.Groups.FirstOrDefault(x => x.Id == g.Id);
            ge?.Refresh();
        }

        if (target is Note note)
        {
            NoteElement? ge = O.Graph.Notes.FirstOrDefault(x => x.Id == note.Id);
            ge?.Refresh();
        }

        // Apply OSD
        if (O.ViewportArea.OSD)
            O.ViewportArea.ebase.RefreshProperty(pi.Name);

        ProjectSession.SetDirty();
    }

    private void Graph_AfterNodeChanged(Node sender)
    {
        // The status icon reset is posted to the dispatcher, while the target switch below runs
        // immediately.
        Dispatcher.BeginInvoke(
            DispatcherPriority.Render,
            new Action(() =>
            {
                mnuIcon.State = QIconState.Normal;
            })
        );

        // null is the user deselecting
        if (sender == null)
        {
            // User could have deselected a group or note
            if (O.Graph.SelectedItem is GroupElement { Group: not null } ge)
                ChangeTarget(ge.Group);
            else if (O.Graph.SelectedItem is NoteElement { Note: not null } ne)
                ChangeTarget(ne.Note);
            else
                ChangeTarget(null);
        }
        else
        {
            // Only node targets get a revert point and an UndoNode copy; both are taken after the
            // new editor exists.
            ChangeTarget(sender);
            CreateRevertPoint(sender); // for reverting
            UpdateUndoNode(sender);
        }
    }

    /// <summary>
    /// While a node is not selected its memory dots live on the node, and while it is selected the
    /// panel's control holds them.
    /// </summary>
    private void StoreMemories(Node sender)
    {
        sender.Memories = memNode.Items;
    }

    private void RetrieveMemories(Node sender)
    {
        memNode.Items = sender.Memories;
    }

    /// <summary>
    /// Handles viewport clearing or preset loading first and tears down any previous editor. It
    /// then either shows only the command toolbar, for a null target or a multi-node selection, or
    /// builds a new editor, runs node or propable setup, generates controls, attaches handlers,
    /// sets the gizmo and finishes the node UI.
    /// </summary>
    internal void ChangeTarget(IPropable? target)
    {
        // If target is null, then we should clear the viewport
        if (target is not Node && ProjectSession.LastSelectedNodeId == 0)
        {
            // The viewport is cleared only when the target is not a node, no last-selected node id
            // is recorded, and the user option asks for it.
            if (User.Options.Viewport.ClearOnDeselect)
                B.ClearViewport();
        }
        else
        {
            // Add node presets. So looking for 'none' is actually expected if it has no presets
            O.Shell.LoadNodePresets(miNodePresets, (target as Node)?.Metadata?.Name ?? "none");
            O.Shell.SetOverrideResolutionMenuItem();
        }

        if (editor != null)
        {
            // Dropping the revert point here means RevertChanges_Click does nothing until a node
            // selection takes a new one.
            initialState = null;

            // Handlers are detached before the old editor is cleared and dropped, so that editor
            // no longer reaches this panel.
            editor.Updated -= Editor_Updated;
            editor.ModifierRemoved -= Editor_ModifierRemoved;
            editor.ModifierUpdated -= Editor_ModifierUpdated;
            editor.CommandExecuted -= Editor_CommandExecuted;
            editor.Clear();
            editor = null;

            // Hide toolstrip
            WPF.Hide(ModifierStack);
            WPF.Collapse(InfoHeightRef);
            WPF.Collapse(CommandBorder); // if visible
            WPF.Collapse(WipNotice);
            WPF.Collapse(BypassNotice);
            WPF.Collapse(WarningBorder);
            // Placeholder header, replaced by the node's name in PopulateFamilyItems.
            mnuText.Text = "(select an item)";
        }

        // Turn off preview if turned on
        if (IsTiledPreview)
            IsTiledPreview = false;

        // With several nodes selected no editor is created. The command toolbar still reflects
        // ProjectSession.LastSelectedNode.
        if (target == null || (target is Node && O.Graph.Selection.All.Count > 1))
        {
            // do not show an editor if properties are missing
            BuildCommandsToolbar();
            return;
        }

        // Nodes get the base editor, and groups and notes a PropableEditor.
        editor = CreateEditor(target);
        editorContainer.Content = editor;

        if (target is Node node)
        {
            SetupNodeUI(node);
        }
        else
        {
            SetupPropableUI();
        }

        // Handlers are attached only after GenerateControls, so any event raised while controls
        // are generated is not handled here.
        editor.GenerateControls();

        editor.Updated += Editor_Updated;
        editor.ModifierUpdated += Editor_ModifierUpdated;
        editor.ModifierRemoved += Editor_ModifierRemoved;
        editor.CommandExecuted += Editor_CommandExecuted;

        if (target is Node node1)
        {
            // The gizmo is shown when the toggle is already on and the node type has one;
            // otherwise ToggleGizmo is called with false, which removes any gizmo layer.
            if (tglGizmo.IsChecked == true && node1.Metadata.GizmoType != GizmoType.None)
                ToggleGizmo(node1, node1.Metadata.GizmoType, true);
            else
                ToggleGizmo(node1, LastGizmo ?? GizmoType.None, false);
        }
        else
        {
            tglGizmo.IsChecked = false;
        }

        if (target is Node node2)
            FinalizeNodeUI(node2);
    }

    private Controls.EditorBase CreateEditor(IPropable target)
    {
        if (target is Node node)
            return new Controls.EditorBase(node);

        return new PropableEditor(target);
    }

    private void SetupNodeUI(Node node)
    {
        // InfoHeightRef is shown when the node's In port leads to a node that is not color; the
        // bypass and work-in-progress notices follow the node's state and its WipAttribute.
        DescendantWarning();

        WPF.Collapse(InfoHeightRef);
        var targetNode = node.In.Connection.TargetNode();

        // Check for height reference
        if (targetNode != null && !targetNode.IsColor)
            WPF.Visible(InfoHeightRef);

        if (node.State == NodeState.Bypass || node.StateOverride == StateOverride.Bypassed)
            WPF.Visible(BypassNotice);
        else
            WPF.Collapse(BypassNotice);

        if (node.GetAttribute<WipAttribute>() != null)
            WPF.Visible(WipNotice);
        else
            WPF.Collapse(WipNotice);

        // Loads the node's memory dots into the panel control; StoreMemories writes them back on
        // the next selection change.
        RetrieveMemories(node);

        PopulateFamilyItems(node);
    }

    private void SetupPropableUI()
    {
        WPF.Collapse(ModifierStack);
        WPF.Collapse(InfoHeightRef);
        WPF.Collapse(CommandBorder);
        ShowPropertyToolbar();
    }

    /// <summary>
    /// Runs after the editor handlers are attached. The modifier stack is shown unless the node's
    /// state override is NoOutput, and the node is built with false before the toggles and intent
    /// menu are synced.
    /// </summary>
    private void FinalizeNodeUI(Node node)
    {
        // Show command toolbar if needed
        BuildCommandsToolbar();

        // Do we need a modifier stack?
        WPF.Visible(ModifierStack);

        if (node.StateOverride == StateOverride.NoOutput)
            WPF.Collapse(ModifierStack);

        ShowPropertyToolbar();

        // Rebuild the node to make sure it displays
        B.SafelyBuildNode(node, false);

        RefreshModifierUI();

        RefreshRenderIntentMenu();
    }

    /// <summary>
    /// Rebuilds the buttons from ProjectSession.LastSelectedNode, not from the editor target; each
    /// bool property whose ParameterAttribute type is Command gets a button. Colours cycle with c %
    /// 4, so the first button uses ParamsA-Color1, the fourth ParamsA-Color0 and the fifth Color1
    /// again. The border is only ever made visible here; ChangeTarget collapses it when it tears
    /// down an editor.
    /// </summary>
    private void BuildCommandsToolbar()
    {
        CommandStack.Children.Clear();

        var node = ProjectSession.LastSelectedNode;

        if (node == null) return;

        var props = G.GetProperties(node);
        var hasCommandItems = false;

        var c = 1;
        foreach (var pi in props)
        {
            // Find any commands
            if (pi.PropertyType == typeof(bool))
            {
                // First rather than FirstOrDefault: every bool property returned by
                // G.GetProperties is expected to carry a ParameterAttribute, or this throws.
                var attrib = pi
                                 .GetCustomAttributes(false)
                                 .First(x => x is ParameterAttribute) as ParameterAttribute;

                var nattrib = pi
                    .GetCustomAttributes(false)
                    .FirstOrDefault(x => x is NameAttribute) as NameAttribute;

                if (attrib.ParameterType == Parameters.Command)
                {
                    var label = nattrib?.Name ?? pi.Name.Humanize();
                    // DataContext holds the PropertyInfo that CommandExecute passes on; Tag holds
                    // the attribute's Default as text, or "square-rounded" when there is no
                    // default.
                    var button = new Button
                    {
                        Foreground = (Brush)FindResource($"ParamsA-Color{c % 4}"),
                        Content = label,
                        ToolTip = label,
                        DataContext = pi,
                        Tag = attrib.Default?.ToString() ?? "square-rounded",
                        Style = (Style)FindResource("ToolbarButton-QIconText")
                    };
                    button.Click += CommandExecute;
                    CommandStack.Children.Add(button);

                    hasCommandItems = true;
                    c += 1;
                }
            }
        }

        // GIZMO :: also show this if there's a gizmo allowed
        var gizmo = node.GetAttribute<GizmoAttribute>();
        // A gizmo attribute counts as a command item, so the border appears even with no command
        // buttons; without one, LastGizmo is reset to null.
        if (gizmo is GizmoAttribute)
        {
            hasCommandItems = true;
            WPF.Visible(tglGizmo);
        }
        else
        {
            WPF.Collapse(tglGizmo);
            LastGizmo = null;
        }

        if (hasCommandItems)
            WPF.Visible(CommandBorder);
    }

    /// <summary>
    /// The alert is visible when the selected node is among the dependency nodes of
    /// ProjectSession.ActiveNode. It is collapsed when nothing is selected, no node is locked (id
    /// 0), or the locked node is the selected one.
    /// </summary>
    private void DescendantWarning()
    {
        if (ProjectSession.LastSelectedNode != null)
        {
            // The alert applies only when a node's preview is locked and the selected node is
            // another one. It is hidden, not collapsed, when the node is not a descendant.
            if (ProjectSession.LockedNodeId != 0 && ProjectSession.LockedNodeId != ProjectSession.LastSelectedNode.Id)
            {
                var exists = BuildOrchestrator.GetDependencyNodes(ProjectSession.ActiveNode).Contains(ProjectSession.LastSelectedNode);

                DescendantAlert.Visibility = exists ? Visibility.Visible : Visibility.Hidden;
                return;
            }
        }

        WPF.Collapse(DescendantAlert);
    }

    /// <summary>
    /// Heightfield and mask intents are disabled for color nodes, and exactly one item is checked
    /// to match the override, with null meaning Default.
    /// </summary>
    private void RefreshRenderIntentMenu()
    {
        if (ProjectSession.LastSelectedNode == null) return;

        mnuIntentHeightfield.IsEnabled = !ProjectSession.LastSelectedNode.IsColor;
        mnuIntentMask.IsEnabled = !ProjectSession.LastSelectedNode.IsColor;

        mnuIntentDefault.IsChecked = ProjectSession.LastSelectedNode.RenderIntentOverride is null;
        mnuIntentHeightfield.IsChecked = ProjectSession.LastSelectedNode.RenderIntentOverride is RenderIntent.Heightfield;
        mnuIntentMask.IsChecked = ProjectSession.LastSelectedNode.RenderIntentOverride is RenderIntent.Mask;
    }

    #region Gizmo

    /// <summary>
    /// Gizmo layer currently added to the 2D view, or null.
    /// </summary>
    private GizmoLayer? _activeGizmoLayer;
    /// <summary>
    /// Cached by RefreshModifierUI on first use.
    /// </summary>
    private Brush? ModifierBrush;
    private Brush? DefaultBrush;

    /// <summary>
    /// Disabling, or passing None, removes any GizmoLayer and records None. Enabling replaces any
    /// existing gizmo layer with one for this node and type, opening the 2D view first if it is
    /// hidden, and records the type.
    /// </summary>
    public void ToggleGizmo(Node node, GizmoType gizmo, bool enable)
    {
        if (!enable || gizmo == GizmoType.None)
        {
            _activeGizmoLayer = null;
            O.View2D.RemoveLayer<GizmoLayer>();

            // Hide the gizmo
            LastGizmo = GizmoType.None;
            return;
        }

        // With the feature off, nothing changes: the layer and LastGizmo stay as they were.
        if (!Features.Use2DGizmo) return;

        // Always show the 2D view when a gizmo is requested
        if (!O.View2D.IsVisible)
            QActions.Execute("window.view2d");

        // The old layer is removed first so the view keeps a single gizmo layer when switching
        // nodes or types.
        O.View2D.RemoveLayer<GizmoLayer>();
        _activeGizmoLayer = new GizmoLayer { Node = node, Type = gizmo };

        O.Shell.Viewport2DArea?.AddLayer(_activeGizmoLayer);

        LastGizmo = gizmo;
    }

    private void GizmoActivate(object sender, RoutedEventArgs e)
    {
        if (ProjectSession.LastSelectedNode == null) return;

        ToggleGizmo(ProjectSession.LastSelectedNode, ProjectSession.LastSelectedNode.Metadata.GizmoType, true);
    }

    private void GizmoDectivate(object sender, RoutedEventArgs e)
    {
        if (ProjectSession.LastSelectedNode == null) return;

        ToggleGizmo(ProjectSession.LastSelectedNode, LastGizmo ?? GizmoType.None, false);
    }

    #endregion

    #region Commands

    private void CommandExecute(object sender, RoutedEventArgs e)
    {
        // Toolbar buttons pass an empty command, so only the property-name switch applies; the
        // sender's DataContext is the PropertyInfo set in BuildCommandsToolbar.
        Editor_CommandExecuted(ProjectSession.LastSelectedNode, (sender as FrameworkElement).DataContext as PropertyInfo, "");
    }

    /// <summary>
    /// Works in two stages. A named command (Bake, Unbake, LoadCache) is handled and returns at
    /// once; otherwise the property name picks the action. After that switch, any TileInput node
    /// has its "TileInput" cache entry removed and is rebuilt, and a Combine reacts only to
    /// SwitchInputs.
    /// </summary>
    internal void Editor_CommandExecuted(Engine.Fx.IPropable nodex, PropertyInfo prop, string command)
    {
        var node = nodex as Node;

        switch (command)
        {
            case "Bake":
                O.Shell.BakeSelectedNode();

                editor?.GenerateControls();

                return;

            case "Unbake":
                // A true result from ShowRegionUnbakeWarning aborts the unbake before the
                // confirmation box.
                if (O.Shell.ShowRegionUnbakeWarning(node))
                    return;

                var result = MboxService.MBox(
                    this,
                    Messages.PropertyArea_UnbakeCommand_Msg,
                    Messages.PropertyArea_UnbakeCommand_Title,
                    MessageBoxButton.YesNo,
                    QTaskDialogIcon.Warning
                ).Result;

                // Only an explicit Yes proceeds.
                if (result == QTaskDialogButtonResult.Cancel || result == QTaskDialogButtonResult.No)
                    return;

                NodeCacheBaker.ReleaseNodeTree(node);
                editor?.GenerateControls();
                return;

            case "LoadCache":
                NodeCacheBaker.OffloadSubtree(node);
                editor?.GenerateControls();
                B.Render(node, "Out");
                return;
        }

        // Does an editor exist for the node prop?
        switch (prop?.Name)
        {
            // Binds the node's Filename to a variable named after the node; when that name is
            // taken, the id is appended, so a node named Import with id 12 gets Import_12.
            case "HoudiniIn":
            {
                if (O.Graph.Selection.All.Count > 1)
                    return;

                var label = node.Name;
                if (ProjectSession.Variables.ContainsKey(label))
                    label = $"{label}_{node.Id}";

                // ExtraData defaults to "1". For an Import, the graph wire whose Target is the
                // import's Out port is inspected, and when that wire's Parent port is neither
                // Color nor Mask it becomes "3".
                var extraData = "1";
                if (node is Import import)
                {
                    import.AllowUnclamped = false;
                    import.RelativePath = false;

                    var connection = O.Graph.Connections.FirstOrDefault(x => x.Connection.Target == import.Out);
                    if (connection != null &&
                        !connection.Connection.Parent.Type.HasFlag(PortType.Color) &&
                        !connection.Connection.Parent.Type.HasFlag(PortType.Mask))
                        extraData = "3";
                }

                var newItem = new VarBinding
                {
                    Node = node.Id,
                    Property = "Filename",
                    Variable = label
                };

                // TryAdd keeps an existing variable under the label; ExtraData is then set on
                // whichever variable holds the label, and the binding is added in either case.
                ProjectSession.Variables.TryAdd(label, V.CreateVariableFromProperty(label, G.GetPropertyInfo(node, "Filename"), ""));
                ProjectSession.Variables[label].ExtraData = extraData;
                V.Bindings.Add(newItem);

                HoudiniCheck();
                ProjectSession.UpdateVariables();
                break;
            }

            case "PrepBridge":
            {
                if (O.Graph.Selection.All.Count > 1)
                    return;

                // A renamed node keeps its own name as the label. Otherwise the label is "Out"
                // plus the input node's name, so an input named Erosion gives OutErosion, and with
                // no input the label is Out_Undefined.
                string label;
                if (node.Name != node.Metadata.Name)
                {
                    label = node.Name;
                }
                else
                {
                    var inputName = node.In?.Connection?.TargetNode()?.Name;
                    label = "Out" + (string.IsNullOrEmpty(inputName) ? "_Undefined" : inputName);
                }

                if (ProjectSession.Variables.ContainsKey(label))
                    label = $"{label}_{node.Id}";

                // ExtraData defaults to "2". An Export is switched to EXR, overwrite and a custom
                // location, and gets "4" when its input's Target port type is neither Color nor
                // Mask.
                var extraData = "2";
                if (node is Export export)
                {
                    export.Format = Engine.Services.Export.FileFormats.EXR;
                    export.IfFileExists = OverwriteMode.Overwrite;
                    export.Location = SaveLocation.Custom;

                    if (!export.In.Connection.Target.Type.HasFlag(PortType.Color) &&
                        !export.In.Connection.Target.Type.HasFlag(PortType.Mask))
                        extraData = "4";
                }

                var newItem = new VarBinding
                {
                    Node = node.Id,
                    Property = "OutputPath",
                    Variable = label
                };

                ProjectSession.Variables.TryAdd(label, V.CreateVariableFromProperty(label, G.GetPropertyInfo(node, "OutputPath"), ""));
                ProjectSession.Variables[label].ExtraData = extraData;
                V.Bindings.Add(newItem);

                HoudiniCheck();
                ProjectSession.UpdateVariables();
                break;
            }

            // Only Curve nodes are fitted; the controls are regenerated before the node is
            // rebuilt.
            case "FitCurve":
                if (node is Curve curve)
                {
                    curve.ExecuteFitCurve();
                    editor?.GenerateControls();
                    B.SafelyBuildNode(node, true);
                }

                break;

            case "OpenPainter":
                WPF.ShowSingle(() => new Editors.Painter
                {
                    Owner = O.Shell
                });
                break;

            case "OpenEditor":
                // Vector nodes open the spline editor; any other node opens the math editor with
                // the node cast to MathX, which is null when the node is not one.
                if (node is Nodes.VX.Vector vectorNode)
                {
                    WPF.ShowSingle(() => new SplineEditorWindow
                    {
                        Owner = O.Shell,
                        Node = vectorNode,
                        Topmost = true
                    });
                }
                else
                {
                    WPF.ShowSingle(() => new EditMath
                    {
                        Owner = O.Shell,
                        Node = node as MathX
                    });
                }

                break;

            case "DrawRoad":
                if (node is Road road)
                {
                    WPF.ShowSingle(() => new RoadEditor()
                    {
                        Owner = O.Shell,
                        Node = road
                    });
                }

                break;

            case "DrawRivers":
                if (node is SRivers rivers)
                {
                    WPF.ShowSingle(() => new RiverEditor()
                    {
                        Owner = O.Shell,
                        Node = rivers
                    });
                }

                break;

            case "Capture":
                WPF.ShowSingle(() => new GradientCaptureWindow
                {
                    Owner = O.Shell,
                    Node = node
                });
                break;

            case "AddInput":
                node.AddNewPort();
                editor?.GenerateControls();
                break;

            case "ToggleTiling":
                // Only flips IsTiledPreview; ChangeTarget resets it on every target change.
                Node_ToggleTiling();
                break;

            case "PurgeCache":
                // The "File" entry is removed from the node's primary cache collection before the
                // node goes to B.SafelyBuildNode.
                ProjectSession.GetCacheCollection(node.Id, CacheClusters.Primary)?.Remove("File");
                B.SafelyBuildNode(node, true);
                break;
        }

        // Reached after every property-name action and for toolbar clicks too, whenever the node
        // is a TileInput.
        if (node is TileInput)
        {
            ProjectSession.GetCacheCollection(node.Id, CacheClusters.Primary)?.Remove("TileInput");
            B.SafelyBuildNode(node, true);
            return;
        }

        if (node is Combine combine)
        {
            if (prop.Name == "SwitchInputs")
                Combine_SwitchInputs(combine);
        }
    }

    /// <summary>
    /// Warns when any selected node is not an Export; with an empty selection, All is true and no
    /// box is shown.
    /// </summary>
    private static void HoudiniCheck()
    {
        if (!O.Graph.Selection.Nodes.All(x => x.Node is Export))
            MboxService.MBox(O.Shell,
                Messages.PropertyArea_HoudiniCheck_Msg, Messages.PropertyArea_HoudiniCheck_Title,
                MessageBoxButton.OK, QTaskDialogIcon.Warning, "",
                QTaskDialogIcon.Information);
    }

    private void Node_ToggleTiling()
    {
        IsTiledPreview = !IsTiledPreview;
    }

    /// <summary>
    /// Swaps the first two inputs of a Combine. Both graph wires must be found, or nothing changes.
    /// After the swap, the redraw is posted and the node is rebuilt.
    /// </summary>
    private void Combine_SwitchInputs(Combine c)
    {
        var co0 = O.Graph.Connections.FirstOrDefault(x => x.Connection == c.In.Connection);
        var co1 = O.Graph.Connections.FirstOrDefault(x => x.Connection == c.Ins[1].Connection);

        if (co0 == null || co1 == null) return;

        // We need to swap the input ordering, but also physically switch the connection wires - this is what makes the illusion complete

        var xp = c.In.Connection.Parent;
        // Both Parents are read before either is reassigned; reading yp after the next line would
        // give the same port twice.
        var yp = c.Ins[1].Connection.Parent;

        c.In.Connection.Parent = yp;
        c.Ins[1].Connection.Parent = xp;

        // Each connection now carries the other's Parent, so after the swap below In again holds a
        // connection whose Parent is xp, and each Parent's Record is rebuilt from the connection
        // it now belongs to.
        var xe = c.In.Connection;
        var ye = c.Ins[1].Connection;

        // Get the renderable nodes and rewire
        var xyn = O.Graph.Source[c.Id];
        // With ports named A (xp) and B (yp), the wire that fed In now ends at port B on the
        // node's graph element and the other wire at port A; the source end of each wire is kept.
        co0.Pairing =
            new Pairing(co0.Pairing.FromPort, co0.Pairing.FromNode, xyn, xyn.GetPort(yp.Name));

        co1.Pairing = new Pairing(co1.Pairing.FromPort, co1.Pairing.FromNode, xyn,
            xyn.GetPort(xp.Name));


        // Traditional swap
        c.In.Connection = ye;
        c.Ins[1].Connection = xe;

        // Switch records
        xp.Record = ye.ToConnectionRecord();
        yp.Record = xe.ToConnectionRecord();

        // Redraw
        Dispatcher.BeginInvoke(
            DispatcherPriority.Render,
            new Action(() =>
            {
                O.Graph.RedrawConnections();
            }
            ));

        // Update the visible node
        B.SafelyBuildNode(c, true);
    }

    #endregion

    #region Metadata

    public delegate void PropertyPanelStatusChangedHandler(int i);

    public event PropertyPanelStatusChangedHandler? PropertyPanelStatusChanged;

    protected virtual void OnPropertyPanelStatusChanged(int i)
    {
        PropertyPanelStatusChanged?.Invoke(i);
    }

    /// <summary>
    /// Acts only for a selected node with a Height input. B.FindNearestHeightfield receives the
    /// node by ref and may reassign it, and the connection runs from the result's Out port to the
    /// Height port of the node as it stands after the call. A null result changes nothing; any
    /// exception is logged and shown as a warning box.
    /// </summary>
    private void ConnectMe_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Find a mountain to connect to this node and display info
            var n = ProjectSession.LastSelectedNode;
            if (n != null && n.FindInputPort("Height") != null)
            {
                var p = B.FindNearestHeightfield(ref n);

                if (p == null) return;

                var nel = ElementHelper.NodeElement(n);
                var fromel = ElementHelper.NodeElement(p);

                O.Graph.CreateConnection(fromel, fromel.GetPort("Out"), nel, nel.GetPort("Height"));

                // Disable the info
                WPF.Collapse(InfoHeightRef);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.ToString().Replace("\0", ""));
            MboxService.MBox(this, Messages.PropertyArea_ConnectMe_Msg, Messages.PropertyArea_ConnectMe_Title,
                MessageBoxButton.OK, QTaskDialogIcon.Warning);
        }
    }

    #endregion

    #region Revert

    /// <summary>
    /// Parameters and a fresh clone of the modifiers come from the revert point, so repeated
    /// reverts all return to the same snapshot; nothing happens once ChangeTarget has cleared it.
    /// </summary>
    private void RevertChanges_Click(object sender, RoutedEventArgs e)
    {
        if (initialState != null)
        {
            G.CopyNodeParameters(ProjectSession.LastSelectedNode, initialState);
            ProjectSession.LastSelectedNode.Modifiers =
                NodeExtensions.CloneObjectThroughJson(initialState.Modifiers) as List<Modifier>;
            RefreshNode();
            RefreshModifierUI();
        }
    }

    /// <summary>
    /// The snapshots are left untouched, so a later revert still restores the state from before the
    /// reset.
    /// </summary>
    private void ResetNode_OnClick(object sender, RoutedEventArgs e)
    {
        G.ResetNode(ProjectSession.LastSelectedNode);

        RefreshNode();
        RefreshModifierUI();
    }

    #endregion

    #region Save/Load state

    /// <summary>
    /// Checking stores a copy of the edited node and relabels both menu entries to Load State.
    /// Unchecking copies it back, clears it and restores the Save State labels, so the toggle's
    /// state decides whether the next click saves or loads.
    /// </summary>
    private void SaveState_OnChecked(object sender, RoutedEventArgs e)
    {
        // Get current state
        if (editor?.Node != null)
        {
            savedState = G.CloneNode(editor.Node);
            G.CopyNodeParameters(savedState, editor.Node);
            savedState.Modifiers = NodeExtensions.CloneObjectThroughJson(editor.Node.Modifiers) as List<Modifier>;
            RefreshNode();
            RefreshModifierUI();
            mnuState2.Icon = mnuState1.Icon = "arrow-bar-to-up";
            mnuState2.Header = mnuState1.Header = "Load State";
        }
    }

    private void SaveState_OnUnchecked(object sender, RoutedEventArgs e)
    {
        if (savedState != null)
        {
            G.CopyNodeParameters(editor.Node, savedState);
            editor.Node.Modifiers = NodeExtensions.CloneObjectThroughJson(savedState.Modifiers) as List<Modifier>;
            savedState = null;
            RefreshNode();
            RefreshModifierUI();
            mnuState2.Icon = mnuState1.Icon = "arrow-bar-to-down";
            mnuState2.Header = mnuState1.Header = "Save State";
        }
    }

    /// <summary>
    /// Starts an asynchronous build of the selected node and regenerates the editor controls;
    /// returns early when nothing is selected.
    /// </summary>
    private void RefreshNode()
    {
        if (ProjectSession.LastSelectedNode == null) return;

        B.SafelyBuildNodeAsync(ProjectSession.LastSelectedNode, true);
        editor.GenerateControls();
    }

    /// <summary>
    /// Each intent handler sets the override and refreshes the menu. If this node is the underlay
    /// node, it clears the underlay id on both session and node and raises the change, then
    /// rerenders.
    /// </summary>
    private void MnuIntentDefault_OnClick(object sender, RoutedEventArgs e)
    {
        ProjectSession.LastSelectedNode.RenderIntentOverride = null;
        RefreshRenderIntentMenu();

        // Clear underlay
        if (ProjectSession.UnderlayNodeId == ProjectSession.LastSelectedNode.Id)
        {
            ProjectSession.UnderlayNodeId = 0;
            ProjectSession.LastSelectedNode.UnderlayNode = 0;
            ProjectSession.OnUnderlayNodeIdChanged();
        }

        B.Rerender();
    }

    private void MnuIntentHeightfield_OnClick(object sender, RoutedEventArgs e)
    {
        // Repeats the menu's enabled check, so a color node never takes a heightfield or mask
        // intent.
        if (ProjectSession.LastSelectedNode.IsColor) return;

        ProjectSession.LastSelectedNode.RenderIntentOverride = RenderIntent.Heightfield;

        RefreshRenderIntentMenu();

        // Clear underlay
        if (ProjectSession.UnderlayNodeId == ProjectSession.LastSelectedNode.Id)
        {
            ProjectSession.UnderlayNodeId = 0;
            ProjectSession.LastSelectedNode.UnderlayNode = 0;
            ProjectSession.OnUnderlayNodeIdChanged();
        }

        B.Rerender();
    }

    private void MnuIntentMask_OnClick(object sender, RoutedEventArgs e)
    {
        if (ProjectSession.LastSelectedNode.IsColor) return;

        ProjectSession.LastSelectedNode.RenderIntentOverride = RenderIntent.Mask;
        RefreshRenderIntentMenu();
        if (ProjectSession.UnderlayNodeId == ProjectSession.LastSelectedNode.Id)
        {
            ProjectSession.UnderlayNodeId = 0;
            ProjectSession.LastSelectedNode.UnderlayNode = 0;
            ProjectSession.OnUnderlayNodeIdChanged();
        }

        B.Rerender();
    }

    #endregion

    #region Editor updates



    /// <summary>
    /// Acts only when a node element is selected in the graph, so presets applied while a group or
    /// note is selected cause no rebuild.
    /// </summary>
    internal void ApplyNodeSettings()
    {
        if (O.Graph.SelectedItem is NodeElement)
            ApplyAndRegenerateControls();
    }

    /// <summary>
    /// Regenerates the editor controls when asked and an editor exists, builds the selected node
    /// and marks the project modified; the session is marked dirty even when nothing is selected.
    /// </summary>
    internal void ApplyAndRegenerateControls(bool regenerate = true)
    {
        if (editor != null)
            if (regenerate)
                editor.GenerateControls();

        if (ProjectSession.LastSelectedNode != null)
        {
            B.SafelyBuildNode(ProjectSession.LastSelectedNode, true);
            ProjectSession.MarkModified();
        }

        ProjectSession.SetDirty();
    }

    #endregion

    #region Events

    internal void ShowPropertyToolbar()
    {
        PropertyBorder.Visibility = Visibility.Visible;
    }

    internal void HidePropertyToolbar()
    {
        PropertyBorder.Visibility = Visibility.Collapsed;
    }

    #endregion

    #region Family

    internal void ClearFamilyItems()
    {
        mnuFamily.Items.Clear();
    }

    /// <summary>
    /// The header shows the node name, with its type in parentheses when renamed, as in "Peak
    /// (Mountain)". The menu lists the family members that share ProjectSession.LastSelectedNode's
    /// toolbox, then a separator and "Other node...". A failed lookup leaves the menu empty, since
    /// the exception is swallowed after the clear.
    /// </summary>
    private void PopulateFamilyItems(Node node)
    {
        mnuText.Text = node.Name == node.Metadata.Name ? node.Name : $"{node.Name} ({node.Metadata.Name})";
        mnuIcon.Icon = node.Metadata.FamilyIcon;
        mnuIcon.BorderBrush = O.Graph.SearchX.GetNodeBrush(node.Metadata.Toolbox);
        ClearFamilyItems();

        try
        {
            var typeName = node.GetType().Name;
            var family = PluginRegistry.MetadataByFamily[PluginRegistry.Metadata[typeName].Family];

            if (family == null) return;

            foreach (var (_, metadata) in family)
            {
                if (metadata.Toolbox == ProjectSession.LastSelectedNode.Metadata.Toolbox)
                {
                    var item = CreateItem(metadata);
                    item.Click += M_Click;
                    mnuFamily.Items.Add(item);
                }
            }

            var otherItem = new MenuItem { Header = "Other node..." };
            otherItem.Click += R_Click;
            mnuFamily.Items.Add(new Separator());
            mnuFamily.Items.Add(otherItem);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    #endregion

    #region Help

    /// <summary>
    /// Builds a lowercase help address from the node's toolbox and name and opens it in a browser
    /// window owned by the shell.
    /// </summary>
    private void MiHelp_OnClick(object sender, RoutedEventArgs e)
    {
        if (ProjectSession.LastSelectedNode == null) return;

        var metadata = ProjectSession.LastSelectedNode.Metadata;
        Log.Information("Open help for " + metadata.Name);
        var topic = "Gaea Help";
        var target = $"https://docs.terrainsuite.example/reference/nodes/{metadata.Toolbox}/{metadata.Name}".ToLower();
        BrowserWindow.FromUrl(topic, target, BrowserWindowMode.Normal, O.Shell, null, BrowserCssMode.Append).Show();
    }

    #endregion

    /// <summary>
    /// Refused for macros and for multi-selection. Each property of the selected node that has no
    /// binding yet, and either has no ParameterAttribute or is a knob, float, palette knob or
    /// integer parameter, gets a variable seeded from its current value plus a binding. A name
    /// clash appends the node id, as in the command cases.
    /// </summary>
    private void BindProperties_OnClick(object sender, RoutedEventArgs e)
    {
        if (O.Graph.Selection.All.Count > 1)
            return;

        var node = ProjectSession.LastSelectedNode;

        if (node == null) return;

        if (node is Macro)
        {
            MboxService.MBox(O.Shell, Messages.PropertyArea_CommandUnavailableMacro_Msg,
                Messages.PropertyArea_CommandUnavailableMacro_Title,
                MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
            return;
        }

        var props = G.GetProperties(node);
        foreach (var property in props)
        {
            if (!V.Bindings.Any(x => x.Node == node.Id && x.Property == property.Name))
            {
                var label = property.Name;

                // A property without any ParameterAttribute passes this filter as well.
                if (property.GetCustomAttributes(typeof(ParameterAttribute)).FirstOrDefault()
                        is not ParameterAttribute attrib ||
                    attrib.ParameterType is
                        Parameters.Knob or
                        Parameters.Float or
                        Parameters.PaletteKnob or
                        Parameters.Integer)
                {
                    // Variable names have to be unique. This will cause issues it will create two actual variables names with different case, but names not unique.
                    // Not something we can fix unless we generate the name randomly or otherwise namespace it.
                    if (ProjectSession.Variables.ContainsKey(label))
                        label = $"{label}_{node.Id}";

                    var newItem = new VarBinding
                    {
                        Node = node.Id,
                        Property = property.Name,
                        Variable = label
                    };

                    ProjectSession.Variables.TryAdd(label, V.CreateVariableFromProperty(label, property, property.GetValue(node)));

                    if (property.Name == "Filename" && node is Import)
                        ProjectSession.Variables[label].ExtraData = "1";

                    if (property.Name == "OutputPath" && node is Export)
                        ProjectSession.Variables[label].ExtraData = "2";

                    V.Bindings.Add(newItem);
                }
            }
        }

        // Called once after all bindings are added, even when none were.
        ProjectSession.UpdateVariables();
    }

    private void Border_OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Clicking the border opens the add-modifier submenu.
        btnAddModifier.IsSubmenuOpen = true;
    }

}
