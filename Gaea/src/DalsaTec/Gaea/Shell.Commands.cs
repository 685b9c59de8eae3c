/*
 * Handles the shell's menu, toolbar and keyboard actions for nodes, groups, the graph, previews,
 * viewports, screenshots and tools. Most node and graph handlers first check the selection, for
 * example a single node or a non-null selected node, and then hand the work to O.Graph or a
 * related shared object. The Register* methods pass an id, a label, a category, a handler and
 * sometimes a key gesture to R. ExecuteActionFromElement sends a clicked element's action id, plus
 * any parameter, to QActions. The Refresh*CommandUi methods set _isRefreshingCommandUi while they
 * change checked and enabled states, and ExecuteActionFromElement drops any call that arrives
 * while that flag is set.
 */
namespace DalsaTec.Gaea;

using System;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Commands;
using Controls;
using Dialogs;
using Engine;
using Engine.Fx;

/// <summary>
/// Interaction logic for Shell.xaml
/// </summary>
public partial class Shell
{
   #region Node

   /// <summary>
   /// Detaches the selected node from the graph. A stacked node is first taken out of its group's
   /// stack, while a free node has its ports cleared. In both cases every connection of its element
   /// is then cleared and the graph elements are updated.
   /// </summary>
   private static void DisconnectNode ()
   {
      U.Add (U.GraphModified ($"{O.SelectedNode} disconnected."));

      if (O.SelectedNode == null)
      {
         return;
      }

      NodeElement? el = ElementHelper.NodeElement (O.SelectedNode);

      if (el != null)
      {
         // A stacked node is removed from its group's stack and moved 200 units down in Y.
         // ApplyStackChanges runs after the move. If no group's Group.Id matches the element's
         // Group, the node stays in the stack.
         if (el.IsInStack)
         {
            GroupElement? group = O.Graph.Groups.FirstOrDefault (x => x.Group.Id == el.Group);

            if (group != null)
            {
               group.RemoveNodeFromStack (el);
               el.UpdatePosition (new Float2 (el.Position.X, el.Position.Y + 200), true);
               group.ApplyStackChanges ();
            }
         }
         else
         {
            Node? node = O.SelectedNode;

            if (node == null)
            {
               return;
            }

            node.ClearNodePorts ();
         }
      }

      // This runs for both stacked and free nodes: the node is touched before ClearConnections
      // drops its links.
      NodeElement? element = O.Graph.GetNodeElement (O.SelectedNode!.Id)!;

      if (element != null)
      {
         element.Node.Touch ();
         O.Graph.ClearConnections (element);
      }

      O.Graph.UpdateGraphElements ();
   }

   private static void LockNode () => O.Graph.LockNodePreview ();

   public void DeleteNode () => O.Graph.DeleteNode ();

   public void BypassNode () => O.Graph.BypassNode ();

   public void BookmarkNode () => O.Graph.BookmarkNode ();

   public void ShowNodeViewport () => ShowLocked2DViewport ();

   public void RefreshNode () => O.Graph.RefreshNode ();

   /// <summary>
   /// Nothing happens when more than one node is selected, so the lock toggle only acts on zero or
   /// one node.
   /// </summary>
   public void LockNodePreviewToggle ()
   {
      if (O.Graph.Selection.NodeCount > 1)
      {
         return;
      }

      O.Graph.ToggleLockPreview ();
   }

   public void LockNodePreview (bool lockPreview) => O.Graph.LockNodePreview (lockPreview);

   public void MarkToggleSave () => O.Graph.MarkNodeExport ();

   public void MarkNodeForSave (bool export) => O.Graph.MarkNodeExport (export);

   public void InsertChokepoint () => O.Graph.InsertChokepoint ();

   public void MutateNode () => O.Graph.MutateNode ();

   public void ResetNodeToDefaultSettings () => O.Graph.ResetNode ();

   public void DuplicateNode () => O.Graph.DuplicateNode ();

   private void RenameNode ()
   {
      if (O.Graph.Selection.Current == null)
      {
         return;
      }

      // Renaming is limited to one selected node; the element type then decides between renaming a
      // node, renaming a group, or editing a note.
      if (O.Graph.Selection.NodeCount > 1)
      {
         return;
      }

      switch (O.Graph.Selection.Current)
      {
         case NodeElement:
            O.Graph.RenameNode ();
            break;
         case GroupElement:
            O.Graph.RenameGroup ();
            break;
         case NoteElement element:
            // Notes are edited in a modal NoteWindow with the shell as Owner, so the dialog stays
            // above the shell until it closes.
            NoteWindow window = new () { Note = element, Owner = this };
            window.ShowDialog ();
            break;
      }
   }

