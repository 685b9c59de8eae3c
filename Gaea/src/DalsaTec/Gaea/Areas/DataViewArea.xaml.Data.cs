/*
 * Handles the data view's build settings and toolbar buttons. The resolution dropdown and output
 * folder box are loaded from EngineFacade.BuildDefinition and written back to it, and a preview
 * shows the computed output folder. The lock and underlay buttons either act on the selected node
 * or jump to the node that already holds that role. The graph events that set or clear those roles
 * restyle the buttons, and for underlay they also rebuild the tree. On Loaded, the refresh timer
 * is wired, variables and build settings are reloaded, and the panel is reopened if the user
 * option asks for it.
 */
using Microsoft.Win32;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.UI;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.Controls;
using Button = System.Windows.Controls.Button;
using Region = DalsaTec.Gaea.Engine.Fx.Region;
using DalsaTec.Gaea.Options;

namespace DalsaTec.Gaea.Areas
{
    public partial class DataViewArea
    {
        internal void ReloadBuildSettings()
        {
            // Invoke waits while the work runs at ApplicationIdle priority, so the combo items and
            // text box are updated on the UI thread after higher-priority work has been processed.
            this.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    int maxSize = EngineFacade.GetMaxRenderableResolution();
                    Region rs = EngineFacade.BuildDefinition.Scope.Portion as Region;
                    // Without a region scope, the current resolution is the build resolution
                    // capped at the renderable maximum: for example, 8192 with a maximum of 4096
                    // gives 4096. A region uses its own size with no cap.
                    int curRes = rs == null
                        ? Math.Min(maxSize, EngineFacade.BuildDefinition.Sizing.Resolution)
                        : rs.Size;
                    // Each item's Tag holds its resolution as text. Items above the maximum are
                    // disabled, and the item equal to the current resolution is selected. If no
                    // item matches, the selection is left as it was.
                    for (int index = 0; index < cboResolution.Items.Count; ++index)
                    {
                        var cbi = cboResolution.Items.GetItemAt(index) as ComboBoxItem;
                        var i = Int32.Parse(cbi.Tag.ToString());
                        if (i > maxSize)
                            cbi.IsEnabled = false;

                        // When the index actually changes, this raises
                        // CboResolution_SelectionChanged, which writes the size back and marks the
                        // project dirty.
                        if (i == curRes)
                            cboResolution.SelectedIndex = index;
                    }

                    // An empty destination is filled with the orchestrator's default folder and
                    // stored. Setting txtLocation.Text also raises TextChanged, which runs
                    // UpdateLocationPreview.
                    if (string.IsNullOrWhiteSpace(EngineFacade.BuildDefinition.Output.Destination))
                    {
                        txtLocation.Text = BuildOrchestrator.OutputFolder;
                        EngineFacade.BuildDefinition.Output.Destination = txtLocation.Text;
                    }
                    else
                        txtLocation.Text = EngineFacade.BuildDefinition.Output.Destination;

                    // Called directly because TextChanged is not raised when the assigned text
                    // equals the current text.
                    UpdateLocationPreview();
            }));
        }

        /// <summary>
        /// Reads the selected item's Tag as an integer. It throws if nothing is selected or if the
        /// item is not a ComboBoxItem with a numeric tag.
        /// </summary>
        private static int GetInt(DropdownX d) => int.Parse(((d.SelectedItem as ComboBoxItem).Tag).ToString());

        /// <summary>
        /// With a region scope only the region's size changes; otherwise the global build
        /// resolution changes. In both cases the project is marked dirty.
        /// </summary>
        void CboResolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EngineFacade.BuildDefinition.Scope.Portion is Engine.Fx.Region region)
            {
                region.Size = GetInt(cboResolution);
                // The region is assigned back so that the Scope setter runs for the change.
                EngineFacade.BuildDefinition.Scope.Portion = region;
            }
            else EngineFacade.BuildDefinition.Sizing.Resolution = GetInt(cboResolution);

            ProjectSession.SetDirty();
        }

        void UpdateLocationPreview()
        {
            // The typed folder is stored as the build destination before the preview is computed,
            // so it is kept even when there is no preview box.
            EngineFacade.BuildDefinition.Output.Destination = txtLocation.Text;

            if (txtPathPreview == null)
                return;
            
            string path = BuildOrchestrator.ComputeOutputFolder();
            txtPathPreview.Text = path;
            // A path that is not rooted, or that has more than one colon (for example C:\a:b), is
            // reported as invalid instead of being shown.
            if (!Path.IsPathRooted(path) || path.Count(x => x == ':') > 1)
                txtPathPreview.Text = "INVALID PATH. Check the path for illegal characters.";

            // Checked last, so a path starting with \\ shows the UNC notice even though
            // Path.IsPathRooted accepts it.
            if (path.StartsWith(@"\\"))
                txtPathPreview.Text = "UNC PATHS ARE NOT SUPPORTED.";
            // The tooltip repeats the final text so a long path or message can be read in full.
            txtPathPreview.ToolTip = txtPathPreview.Text;
        }

        /// <summary>
        /// When no underlay is set (id 0) and a node is selected, the click makes that node the
        /// underlay. Otherwise it pans to the current underlay node and selects it. Ids that are
        /// not keys in O.Graph.Source end the click without any action.
        /// </summary>
        static void BtnUnderlay_Click(object sender, RoutedEventArgs e)
        {
            if (N.UnderlayNodeId == 0 && N.Selected != null)
            {
                if (!O.Graph.Source.ContainsKey(N.Selected.Id))
                    return;

                O.Graph.SetUnderlay(O.Graph.Source[N.Selected.Id]);
                return;
            }

            if (!O.Graph.Source.ContainsKey(N.UnderlayNodeId))
                return;
            O.Graph.PanToElementLocation(O.Graph.Source[N.UnderlayNodeId]);
            O.Graph.Source[N.UnderlayNodeId].Select();
        }

        private void BtnBrowse_OnClick(object sender, RoutedEventArgs e)
        {
            string selectedFolder = null;
            // The dialog starts in the typed folder only when that folder exists; otherwise both
            // start folders are null.
            if (!string.IsNullOrWhiteSpace(txtLocation.Text))
            {
                if (Directory.Exists(txtLocation.Text))
                    selectedFolder = txtLocation.Text;
            }
            var dialog = new OpenFolderDialog();
            dialog.InitialDirectory = selectedFolder;
            dialog.DefaultDirectory = selectedFolder;
            dialog.Title = "Select the folder under which multiple build folders will be stored and organized.";
            
            if (!Directory.Exists(dialog.DefaultDirectory))
                dialog.DefaultDirectory = null;

            // Cancelling leaves both the box and the destination unchanged.
            if (dialog.ShowDialog() == false)
                return;

            if (dialog.FolderName != null)
            {
                // Setting the text also raises TextChanged, which refreshes the path preview.
                txtLocation.Text = dialog.FolderName;
                EngineFacade.BuildDefinition.Output.Destination = dialog.FolderName;
            }
        }

        /// <summary>
        /// Same pattern as the underlay button, keyed on ProjectSession.LockedNodeId: with nothing
        /// locked it toggles the lock on the selected node, otherwise it pans to and selects the
        /// locked node.
        /// </summary>
        private static void BtnLocked_Click(object sender, RoutedEventArgs e)
        {
            if (ProjectSession.LockedNodeId == 0 && N.Selected != null)
            {
                if (!O.Graph.Source.ContainsKey(N.Selected.Id))
                    return;

                O.Graph.ToggleLockPreview(O.Graph.Source[N.Selected.Id], false);
                return;
            }

            if (!O.Graph.Source.ContainsKey(ProjectSession.LockedNodeId))
                return;
            O.Graph.PanToElementLocation(O.Graph.Source[ProjectSession.LockedNodeId]);
            O.Graph.Source[ProjectSession.LockedNodeId].Select();
        }

        /// <summary>
        /// Shows the lock button at full opacity with a tooltip naming the locked node.
        /// CollapseNodeLockedButton reverses this.
        /// </summary>
        private void G_AfterNodeLocked(Engine.Fx.Node sender)
        {
            btnLocked.ToolTip = $"Go to {sender.Name} (Preview Locked)";
            btnLocked.Visible();
            btnLocked.Opacity = 1.0;
        }

        private void G_AfterNodeUnlocked(Engine.Fx.Node sender)
        {
            CollapseNodeLockedButton();
        }

        /// <summary>
        /// Returns the lock button to its hidden, dimmed state, with the tooltip offering to lock
        /// the current node.
        /// </summary>
        internal void CollapseNodeLockedButton()
        {
            btnLocked.Collapse();
            btnLocked.Opacity = 0.8;
            btnLocked.ToolTip = "Click to lock preview to current node";
        }

        /// <summary>
        /// Shows the underlay button for the new reference node. The tree rebuild also refreshes
        /// every item's underlay marker.
        /// </summary>
        private void G_AfterNodeUnderlay(Engine.Fx.Node sender)
        {
            btnUnderlay.ToolTip = $"Go to {sender.Name} (Underlay / Height Reference)";
            btnUnderlay.Visible();
            btnUnderlay.Opacity = 1.0;

            // Make sure the variables that were disabled get enabled
            RecreateTree();
        }

        private void G_AfterNodeUnUnderlay(Engine.Fx.Node sender)
        {
            // Both are needed: the button is reset, and the rebuild clears the underlay marker
            // from the tree items.
            CollapseUnderlayButton();
            RecreateTree();
        }

        internal void CollapseUnderlayButton()
        {
            btnUnderlay.Collapse();
            btnUnderlay.Opacity = 0.8;
            btnUnderlay.ToolTip = "Click to set current node as Underlay / Height Reference";
        }


        private void NodeModified(Engine.Fx.Node sender)
        {
            // Every lock icon is cleared first; then only the changed node's item is refilled from
            // its node in place, which sets its own lock icon again.
            TreeNodes.ForEach(x => x.LockIcon = false);

            TVINode f = TreeNodes.FirstOrDefault(x => x.Node.Id == sender.Id);
            if (f != null)
            {
                CreateNodeTreeItem(O.Graph.Source[sender.Id], f);
            }

            // The active filter is applied again to the refreshed item.
            if (FilterCriteria != FilterCriteria.None)
            {
                ApplyFilterCriteria();
            }
        }

        private void Graph_AfterGraphModified()
        {
            // Graph-wide changes go through the throttled timer rather than rebuilding the tree
            // directly.
            RefreshDataView();
        }


        private void DataViewArea_Loaded(object sender, RoutedEventArgs e)
        {
            // The timer handler is attached on Loaded rather than in the constructor. Loaded can
            // fire more than once, so any earlier subscription is removed before adding it.
            RefreshDataViewTimer.Elapsed -= RefreshDataViewTimer_Elapsed;
            RefreshDataViewTimer.Elapsed += RefreshDataViewTimer_Elapsed;

            RecreateVariables();
            ReloadBuildSettings();

            // IsExpanded is forced to false so that ToggleCollapse flips it to true and applies
            // the expanded visibility and toolbar shape.
            if (User.Options.Nodes.ExpandDataView)
            {
                IsExpanded = false;
                ToggleCollapse();
            }

            O.Shell.ToolbarLoaded();
        }
    }

}
