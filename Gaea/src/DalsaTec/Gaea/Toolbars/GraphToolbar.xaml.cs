/*
 * Code-behind for a toolbar whose menu items pass clicks to the shell and whose submenus refresh
 * their enabled and checked states when opened. The states come from the current graph selection
 * and the user's graph options, and nothing is cached between openings.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Toolbars
{
    public partial class GraphToolbar : UserControl
    {
        bool initialized;

        public GraphToolbar()
        {
            InitializeComponent();

            this.Loaded += GraphToolbar_Loaded;
        }

        void GraphToolbar_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded more than once, for example when the control is re-added to the
            // visual tree, so this flag keeps one-time setup from repeating.
            if (initialized) return;

            this.initialized = true;

        }

        void Execute(object sender, RoutedEventArgs e)
        {
            // The clicked element itself is handed over, and the shell works out the action from
            // it.
            O.Shell.ExecuteActionFromElement(sender);
        }

        void MiDataViewAreaMenu_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            miZoomSelection.IsEnabled = O.Graph.Selection.All.Count >= 1;

            miShowGrid.IsChecked = User.Options.Graph.ShowGrid;
            miSnapToGrid.IsChecked = User.Options.Graph.SnapToGrid;
            miSnapToItems.IsChecked = User.Options.Graph.SnapToItems;
        }

        private void MiNodeUtils_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {

            // An empty selection disables every selection-dependent item and returns early, which
            // also keeps the All[0] read below from running on an empty list.
            if (O.Graph.Selection.All.Count <= 0 )
            {
                miSelectUpstream.IsEnabled = false;
                miSelectDownstream.IsEnabled = false;
                miGroupUnGroup.IsEnabled = false;
                miConvertPortToPortal.IsEnabled = false;
                miCombineNodes.IsEnabled = false;
                MiMoveSelected.IsEnabled = false;
                return;
            }

            if (O.Graph.Selection.All.Count > 1)
            {
                miSelectUpstream.IsEnabled = false;
                miSelectDownstream.IsEnabled = false;
            }
            else
            {
                miSelectUpstream.IsEnabled = true;
                miSelectDownstream.IsEnabled = true;
            }

            // If the single item is not a node, leftover entries are cleared so stale portal
            // options are not shown.
            if (O.Graph.Selection.All.Count == 1 && O.Graph.Selection.All[0] is NodeElement)
            {
                miConvertPortToPortal.IsEnabled = true;
                O.Shell.PopulateConvertToPortal(miConvertPortToPortal);
            }
            else
            {
                miConvertPortToPortal.IsEnabled = false;
                miConvertPortToPortal.Items.Clear();
            }

            miCombineNodes.IsEnabled = O.Graph.Selection.All.Count >= 2;
            // Because Count >= 2 short-circuits, All[0] is only read when exactly one item is
            // selected. For example, a lone GroupElement still enables the item.
            miGroupUnGroup.IsEnabled = (O.Graph.Selection.All.Count >= 2 || O.Graph.Selection.All[0] is GroupElement);

            Shell.PrepareMoveToMenu(MiMoveSelected);
        }
    }
}