   /// <summary>
   /// Shows the viewport locked ("pinned") to the current node.
   /// </summary>
   private static void ShowLocked2DViewport ()
   {
      if (O.SelectedNode != null)
      {
         O.ViewportArea.Show2DView (O.SelectedNode);
      }
   }

   #endregion

   #region Graph

   public void OpenQuickNavigationMenu ()
   {
      // The quick navigation menu only opens when the graph's selected item is a node element;
      // groups and notes are ignored.
      if (GraphArea.graph.SelectedItem is NodeElement)
      {
         O.Graph.ShowQuickNavigationMenu ();
      }
   }

   internal void SelectDescendants (object sender, RoutedEventArgs e) => SelectDescendants ();

   /// <summary>
   /// This needs at least one selected item, and the primary SelectedItem must be a NodeElement.
   /// When the primary item is a group or note, nothing is selected even if nodes are also
   /// selected.
   /// </summary>
   internal void SelectDescendants ()
   {
      if (GraphArea.graph.SelectedCount < 1)
      {
         return;
      }

      NodeElement? element = GraphArea.graph.SelectedItem as NodeElement;

      if (element != null)
      {
         GraphArea.graph.SelectDescendants (element.Node);
      }
   }

   internal void SelectAncestors (object sender, RoutedEventArgs e) => SelectAncestors ();

   internal void SelectAncestors ()
   {
      if (GraphArea.graph.SelectedCount < 1)
      {
         return;
      }

      NodeElement? element = GraphArea.graph.SelectedItem as NodeElement;

      if (element != null)
      {
         GraphArea.graph.SelectAncestors (element.Node);
      }
   }

   /// <summary>
   /// Opens the modifier add menu.
   /// </summary>
   private void CommandOpenAddModifierMenu ()
   {
      if (O.SelectedNode != null)
      {
         O.PropertyArea.btnAddModifier.IsSubmenuOpen = true;
      }
   }

   private void CommandShowNodeSearch ()
   {
      // The search is posted to the dispatcher at Render priority, so it opens after the current
      // input handling finishes. When the selected item is a group in Stack mode, the search opens
      // on that group instead of on the graph.
      Dispatcher.BeginInvoke (System.Windows.Threading.DispatcherPriority.Render, new Action (() =>
      {
         if (O.Graph.SelectedItem is GroupElement { Mode: GroupMode.Stack } g)
         {
            g.ShowNodeSearch ();
         }
         else
         {
            O.Graph.ShowNodeSearch (type: SearchType.NodeSearch);
         }
      }));
   }

   /// <summary>
   /// Replaces the node.
   /// </summary>
   private static void CommandReplaceNode ()
   {
      // As with rename, replacing is refused when several nodes are selected.
      if (O.Graph.Selection.NodeCount > 1)
      {
         return;
      }

      O.Graph.ReplaceNode ();
   }

   private static void CommandCycleRenderIntent () => O.Graph.CycleRenderIntent ();

   private static void CommandToggleNodeExpansion () => O.Graph.ToggleExpansion ();

   private static void CommandToggleUnderlay ()
   {
      if (O.Graph.Selection.NodeCount > 1)
      {
         return;
      }

      O.Graph.ToggleUnderlay ();
   }

   private static void CommandIgnoreUnderlay () => O.Graph.IgnoreUnderlay ();

   private static void CommandAutoLayout ()
   {
      if (O.SelectedNode != null)
      {
         O.Graph.LayoutGraph ();
      }
   }

   private static void CommandToggleGizmo ()
   {
      if (O.PropertyArea.tglGizmo.IsEnabled)
      {
         // A null (indeterminate) IsChecked counts as false, so the toggle becomes checked; a
         // disabled toggle is left unchanged.
         O.PropertyArea.tglGizmo.IsChecked = !(O.PropertyArea.tglGizmo.IsChecked ?? false);
      }
   }

   private static void CommandShowPortalMenu () => O.Graph.ShowPortalMenu ();

   #endregion

   #region Groups

