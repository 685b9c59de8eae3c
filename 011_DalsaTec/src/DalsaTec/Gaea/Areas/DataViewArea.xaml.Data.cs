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
            this.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    // The engine's maximum output size caps the resolution. A stored size above it
                    // shows as the maximum; with a max of 4096 and a stored 8192, 4096 is
                    // selected.
                    int maxSize = EngineLink.GetMaxOutputSize();
                    Region rs = O.Project.Outputs.Background as Region;
                    // When the background is a Region, that region's own resolution is shown
                    // instead of the project output size.
                    int curRes = rs == null
                        ? Math.Min(maxSize, O.Project.Outputs.OutputSize)
                        : rs.Resolution;
                    for (int index = 0; index < cboResolution.Items.Count; ++index)
                    {
                        var cbi = cboResolution.Items.GetItemAt(index) as ComboBoxItem;
                        var i = Int32.Parse(cbi.GetTag().ToString());
                        // Sizes above the maximum are disabled but kept in the list, so indexes
                        // stay aligned with the items.
                        if (i > maxSize)
                            cbi.IsEnabled = false;

                        if (i == curRes)
                            cboResolution.SelectedIndex = index;
                    }

                    // An empty output path is filled from the engine build config and written back
                    // to the project.
                    if (O.Project.Outputs.Path.IsNullOrWhiteSpace())
                    {
                        txtLocation.Text = EngineLink.CurrentBuildConfig.OutputFolder;
                        O.Project.Outputs.Path = txtLocation.Text;
                    }
                    else
                        txtLocation.Text = O.Project.Outputs.Path;

                    UpdateLocationPreview();
            }));
        }

        /// <summary>
        /// Every resolution item carries its size as an integer Tag; the selection must not be null
        /// when this is called.
        /// </summary>
        private static int GetInt(DropdownX d) => ((d.SelectedItem as ComboBoxItem).GetTag()).ToString().To<int>();

        void CboResolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (O.Project.Outputs.Background is Engine.Fx.Region region)
            {
                region.Resolution = GetInt(cboResolution);
                // The region is assigned back so that the Outputs setter runs for the change.
                O.Project.Outputs.Background = region;
            }
            else O.Project.Outputs.OutputSize = GetInt(cboResolution);

            ByteWork.IsDirty = true;
        }

        void UpdateLocationPreview()
        {
            // Text typed in the box is written to the project on every keystroke. This runs before
            // the null check because TextChanged can fire during InitializeComponent, before
            // txtPathPreview exists.
            O.Project.Outputs.Path = txtLocation.Text;

            if (txtPathPreview == null)
                return;
            
            string path = O.Project.Outputs.ResolvePath();
            txtPathPreview.Text = path;
            // A relative path, or one with more than one colon, shows the invalid-path hint in
            // place of the path.
            if (!Path.IsPathRooted(path) || path.Count(x => x == ':') > 1)
                txtPathPreview.Text = i18n.Phrase.AlertInvalidPathHint;

            // A UNC path gets the network hint, which overrides the invalid hint.
            if (path.StartsWith(@"\\"))
                txtPathPreview.Text = i18n.Phrase.AlertPathNetworkHint;
            txtPathPreview.ToolTip = txtPathPreview.Text;
        }

        static void BtnUnderlay_Click(object sender, RoutedEventArgs e)
        {
            // With no underlay set, the click makes the property node the underlay. Once an
            // underlay exists, the click pans to it and selects it instead.
            if (Node.Underlay == 0 && O.PropertyNode != null)
            {
                if (!O.Graph.Source.Nodes.ContainsKey(O.PropertyNode.Id))
                    return;

                O.Graph.SetUnderlay(O.Graph.Source.NodeElement(O.PropertyNode.Id));
                return;
            }

            if (!O.Graph.Source.Nodes.ContainsKey(Node.Underlay))
                return;
            O.Graph.PanToElementLocation(O.Graph.Source.NodeElement(Node.Underlay));
            O.Graph.Source.NodeElement(Node.Underlay).Select(false);
        }

        private void BtnBrowse_OnClick(object sender, RoutedEventArgs e)
        {
            string selectedFolder = null;
            if (!string.IsNullOrWhiteSpace(txtLocation.Text))
            {
                if (Directory.Exists(txtLocation.Text))
                    selectedFolder = txtLocation.Text;
            }
            var dialog = new OpenFolderDialog();
            dialog.InitialDirectory = selectedFolder;
            dialog.DefaultDirectory = selectedFolder;
            dialog.Title = i18n.Phrase.SelectBuildOutputFolder;
            
            // This guard clears the default directory when selectedFolder was left null because
            // the text was empty or the folder did not exist.
            if (!Directory.Exists(dialog.DefaultDirectory))
                dialog.DefaultDirectory = null;

            if (dialog.ShowDialog() == false)
                return;

            if (dialog.FolderName != null)
            {
                txtLocation.Text = dialog.FolderName;
                O.Project.Outputs.Path = dialog.FolderName;
            }
        }

        private static void BtnLocked_Click(object sender, RoutedEventArgs e)
        {
            // Same two-step behaviour as the underlay button, but for the locked previewer node.
            if (Node.Previewer == 0 && O.PropertyNode != null)
            {
                if (!O.Graph.Source.Nodes.ContainsKey(O.PropertyNode.Id))
                    return;

                O.Graph.LockPreview(O.Graph.Source.NodeElement(O.PropertyNode.Id), false);
                return;
            }

            if (!O.Graph.Source.Nodes.ContainsKey(Node.Previewer))
                return;
            O.Graph.PanToElementLocation(O.Graph.Source.NodeElement(Node.Previewer));
            O.Graph.Source.NodeElement(Node.Previewer).Select(false);
        }

        private void G_AfterNodeLocked(Engine.Fx.Node sender)
        {
            btnLocked.ToolTip = i18n.Format(i18n.Phrase.UI_LockedNodeButton, sender.Name);
            btnLocked.Visible();
            btnLocked.Opacity = 1.0;
        }

        private void G_AfterNodeUnlocked(Engine.Fx.Node sender)
        {
            CollapseNodeLockedButton();
        }

        internal void CollapseNodeLockedButton()
        {
            btnLocked.Collapse();
            btnLocked.Opacity = 0.8;
            btnLocked.ToolTip = i18n.Phrase.UI_LockedNodeAlertHint;
        }

        private void G_AfterNodeUnderlay(Engine.Fx.Node sender)
        {
            btnUnderlay.ToolTip = i18n.Format(i18n.Phrase.UI_UnderlayNodeButton, sender.Name);
            btnUnderlay.Visible();
            btnUnderlay.Opacity = 1.0;

            // Make sure the variables that were disabled get enabled
            RecreateTree();
        }

        private void G_AfterNodeUnUnderlay(Engine.Fx.Node sender)
        {
            CollapseUnderlayButton();
            RecreateTree();
        }

        internal void CollapseUnderlayButton()
        {
            btnUnderlay.Collapse();
            btnUnderlay.Opacity = 0.8;
            btnUnderlay.ToolTip = i18n.Phrase.UI_UnderlayNodeAlertHint;
        }


        private void NodeModified(Engine.Fx.Node sender)
        {
            // Every lock icon is cleared first, because locking moves to a single node. The item
            // for the changed node is then rebuilt from its current state.
            TreeNodes.ForEach(x => x.LockIcon = false);

            // This dereferences x.Node on each tree item and sender.Id, so neither may be null.
            TVINode f = TreeNodes.FirstOrDefault(x => x.Node.Id == sender.Id);
            if (f != null)
            {
                CreateNodeTreeItem(O.Graph.Source.NodeElement(sender.Id), f);
            }

            if (FilterCriteria != FilterCriteria.None)
            {
                ApplyFilterCriteria();
            }
        }

        private void Graph_AfterGraphModified()
        {
            RefreshDataView();
        }


        private void DataViewArea_Loaded(object sender, RoutedEventArgs e)
        {
            // The timer handler is attached on Loaded rather than in the constructor. Loaded can
            // fire more than once, and each time it adds another subscription.
            RefreshDataViewTimer.Elapsed += RefreshDataViewTimer_Elapsed;

            RecreateVariables();
            ReloadBuildSettings();

            if (UserOptions.ExpandDataView)
            {
                // IsExpanded is forced to false so that the toggle below flips it to true and
                // applies the whole expanded layout.
                IsExpanded = false;
                ToggleCollapse();
            }

            O.Shell.ToolbarLoaded();
        }
    }

}
