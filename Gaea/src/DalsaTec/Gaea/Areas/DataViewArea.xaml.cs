/*
 * Provides the data view side panel: a tree of graph tabs and their nodes, editors for the
 * terrain's variables, build and export shortcuts, and tab switching. The constructor subscribes
 * to graph, node and variable events. Edits to a single node refresh that node's tree item.
 * Graph-wide changes restart a 250 ms one-shot timer whose handler rebuilds the tree and export
 * view on the UI thread. Variable changes rebuild the editor stack. In design-time mode each
 * variable gets its own editor, which can be dragged near its left edge to reorder; the new order
 * is written into each variable's Order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.UI.Editor;
using DalsaTec.Gaea.UI.Graph.Elements;
using ActiproSoftware.Windows.Controls.Grids;
using Microsoft.Win32;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.UI;
using Button = System.Windows.Controls.Button;
using Color = DalsaTec.Gaea.Engine.Color;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using Node = DalsaTec.Gaea.Engine.Fx.Node;
using Region = DalsaTec.Gaea.Engine.Fx.Region;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using DalsaTec.Gaea.UI.Graph;
using DalsaTec.Gaea.Options;
using DalsaTec.Gaea.Engine;
using Serilog;

namespace DalsaTec.Gaea.Areas
{
    public partial class DataViewArea : Area
    {
        /// <summary>
        /// Defaults to false. In this class only ToggleCollapse flips it, and it sets Visibility to
        /// match at the same time.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty = 
            DependencyProperty.Register("IsExpanded", typeof(bool), typeof(DataViewArea), new PropertyMetadata(false));

        /// <summary>
        /// Id of the last selected tree item, which is a graph tab index or a node id. Rebuilt
        /// items whose id matches it are selected again.
        /// </summary>
        internal int lastId;

        /// <summary>
        /// Flat list of node items, used by filtering and NodeModified. RecreateTree clears and
        /// refills it.
        /// </summary>
        internal List<TVINode> TreeNodes;
        internal List<TVIGraph> TreeGraphs;

        /// <summary>
        /// Both brushes are looked up once, at construction, from application resources.
        /// </summary>
        System.Windows.Media.Brush mutedText = (System.Windows.Media.Brush)Application.Current.FindResource("DataView-Foreground");
        System.Windows.Media.Brush mutedIcon = (System.Windows.Media.Brush)Application.Current.FindResource("DataView-Icon");

        /// <summary>
        /// Read once when the panel is created and not reassigned in this class, so icon mode
        /// changes reach only new instances.
        /// </summary>
        IconState iconState = User.Options.Nodes.DataViewIcons;

        private UIElement _lastHoveredElement = null; // To track the last hovered element
        /// <summary>
        /// Set on mouse down and read on mouse move. A drag is armed only by a left press within 59
        /// px of the editor's left edge.
        /// </summary>
        private Point _mouseDownPosition;
        private bool _isDragValid = false;
        /// <summary>
        /// Target index of the last drop that was inserted before an existing editor.
        /// RecreateVariables fades in the editor whose Order equals it. Drops at the end leave it
        /// unchanged.
        /// </summary>
        private int LastDropIndex = -1;

        internal FilterCriteria FilterCriteria;

        /// <summary>
        /// One-shot timer: restarting it on each request collapses a burst of changes into a single
        /// rebuild. Its Elapsed event runs on a thread-pool thread, which is why the handler goes
        /// through the dispatcher.
        /// </summary>
        private System.Timers.Timer RefreshDataViewTimer;

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public DataViewArea()
        {
            TreeNodes = new List<TVINode>();
            TreeGraphs = new List<TVIGraph>();
            RefreshDataViewTimer = new System.Timers.Timer(250) { AutoReset = false };

            InitializeComponent();

            Loaded += DataViewArea_Loaded;
            G.AfterNodeChanged += Graph_AfterNodeChanged;
            G.AfterGraphModified += Graph_AfterGraphModified;
            NodeGraphHub.NodeUpdated += NodeModified;
            NodeGraphHub.NodeRenamed += (n, _) => NodeModified(n);
            // Two handlers are attached to the same event: the first refreshes the node's tree
            // item, and the second updates the lock button depending on whether the node was
            // locked or unlocked.
            G.AfterNodePreviewLocked += (n, _) => NodeModified(n);
            G.AfterNodePreviewLocked += (n, locked) => { if (locked) G_AfterNodeLocked(n); else G_AfterNodeUnlocked(n); };
            G.AfterNodeUnderlay += G_AfterNodeUnderlay;
            G.AfterNodeUnunderlay += G_AfterNodeUnUnderlay;
            Tree.SelectedItemChanged += Tree_SelectedItemChanged;
            G.AfterNodeDeleted += G_AfterNodeDeleted;

            btnLocked.Click += BtnLocked_Click;
            btnUnderlay.Click += BtnUnderlay_Click;
            V.VariablesRefreshed += A_VariablesUpdated;
            cboResolution.SelectionChanged += CboResolution_SelectionChanged;
            txtLocation.TextChanged += (_, _) => UpdateLocationPreview();

            lbiDev.Collapse();
        }

        void DebugTarget_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void Test1_OnClick(object sender, RoutedEventArgs e)
        {

        }

        private void Test2_OnClick(object sender, RoutedEventArgs e)
        {
        }

        private void GetParity_OnClick(object sender, RoutedEventArgs e)
        {
        }

        #region Events

        private void BtnCreateBridgeNodes_OnClick(object sender, RoutedEventArgs e)
        {
            // The Tag selects the mode. Gather and GatherFull set gather; GatherFull and
            // OutputFull set full. For example, OutputFull gives gather=false and full=true, and
            // any other tag leaves both false.
            string tag = (sender as FrameworkElement).Tag.ToString();

            bool gather = false, full = false;
            switch (tag)
            {
                case "Gather":
                case "GatherFull":
                    gather = true;
                    break;
            }

            switch (tag)
            {
                case "GatherFull":
                case "OutputFull":
                    full = true;
                    break;
            }

            // The selected graph elements are unwrapped to their nodes.
            O.GraphArea.CreateBridgeNodes((from x in O.Graph.Selection.Nodes select x.Node).ToArray(),
                gather, full, false);
        }

        private void BtnCreateMacroPorts_OnClick(object sender, RoutedEventArgs e)
        {
            // Same tag decoding as BtnCreateBridgeNodes_OnClick, applied to macro ports.
            string tag = (sender as FrameworkElement).Tag.ToString();

            bool gather = false, full = false;
            switch (tag)
            {
                case "Gather":
                case "GatherFull":
                    gather = true;
                    break;
            }

            switch (tag)
            {
                case "GatherFull":
                case "OutputFull":
                    full = true;
                    break;
            }

            O.GraphArea.CreateMacroPorts((from x in O.Graph.Selection.Nodes select x.Node).ToArray(),
                gather, full, false);
        }

        private void ExecuteBuild(object sender, RoutedEventArgs e)
        {
            // The build runs on the thread pool so the click returns at once. The task is
            // discarded, so nothing here observes its result or exceptions.
            _ = Task.Run(B.VerifyAndBuild);
        }

        private void ShowStatistics(object sender, RoutedEventArgs e)
        {
            var statWin = new StatisticsWindow();
            // Owned by the main window, so it stays above that window and minimizes with it.
            statWin.Owner = Window.GetWindow(this);
            statWin.Show();
        }

        private void BtnCopyArguments_OnClick(object sender, RoutedEventArgs e)
        {
            O.Shell.ShowCommandLine(Window.GetWindow(this));
        }

        private void ShowBuildFolder(object sender, RoutedEventArgs e)
        {
            Commands.QActions.Execute(Commands.ID.BuildOpenFolder);
        }

        private void ShowBuildSettings(object sender, RoutedEventArgs e)
        {
            var dlg = new BuildSettingsWindow();
            dlg.Owner = Window.GetWindow(this);
            dlg.Show();
        }

        private void ShowBuildRegions(object sender, RoutedEventArgs e)
        {
        }


        private void MiDataViewRegionsPreview_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            MenuItem regionMenu = sender as MenuItem;
            // The menu is filled each time it opens, so it reflects the current regions.
            O.Shell.PopulateRegionsMenu(regionMenu, true);
        }

        #endregion

        #region TreeView

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // When the selection is cleared (null), the previous lastId is kept.
            if (Tree.SelectedItem != null)
                lastId = (Tree.SelectedItem as TreeViewItemX).Id;
        }

        /// <summary>
        /// Fills either a new item or the given one from the node element, and appends it to
        /// TreeNodes in both cases. Adding it to a tree parent is left to the caller.
        /// </summary>
        TVINode CreateNodeTreeItem(NodeElement node, TVINode tviNode = null)
        {
            if (tviNode == null)
            {
                tviNode = new TVINode();
            }

            tviNode.Header = node.Node.Name;
            tviNode.Id = node.Id;
            tviNode.Element = node;
            tviNode.IsSelected = node.Id == lastId;
            tviNode.Foreground = mutedText;
            tviNode.Icon = node.Node.Metadata.FamilyIcon;

            // Color and any unlisted mode use the node's border brush, and Muted uses the shared
            // muted brush. Hide blanks the icon and leaves the border brush as the item already
            // had it.
            switch (iconState)
            {
                case IconState.Color:
                default:
                    tviNode.BorderBrush = node.BorderBrush;
                    break;
                case IconState.Muted:
                    tviNode.BorderBrush = mutedIcon;
                    break;
                case IconState.Hide:
                    tviNode.Icon = string.Empty;
                    break;
            }

            // Bookmarked nodes use the bright brush instead of muted text.
            if (N.CurrentTerrain.State.NodeBookmarks.Contains(node.Id))
                tviNode.Foreground = WPF.GetBrush(BrushName.Bright);

            tviNode.SaveIcon = node.Node.SaveDefinition != null;
            tviNode.LockIcon = node.Node.IsPreviewLocked;
            tviNode.UnderlayIcon = N.UnderlayNodeId == node.Node.Id;

            TreeNodes.Add(tviNode);
            return tviNode;
        }

        /// <summary>
        /// Rebuilds the tree: one item per graph tab, holding that tab's nodes from left to right.
        /// </summary>
        internal void RecreateTree()
        {
            // All three collections are cleared together so that the tree, TreeNodes and
            // TreeGraphs always describe the same items.
            Tree.Items.Clear();
            TreeNodes.Clear();
            TreeGraphs.Clear();

            foreach (var tab in N.Terrain.GraphTabs)
            {
                var graphItem = new TVIGraph { Header = tab.Name, GraphTab = tab, Id = tab.Index, IsSelected = tab.Index == lastId, Foreground = mutedText };
                // Takes the nodes whose GraphIndex equals this tab's index and sorts them by X
                // position: nodes at X 300, 100 and 200 are listed as 100, 200, 300.
                foreach (var (_, element) in O.Graph.Source.Where(x => x.Value.Node.GraphIndex == tab.Index).OrderBy(x => x.Value.Position.X))
                    graphItem.Items.Add(CreateNodeTreeItem(element));

                Tree.Items.Add(graphItem);
                TreeGraphs.Add(graphItem);
            }

            // The filter is applied again, because the rebuilt items start unfiltered.
            if (FilterCriteria != FilterCriteria.None)
                ApplyFilterCriteria();
        }

        void A_VariablesUpdated(Variable v)
        {
            RecreateVariables();
        }

        private void TglGroupNodes_OnClick(object sender, RoutedEventArgs e)
        {
            // The grouping choice is stored in the terrain state before the rebuild, because
            // RecreateVariables reads it from there.
            ProjectSession.CurrentTerrainState.GroupVariablesByNodes = WPF.IsChecked(tglGroupNodes);
            RecreateVariables();
        }

        private void G_AfterNodeDeleted(Engine.Fx.Node sender)
        {
            if (sender is not null)
                return;

            this.Dispatcher.Invoke(
                DispatcherPriority.ApplicationIdle, new Action(CheckForOrphanVariables));
        }

        internal void CheckForOrphanVariables()
        {
            // Lists every variable that has no binding, excluding GroupOrSeparator entries, and
            // shows a single warning unless the user has turned the check off.
            if (!User.Current.ShowOrphanVariableWarning)
                return;

            // Find variables that don't have any links
            var vars = V.Variables.ToArray();
            
            // Each variable is compared against every binding, so the cost grows with the number
            // of variables times the number of bindings.
            vars = vars.Where(x => V.Bindings.All(y => y.Variable != x.Key) && x.Value.Type != VarType.GroupOrSeparator).ToArray();

            if (vars.Any())
            {
                StringBuilder sb = new StringBuilder();
                foreach (var pair in vars)
                {
                    // Names are written one per line, and the trailing newline is trimmed before
                    // the hint is appended. For example, A and B give "A\nB\nYou can disable…".
                    sb.Append($"{pair.Key}\n");    
                }
                O.Shell.ShowAlert("Orphan Variables Detected",
                    sb.ToString().TrimEnd('\n') + "\nYou can disable this check in Options.", 
                    AlertType.Warning, true);
            }
        }

        #endregion

        #region Orientation

        private void UserControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            if (sender is not FrameworkElement el)
                return;

            _mouseDownPosition = e.GetPosition(el);
            // Only the first 59 px from the editor's left edge arm a drag; a press anywhere else
            // disarms it.
            _isDragValid = _mouseDownPosition.X <= 59;
        }

        private void UserControl_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragValid) return;
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            if (sender is FrameworkElement el)
            {
                Point curPos = e.GetPosition(el);
                // Moves shorter than the system drag distance on both axes are ignored. For
                // example, 2 px right and 1 px down stay below a 4 px threshold.
                if (Math.Abs(curPos.X - _mouseDownPosition.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(curPos.Y - _mouseDownPosition.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    return;
                }
            }

            if (sender is not UIElement element)
                return;

            // Only editors inside stackVars start a drag, and the payload is their index as an
            // int. Arming is cleared first so that one press starts one drag; DoDragDrop blocks
            // until the drop ends.
            if (stackVars.Children.Contains(element))
            {
                _isDragValid = false;
                int i = stackVars.Children.IndexOf(element);

                DragDrop.DoDragDrop(element, i, DragDropEffects.Move);
            }
        }

        private void StackPanel_DragOver(object sender, DragEventArgs e)
        {
            // Dims the editor at the would-be insert index to 0.8 and restores the one dimmed
            // before. At the end index (Count), nothing is dimmed.
            e.Effects = DragDropEffects.Move; // Provide move cursor

            Point dropPosition = e.GetPosition(stackVars);
            int newIndex = GetInsertIndex(stackVars, dropPosition);

            // Clear highlight from the last hovered element
            if (_lastHoveredElement != null)
                _lastHoveredElement.Opacity = 1.0;

            // Highlight the current hovered element
            if (newIndex >= 0 && newIndex < stackVars.Children.Count)
            {
                _lastHoveredElement = stackVars.Children[newIndex];
                _lastHoveredElement.Opacity = 0.8;
            }

            e.Handled = true;
        }

        private void StackPanel_Drop(object sender, DragEventArgs e)
        {
            // The hover highlight is removed before anything else, so it is cleared even when the
            // drop is ignored.
            if (_lastHoveredElement != null)
                _lastHoveredElement.Opacity = 1.0;

            try
            {
                // Only int payloads, as produced by UserControl_PreviewMouseMove, are handled;
                // other data is ignored.
                if (e.Data.GetData(typeof(int)) is int src)
                {
                    if (sender is not StackPanel stackPanel)
                        return;

                    if (src < 0 || src >= stackPanel.Children.Count)
                        return;

                    Point dropPosition = e.GetPosition(stackPanel);
                    int dst = GetInsertIndex(stackPanel, dropPosition);

                    // The target is clamped to the last slot, so dropping past the end moves the
                    // editor to last place. With 5 editors, GetInsertIndex returns 5, which is
                    // clamped to 4.
                    dst = Math.Max(0, Math.Min(dst, stackPanel.Children.Count - 1));

                    if (src == dst)
                        return;

                    Log.Information("v from=");

                    // Move logic
                    UIElement movedElement = stackPanel.Children[src];
                    // Remove from current position
                    stackPanel.Children.RemoveAt(src);
                    // Insert at the new location
                    if (dst < stackPanel.Children.Count)
                    {
                        // The index applies to the list after removal. Moving 0 to 2 in [A,B,C,D]
                        // removes A to give [B,C,D], then inserts at 2 to give [B,C,A,D].
                        stackPanel.Children.Insert(dst, movedElement);
                        LastDropIndex = dst;
                    }
                    else
                        stackPanel.Children.Add(movedElement);

                    // And just be sure they all have the right index for good measure:
                    for (int i = 0; i < stackPanel.Children.Count; i++)
                        V.Variables[((UnboundVariableEditor)stackPanel.Children[i]).VariableKey].Order = i;

                    // Raising the refresh runs A_VariablesUpdated, which rebuilds the editors in
                    // their new order.
                    V.RaiseVariablesRefreshed(null);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a child that is not an UnboundVariableEditor, is logged
                // as a warning and not rethrown.
                Log.Warning("Error adding variable.");
                Log.Warning(ex.ToString().Sanitize());
            }
        }

        /// <summary>
        /// Returns the first child whose probe point, (3,3) inside it plus a tenth of its height,
        /// lies below the drop point, or Count if there is none. For example, a child at Y 100 with
        /// height 50 gives a threshold of 108, so a drop at Y 105 inserts before it.
        /// </summary>
        static int GetInsertIndex(StackPanel stackPanel, Point dropPosition)
        {
            for (int i = 0; i < stackPanel.Children.Count; i++)
            {
                var child = stackPanel.Children[i];
                var childPosition = child.TranslatePoint(new Point(3, 3), stackPanel);

                if (dropPosition.Y < childPosition.Y + child.RenderSize.Height / 10)
                    return i; // Found the position to insert
            }

            return stackPanel.Children.Count; // Drop at the end
        }

        #endregion

        #region Variables

        void BtnAddVar_OnClick(object sender, RoutedEventArgs e)
        {
            string vName = (sender as MenuItem).Tag?.ToString();

            // The menu item's Tag picks the type; a missing or unknown tag creates a String
            // variable.
            VarType type = vName switch
            {
                "AddVarF" => VarType.Float,
                "AddVarI" => VarType.Int,
                "AddVarB" => VarType.Boolean,
                "AddVarF2" => VarType.Range,
                "AddVarColor" => VarType.Color,
                "AddVarRef" => VarType.Choice,
                "AddVarSplit" or "AddVarHeader" => VarType.GroupOrSeparator,
                _ => VarType.String
            };

            // The key and the name share a random three-character suffix.
            string variableName = "Variable_" + 3.RandomChars();
            string displayName = vName == "AddVarSplit" ? "Split"
                : vName == "AddVarHeader" ? "Header"
                : "Variable " + variableName;

            Log.Information("Adding " + displayName + ".");

            Variable variable = new Variable();
            variable.Name = variableName;
            variable.Type = type;
            // Each type gets its own defaults: numbers run from 0 to 1 starting at 0, a Range
            // spans the whole 0–1, and a Choice starts at its first option.
            switch (variable.Type)
            {
                case VarType.String:
                    variable.Value = "";
                    break;
                case VarType.Float:
                    variable.Min = 0f;
                    variable.Max = 1f;
                    variable.Value = 0f;
                    break;
                case VarType.Int:
                    variable.Min = 0;
                    variable.Max = 1;
                    variable.Value = 0;
                    break;
                case VarType.Range:
                    variable.Min = 0f;
                    variable.Max = 1f;
                    variable.Value = new Float2(0f, 1f);
                    break;
                case VarType.Choice:
                    variable.Value = 0;
                    variable.ExtraData = new List<string> { "Node", "Graph", "Group" };
                    break;
                case VarType.Boolean:
                    variable.Value = false;
                    break;
                case VarType.Color:
                    variable.Value = new Color(0f);
                    break;
                case VarType.GroupOrSeparator:
                    if (vName == "AddVarSplit")
                    {
                        variable.Value = VarUIDecoration.Separator;
                        // Split and Header get their own key prefixes. Name is reassigned below
                        // so that the key and the name stay identical for every type.
                        variableName = "Split_" + 3.RandomChars();
                    }
                    else
                    {
                        variable.Value = VarUIDecoration.Header;
                        variableName = "Header_" + 3.RandomChars();
                    }

                    variable.Name = variableName;
                    break;
            }

            // New variables go last: Order is the count before adding, so with 4 existing
            // variables the new one gets Order 4.
            variable.Order = V.Variables.Count;
            variable.RecastToType();
            V.Variables.Add(variableName, variable);
            // The refresh rebuilds the editors through A_VariablesUpdated, and then the edit
            // dialog opens without blocking.
            V.RaiseVariablesRefreshed(V.Variables[variableName]);
            new EditVariableDialog { Variable = variableName }.Show();
        }

        /// <summary>
        /// Shows the variables' editors; in design time one draggable editor per variable, in order,
        /// the one just dropped fading in.
        /// </summary>
        internal void RecreateVariables()
        {
            // The toggle is synced from the terrain state so that it matches after a terrain
            // switch.
            tglGroupNodes.IsChecked = ProjectSession.CurrentTerrainState.GroupVariablesByNodes;
            stackVars.Children.Clear();

            // Outside design time, a single VariableEditorBase holds all the controls, optionally
            // grouped by node. Its controls are generated after it has been added to the panel.
            if (!WPF.IsChecked(tglDesignTime))
            {
                var editors = new VariableEditorBase { GroupByNode = ProjectSession.CurrentTerrainState.GroupVariablesByNodes };
                stackVars.Children.Add(editors);
                editors.GenerateControls();
                return;
            }

            // Editors are added in Order, and each one gets the drag handlers.
            foreach (var (key, variable) in V.Variables.OrderBy(x => x.Value.Order))
            {
                var editor = new UnboundVariableEditor(key);
                editor.PreviewMouseDown += UserControl_PreviewMouseDown;
                editor.PreviewMouseMove += UserControl_PreviewMouseMove;
                stackVars.Children.Add(editor);
                if (variable.Order == LastDropIndex)
                    editor.FadeIn();
            }
        }

        void TglDesignTime_OnClick(object sender, RoutedEventArgs e)
        {
            RecreateVariables();
        }

        #endregion

        void ShowMemory(object sender, RoutedEventArgs e)
        {
            readouts.ReadOut_Memory();
        }

        void CreateVars(object sender, RoutedEventArgs e)
        {
            // Adds thirteen float variables, Variable_0 to Variable_12, each ranging from 0 to 1.
            // It is skipped if Variable_0 already exists, and no refresh is raised.
            if (V.Variables.ContainsKey("Variable_0"))
                return;

            for (int index = 0; index < 13; ++index)
            {
                var v = new Variable()
                {
                    Name = $"Variable_{index}",
                    Order = index,
                    Min = 0f,
                    Max = 1f,
                    Value = 0f,
                    Type = VarType.Float
                };
                V.Variables.Add($"Variable_{index}", v);
            }
        }


        void BtnDeleteAllVariables_OnClick(object sender, RoutedEventArgs e)
        {
            if (V.Variables.Count == 0) return;

            // Only an explicit No cancels; any other result goes on to delete.
            if (TD.YesNo("Delete all variables?", "Are you sure you want to delete all variables?", null, "", 
                    QTaskDialogIcon.Warning, QTaskDialogButton.Yes()).Result 
                == QTaskDialogButtonResult.No)
                return;

            Log.Information("All variables deleted");
            // The dictionary is enumerated while RemoveVariable is called on each key; if it
            // removes entries from V.Variables, enumeration will throw on the next step.
            foreach (KeyValuePair<string, Variable> kv in V.Variables)
            {
                kv.Deconstruct(out var key, out var _);
                V.RemoveVariable(key, true);
            }
            RecreateVariables();
        
            // The project is marked dirty only after the editors have been rebuilt without
            // variables.
            ProjectSession.SetDirty();
        }

        /// <summary>
        /// Fires whenever an item in the automation card is changed.
        /// </summary>
        private void PgAuto_PropertyValueChanged(object sender, PropertyModelValueChangeEventArgs e)
        {
            // Each bound node is refreshed, looked up by id in G.Graph.Nodes.
            V.Bindings.ForEach(x => NodeGraphHub.RaiseNodeRefreshed(G.Graph.Nodes[x.Node]));
            // After the bound nodes are refreshed, the selected node, if there is one, is rebuilt.
            Engine.Fx.Node n = N.Selected;
            if (n is not null)
                B.SafelyBuildNode(N.Selected, true, false);
        }

        /// <summary>
        /// A timer event to throttle UI refreshes.
        /// </summary>
        private void RefreshDataViewTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a pool thread, so the rebuild is marshalled to the UI thread at idle
            // priority.
            this.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    RecreateTree();
                    ExportStack.RecreateExportView();
                }
            ));
        }

        private void Graph_AfterNodeChanged(Engine.Fx.Node sender)
        {
        }

        /// <summary>
        /// Indirect call to refresh the node tree
        /// </summary>
        internal void RefreshDataView()
        {
            // Requests made while O.IsLoading is set are dropped, not deferred.
            if (O.IsLoading)
                return;
                
            // Queue this work to be done when idle to throttle the UI. In this case we are discarding
            // previous queued updates before processing.
            RefreshDataViewTimer.Stop();
            RefreshDataViewTimer.Start();
        }

        internal void ToggleCollapse()
        {
            // Dispatcher processing is suspended until the block ends, so the visibility, toolbar
            // and option changes are applied together.
            using (Dispatcher.DisableProcessing())
            {
                this.IsExpanded = !this.IsExpanded;
                Visibility = IsExpanded ? Visibility.Visible : Visibility.Collapsed;

                // Expanded gives small left corners and 42 px right corners; collapsed rounds all
                // four corners to 42 px.
                O.Shell.GraphToolbarBorder.CornerRadius =
                    IsExpanded
                        ? new CornerRadius(3, 42, 42, 3)
                        : new CornerRadius(42);

                O.Shell.GraphToolbarBorder.Padding = IsExpanded
                    ? new Thickness(3, 10, 10, 10)
                    : new Thickness(10);

                // Stored in user options, so DataViewArea_Loaded reopens the panel next time.
                User.Options.Nodes.ExpandDataView = IsExpanded;
            }
        }

        /// <summary>
        /// Expands the panel first if needed, then selects tab i. A change of index runs
        /// Tabs_OnSelectionChanged.
        /// </summary>
        internal void ShowTab(int i)
        {
            if (!IsExpanded)
                ToggleCollapse();

            Tabs.SelectedIndex = i;
        }

        internal void TabTerrain()
        {
            ShowTab(0);
        }
        

        public void TabVars()
        {
            // Index 3 shows tabAutomation in Tabs_OnSelectionChanged.
            ShowTab(3);
        }


        internal void TabProject()
        {
            ShowTab(1);
            // Called explicitly because Tabs_OnSelectionChanged rebuilds the export view only when
            // the index actually changes.
            ExportStack.RecreateExportView();
        }

        private void Tabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using (Dispatcher.DisableProcessing())
            {
                // All panels are hidden, then only the one for the new index is shown. tabDev
                // stays hidden, and an index above 3 leaves every panel hidden.
                tabTerrain.Collapse();
                tabProject.Collapse();
                tabReadouts.Collapse();
                tabDev.Collapse();
                tabAutomation.Collapse();

                // The variable editors are rebuilt on every tab change, whichever tab is chosen.
                RecreateVariables();

                switch (Tabs.SelectedIndex)
                {
                    case 0: tabTerrain.Visible(); break;
                    case 1: tabProject.Visible(); ExportStack.RecreateExportView();
                        break;
                    case 2: tabReadouts.Visible(); break;
                    case 3: tabAutomation.Visible(); break;
                }
            }
        }

        internal void ApplyFilterCriteria()
        {
            using (Dispatcher.DisableProcessing())
            {
                // The filter gets TreeNodes through a delegate rather than as a copied list.
                new NodeTreeFilter(() => TreeNodes).Apply(FilterCriteria);
            }
        }

        private void CriteriaChanged(object sender, RoutedEventArgs e)
        {
            // Each filter item carries its FilterCriteria name as Tag; the chosen one is applied.
            if (sender is MenuItem { Tag: string tag } && Enum.TryParse(tag, out FilterCriteria criteria))
            {
                // Stored so that RecreateTree and NodeModified apply it again after their
                // rebuilds.
                FilterCriteria = criteria;
                ApplyFilterCriteria();
            }
        }
    }
}