   private static void GroupUngroup ()
   {
      // Enumerable.All returns true for an empty sequence. So CreateGroup is also called with
      // nothing selected, and a selection of only objects and notes makes a group. Ungrouping
      // happens only when the sole selected element is a GroupElement; mixed selections that
      // include a group do nothing.
      if (O.Graph.Selection.All.All (x => x.Type is ElementType.Object || x is NoteElement))
      {
         O.GraphArea.CreateGroup ();
      }
      else if (O.Graph.Selection.All.Count == 1 && O.Graph.Selection.All[0] is GroupElement g)
      {
         O.Graph.UnGroup (g);
      }
   }

   private static void StackUnstack ()
   {
      // This follows the same selection rules as GroupUngroup, but creates a stack or calls
      // Unstack instead.
      if (O.Graph.Selection.All.All (x => x.Type is ElementType.Object || x is NoteElement))
      {
         O.GraphArea.CreateStack ();
      }
      else if (O.Graph.Selection.All.Count == 1 && O.Graph.Selection.All[0] is GroupElement g)
      {
         O.Graph.Unstack (g);
      }
   }

   #endregion

   // preview menu items
   #region Preview

   private void RegisterPreviewActions ()
   {
      // The R<int> entries pass a handler that takes an int, and the plain R entries pass a
      // parameterless handler.
      R<int> (
         "preview.set-resolution",
         "Set Preview Resolution",
         "Preview",
         CommandSetPreviewResolution);
      R (
         "preview.toggle-tile-preview",
         "Toggle Tile Preview",
         "Preview",
         CommandToggleTilePreview);
      // viewport.toggle-2d and viewport.show-locked-2d both use F6 and differ only by the Control
      // modifier.
      R (
         "viewport.toggle-2d",
         "Toggle 2D Viewport",
         "Viewport",
         CommandToggle2DViewport,
         Key.F6);
      R (
         "viewport.show-locked-2d",
         "Show Locked 2D Viewport",
         "Viewport",
         ShowLocked2DViewport,
         Key.F6,
         ModifierKeys.Control);
      R (
         "viewport.show-2d-map",
         "Show 2D Map",
         "Viewport",
         CommandShow2DMap,
         Key.M,
         ModifierKeys.Control);
      R (
         "viewport.toggle-flat",
         "Toggle Flat View",
         "Viewport",
         ToggleFlatView,
         Key.V);
      R (
         "viewport.reset-position",
         "Reset Camera",
         "Viewport",
         CommandResetCamera);
      R<int> (
         "viewport.set-mask-color",
         "Set Mask Color",
         "Viewport",
         SetMaskColor);
   }

   private void CommandResetCamera () => O.Viewport.ResetCamera (Vector3.Zero, 4000, 0.8f, -0.65f);

   public void SetMaskColor (int maskColor)
   {
      // The new gradient is written to User.Options before User.SetMaskColor is called.
      User.Options.Nodes.MaskGradient = maskColor;
      User.SetMaskColor ();
   }

   private void CommandSetPreviewResolution (int resolution)
   {
      // Every step is skipped when the requested resolution equals the current one, except the
      // menu refresh at the end.
      if (ProjectSession.CurrentTerrainState.PreviewResolution != resolution)
      {
         ProjectSession.SetPreviewResolution (resolution);

         O.Shell.SetResolutionMenuItem ();

         // Each node's cache is cleared, because previews made at the old resolution no longer
         // match.
         foreach (Node node in O.Graph.Nodes)
         {
            ProjectSession.ClearNodeCaches (node.Id);
         }

         // Get rid of binary cache too, so every build's binary cache is at the right resolution
         NodeCacheManager.ClearOffloadedCaches ();

         using ProgressDialog progressDialog = new ();
         progressDialog.SetTitle ("Resolution changed");
         progressDialog.SetText ("Please wait, recreating previews...");
         progressDialog.Show ();
         Thread.Sleep (100);
         // wait: true is passed, so the dialog stays open until SafelyBuildNode returns for the
         // active node.
         B.SafelyBuildNode (O.ActiveNode, wait: true);
         progressDialog.Close ();
      }

      RefreshPreviewCommandUi ();
   }

   #endregion

   #region Viewport

   private static void CommandToggle2DViewport () => QActions.Execute ("window.view2d");

   private static void CommandShow2DMap ()
   {
      if (O.SelectedNode != null)
      {
         O.ViewportArea.Show2DView (O.SelectedNode);
      }
   }

   #endregion

   #region Commands

   /// <summary>
   /// Routes a clicked element to its registered action. With no parameter it calls Execute;
   /// otherwise it calls ExecuteRaw. For example, a checked ToggleButton whose action id is set
   /// leads to ExecuteRaw(action, true).
   /// </summary>
   internal void ExecuteActionFromElement (object sender)
   {
      // State changes made by the Refresh*CommandUi methods would otherwise look like user clicks
      // and run actions again.
      if (_isRefreshingCommandUi)
      {
         return;
      }

      if (sender is not FrameworkElement element)
      {
         return;
      }

      string action = QA.GetActionId (element);

      if (string.IsNullOrWhiteSpace (action))
      {
         return;
      }

      object? parameter = GetActionParameter (element);

      if (parameter == null)
      {
         QActions.Execute (action);
      }
      else
      {
         QActions.ExecuteRaw (action, parameter);
      }
   }

   /// <summary>
   /// Picks the parameter in a fixed order. First comes a ToggleButton's checked state, then the
   /// checked state when UseCheckedState is set, then an explicit QA parameter, and last the
   /// element's CommandParameter. A MenuItem with CommandParameter 1024 and none of the others
   /// gives 1024.
   /// </summary>
   private static object? GetActionParameter (FrameworkElement element)
   {
      if (element is ToggleButton toggleButton)
      {
         // A ToggleButton always returns its checked state here, with null counting as false; any
         // QA parameter or CommandParameter on it is never read.
         return toggleButton.IsChecked ?? false;
      }

      if (QA.GetUseCheckedState (element))
      {
         return element switch
         {
            MenuItem checkedItem => checkedItem.IsChecked,
            ToggleButton checkedButton => checkedButton.IsChecked ?? false,
            _ => null
         };
      }

      object? parameter = QA.GetParameter (element);

      if (parameter != null)
      {
         return parameter;
      }

      return element switch
      {
         MenuItem { CommandParameter: not null } menuItem => menuItem.CommandParameter,
         ButtonBase { CommandParameter: not null } buttonBase => buttonBase.CommandParameter,
         _ => null
      };
   }

   /// <summary>
   /// Refreshes every command section in one pass, then walks the shell's logical tree to sync the
   /// shortcut text. The single-section wrappers below skip that walk. finally clears the flag even
   /// if a step throws. The flag is a plain bool, so any End call clears it.
   /// </summary>
   private void RefreshCommandUi ()
   {
      BeginRefreshCommandUi ();

      try
      {
         RefreshEngineCommandUiCore ();
         RefreshGraphCommandUiCore ();
         RefreshBakeCommandUiCore ();
         RefreshPreviewCommandUiCore ();
         RefreshAutosaveCommandUiCore ();
         RefreshUiScaleCommandUiCore ();
         SyncActionMetadata (this);
      }
      finally
      {
         EndRefreshCommandUi ();
      }
   }

   private void RefreshEngineCommandUi ()
   {
      BeginRefreshCommandUi ();

      try
      {
         RefreshEngineCommandUiCore ();
      }
      finally
      {
         EndRefreshCommandUi ();
      }
   }

   private void RefreshGraphCommandUi ()
   {
      BeginRefreshCommandUi ();

      try
      {
         RefreshGraphCommandUiCore ();
      }
      finally
      {
         EndRefreshCommandUi ();
      }
   }

   internal void RefreshBakeCommandUi ()
   {
      BeginRefreshCommandUi ();

      try
      {
         RefreshBakeCommandUiCore ();
      }
      finally
      {
         EndRefreshCommandUi ();
      }
   }

   private void RefreshPreviewCommandUi ()
   {
      BeginRefreshCommandUi ();

      try
      {
         RefreshPreviewCommandUiCore ();
      }
      finally
      {
         EndRefreshCommandUi ();
      }
   }

   private void RefreshAutosaveCommandUi ()
   {
      BeginRefreshCommandUi ();

      try
      {
         RefreshAutosaveCommandUiCore ();
      }
      finally
      {
         EndRefreshCommandUi ();
      }
   }

   private void RefreshUiScaleCommandUi ()
   {
      BeginRefreshCommandUi ();

      try
      {
         RefreshUiScaleCommandUiCore ();
      }
      finally
      {
         EndRefreshCommandUi ();
      }
   }

   private void BeginRefreshCommandUi () => _isRefreshingCommandUi = true;

   private void EndRefreshCommandUi () => _isRefreshingCommandUi = false;

   private void RefreshEngineCommandUiCore () => SetEngineMenuState ();

   private void RefreshGraphCommandUiCore ()
   {
      // When Graph, Selection or All is null, the lifted comparison null >= 1 gives false, so the
      // zoom items are disabled and no exception is thrown.
      bool hasSelection = O.Graph?.Selection?.All?.Count >= 1;

      // Each graph option appears on two menu items, the plain one and the "2" copy, and both are
      // set from the same value.
      SetEnabled (miZoomSelection, hasSelection);
      SetEnabled (miZoomSelection2, hasSelection);

      SetChecked (miShowGrid, User.Options.Graph.ShowGrid);
      SetChecked (miShowGrid2, User.Options.Graph.ShowGrid);

      SetChecked (miSnapToGrid, User.Options.Graph.SnapToGrid);
      SetChecked (miSnapToGrid2, User.Options.Graph.SnapToGrid);

      SetChecked (miSnapToItems, User.Options.Graph.SnapToItems);
      SetChecked (miSnapToItems2, User.Options.Graph.SnapToItems);
   }

   private void RefreshBakeCommandUiCore ()
   {
      bool hasSelectedNode = O.SelectedNode != null;
      // Cached here means the node's state override is Baked; bake and unbake are enabled so only
      // one of them applies to the selected node at a time.
      bool selectedCached = O.SelectedNode?.StateOverride == StateOverride.Baked;
      // Scans every node; unbake-all and load-cache are enabled as soon as any one node is Baked.
      bool anyCached = O.Graph.Nodes.Any (x => x.StateOverride == StateOverride.Baked);

      // Every bake item exists both on the node toolbar and in the shell menu, and each pair gets
      // the same state.
      SetEnabled (O.GraphArea.NodeToolbar.miBakeSelected, hasSelectedNode && !selectedCached);
      SetEnabled (miBakeSelected, hasSelectedNode && !selectedCached);

      SetEnabled (O.GraphArea.NodeToolbar.miBakeUnbakeSelected, hasSelectedNode && selectedCached);
      SetEnabled (miBakeUnbakeSelected, hasSelectedNode && selectedCached);

      SetEnabled (O.GraphArea.NodeToolbar.miBakeUnbakeAll, anyCached);
      SetEnabled (miBakeUnbakeAll, anyCached);

      SetEnabled (O.GraphArea.NodeToolbar.miBakeLoadCache, anyCached);
      SetEnabled (miBakeLoadCache, anyCached);

      SetChecked (miPassiveBakingWhenIdle, PassiveBaking.IsEnabled);
      SetChecked (miBakePersistData, EngineFacade.BuildDefinition.Runtime.PersistOnSave);

      EstimateBakeSizeForMenu ();
      SetBakeResolutionMenuItem ();
      SetOverrideResolutionMenuItem ();
   }

   private void RefreshPreviewCommandUiCore () => SetResolutionMenuItem ();

   private void RefreshAutosaveCommandUiCore ()
   {
      // The interval is divided by 60 using integer division, so 600 gives 10 and checks
      // mnuSaveTime10. An interval such as 90 gives 1, which matches no item, so none is checked.
      int minutes = _autosaveInterval / 60;

      SetChecked (mnuSaveTime5, minutes == 5);
      SetChecked (mnuSaveTime10, minutes == 10);
      SetChecked (mnuSaveTime15, minutes == 15);
      SetChecked (mnuSaveTime30, minutes == 30);
      SetChecked (mnuSaveTime99, minutes == 999);
   }

   private void RefreshUiScaleCommandUiCore ()
   {
      SetScaleChecked (mi80, 0.8);
      SetScaleChecked (mi100, 1.0);
      SetScaleChecked (mi110, 1.1);
      SetScaleChecked (mi120, 1.2);
      SetScaleChecked (mi125, 1.25);
      SetScaleChecked (mi130, 1.3);
      SetScaleChecked (mi150, 1.5);
      SetScaleChecked (mi175, 1.75);
   }

   private void SetScaleChecked (MenuItem item, double scale)
   {
      // IsCheckable is set on each call so that the IsChecked value set below is shown.
      item.IsCheckable = true;
      // A 0.001 tolerance absorbs double rounding. A UIScale of 1.1005 differs from 1.1 by 0.0005,
      // so mi110 is checked.
      SetChecked (item, Math.Abs (UIScale - scale) < 0.001);
   }

   private static void SetEnabled (Control control, bool enabled) => control.IsEnabled = enabled;

   private static void SetChecked (MenuItem item, bool isChecked) => item.IsChecked = isChecked;

   private static void SyncAction (MenuItem item, string actionId)
   {
      // An unregistered id leaves the item's existing gesture text as it is.
      if (!QActions.Registry.TryGet (actionId, out QAction? action))
      {
         return;
      }

      // An empty shortcut clears the gesture text, so stale text from an earlier binding does not
      // remain.
      item.InputGestureText = action.Shortcut.IsEmpty ? "" : action.Shortcut.GetDisplayString ();
   }

   /// <summary>
   /// Visits the element and then every logical child recursively. Only MenuItems whose action id
   /// is registered get their gesture text set; other elements are just walked for their children.
   /// </summary>
   private static void SyncActionMetadata (DependencyObject root)
   {
      if (root is FrameworkElement element)
      {
         string action = QA.GetActionId (element);

         if (!string.IsNullOrWhiteSpace (action) &&
             QActions.Registry.TryGet (action, out QAction? registeredAction) &&
             element is MenuItem menuItem)
         {
            menuItem.InputGestureText = registeredAction.Shortcut.IsEmpty
               ? ""
               : registeredAction.Shortcut.GetDisplayString ();
         }
      }

      // GetChildren can return plain content such as strings, so OfType keeps only
      // DependencyObjects for the recursion.
      foreach (DependencyObject child in LogicalTreeHelper.GetChildren (root).OfType<DependencyObject> ())
      {
         SyncActionMetadata (child);
      }
   }
   #endregion

   // screenshot menu items
   #region Screenshot

   private void RegisterScreenshotCommands ()
   {
      // The three viewport screenshot actions share F9: none, Control, and Control+Shift pick
      // plain save, save-as, and clipboard.
      R (
         "screenshot.save-viewport",
         "Save Viewport Screenshot",
         "Screenshot",
         CommandSaveViewportScreenshot,
         Key.F9);
      R (
         "screenshot.save-viewport-as",
         "Save Viewport Screenshot As",
         "Screenshot",
         CommandSaveViewportScreenshotAs,
         Key.F9,
         ModifierKeys.Control);
      R (
         "screenshot.save-viewport-clipboard",
         "Save Screenshot to Clipboard",
         "Screenshot",
         CommandSaveViewportScreenshotClipboard,
         Key.F9,
         ModifierKeys.Control | ModifierKeys.Shift);
      R (
         "screenshot.save-graph-as",
         "Save Graph Screenshot As",
         "Screenshot",
         CommandSaveGraphScreenshotAs);
      R (
         "screenshot.open-folder",
         "Open Screenshots Folder",
         "Screenshot",
         CommandOpenScreenshotsFolder);
      R<int> (
         "screenshot.set-supersample",
         "Set Screenshot Supersample",
         "Screenshot",
         CommandSetScreenshotSupersample);
   }

   private async void CommandSaveViewportScreenshotClipboard ()
   {
      CopyScreenshotToClipboard ();
   }

   private void CommandSaveViewportScreenshot ()
   {
      AutoScreenshot ();
   }

   private void CommandSaveViewportScreenshotAs ()
   {
      // The with expression copies the shared Screenshot options with a new Title and leaves the
      // shared instance unchanged. The callback reads screenshotSupersample when it runs, so the
      // latest value set through SetScreenshotSupersample applies.
      FileDialogs.Save (FileDialogOptions.Screenshot with { Title = "Save Viewport Screenshot" },
                        f => TakeScreenshot (f, screenshotSupersample));
   }

   private static void CommandSaveGraphScreenshotAs ()
   {
      FileDialogs.Save (FileDialogOptions.Screenshot with { Title = "Save Graph Screenshot" },
                        f => WPF.Screenshot (f, O.Graph));
   }

   private static void CommandOpenScreenshotsFolder () => FileUtils.OpenInExplorer (Paths.Screenshots);

   private void CommandSetScreenshotSupersample (int value) => SetScreenshotSupersample (value);

   private void SetScreenshotSupersample (int value)
   {
      // This is the field CommandSaveViewportScreenshotAs passes to TakeScreenshot.
      screenshotSupersample = value;
   }

   #endregion

   // toolbar menu items
   #region Toolbar

   private void RegisterToolbarActions ()
   {
   }

   #endregion

   // tool actions
   #region Tools

   private void RegisterToolActions ()
   {
      R (
         "tools.gaea-to-unreal",
         "Gaea2Unreal",
         "Tools",
         CommandOpenGaeaToUnreal);
      R (
         "tools.gaea-to-houdini",
         "Gaea2Houdini",
         "Tools",
         CommandOpenGaeaToHoudini);
      R (
         "tools.diagnostics",
         "Diagnostics",
         "Tools",
         CommandOpenDiagnostics);
      R (
         "tools.artifact-explorer",
         "Artifact Explorer",
         "Tools",
         ShowArtifactExplorer);
      R<bool> (
         "tools.verbose-logging",
         "Verbose Logging",
         "Tools",
         CommandSetVerboseLogging);
      R (
         "dev.capture-all-nodes",
         "Capture All Nodes",
         "Developer",
         CommandCaptureAllNodes);
   }

   /// <summary>
   /// Places one node for each PluginRegistry entry in columns of 11. y grows by 200 before each
   /// add, so the first node sits at (0, 200) and the eleventh at (0, 2200). The twelfth starts a
   /// new column at (200, 200).
   /// </summary>
   private void CommandCreateAllNodes ()
   {
      float x = 0;
      float y = 0;
      int i = 0;

      // Rendering is suspended for the whole batch and resumed only after the last node is added.
      ProjectSession.SuspendRendering ();

      foreach ((string? key, NodeMetadata? value) in PluginRegistry.Metadata)
      {
         y += 200;
         O.Graph.AddNode (value, new Float2 (x, y));
         i++;

         if (i == 11)
         {
            x += 200;
            y = 0;
            i = 0;
         }
      }

      ProjectSession.ResumeRendering ();
   }

   private void CommandCaptureAllNodes ()
   {
      // The capture runs on the thread pool. The continuation may run off the UI thread, so the
      // alert is posted through the Dispatcher. It runs whether the capture finished or threw.
      Task.Run (Animator.CaptureAllNodes)
          .ContinueWith (x =>
                            Dispatcher.BeginInvoke (System.Windows.Threading.DispatcherPriority.Render, new Action (() =>
                                                                                                                    {
                                                                                                                       ShowAlert ("All nodes captured.", "Check the screenshots folder.");
                                                                                                                    })));
   }

   private void CommandVoiceCommand ()
   {

   }

   private void CommandOpenCopyNodeWindow ()
   {

   }

   private static void PruneSelected ()
   {
      // The node's maps are dropped when nothing downstream still needs them.
      if (O.SelectedNode is not null && O.SelectedNode.IsPurgeable ())
      {
         // Only the node's entries in the Primary cache cluster are removed.
         ProjectSession.RemoveNodeCaches (O.SelectedNode.Id, ProjectSession.GetClusterDictionary (CacheClusters.Primary));
      }
   }

   // open links

   private static void CommandOpenGaeaToUnreal ()
   {
      WPF.OpenShortlink ("gaea2unreal");
   }

   private static void CommandOpenGaeaToHoudini ()
   {
      WPF.OpenShortlink ("gaea2houdini");
   }

   #endregion

   /// <summary>
   /// Each branch writes a warning before CloseAndFlush, so the message lands in the outgoing log.
   /// Logging.Initialize(true) is called for verbose mode and Initialize() for standard mode.
   /// </summary>
   private static void CommandSetVerboseLogging (bool enabled)
   {
      if (enabled)
      {
         Serilog.Log.Warning ("Switching to Verbose Logging. Closing File.");
         Serilog.Log.CloseAndFlush ();
         Logging.Initialize (true);
      }
      else
      {
         Serilog.Log.Warning ("Switching to Standard Logging. Closing File.");
         Serilog.Log.CloseAndFlush ();
         Logging.Initialize ();
         // This warning is written after Initialize, so it goes to whatever logger Initialize has
         // set up.
         Serilog.Log.Warning ("This is a mid-session Verbose file. See previous log for additional information on this session.");
      }
   }
}
