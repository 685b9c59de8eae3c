/*
 * Shows the project's regions in a dark-themed window and keeps its build-scope menu in step with
 * the build definition's scope portion. The constructor scales the UI and wires the window events.
 * Loading computes stats, subscribes to the regions control and the shell, fills the menu and sets
 * its header. After that, selection changes, region edits and region-source changes each refresh
 * the menu, the live preview or the build area. On closing, the window triggers follow-up work
 * that depends on the graph's current portion.
 */
using System.Windows;
using System.ComponentModel;
using Dark.Net;
using DalsaTec.Gaea.Engine;
using static DalsaTec.Gaea.O;
using Region = DalsaTec.Gaea.Engine.Fx.Region;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// Interaction logic for RegionWindow.xaml
    /// </summary>
    public partial class RegionWindow : Window
    {
        private bool IsRegionSelected;

        public RegionWindow ()
        {

            DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
            InitializeComponent();
            UIScaler.ScaleX = O.UIScale;
            UIScaler.ScaleY = O.UIScale;
            this.Loaded += RegionWindow_Loaded;
            Closing += RegionWindow_Closing;
            // Detaching on Closed stops later shell selection changes from calling into a window
            // that is already gone.
            Closed += (s, args) => O.Shell.RegionSelectionChanged -= Shell_RegionSelectionChanged;
        }

        private void RegionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            regions.CalculateStats();
            regions.RegionUpdated += Regions_RegionUpdated;
            regions.RegionSourceUpdated += Regions_RegionSourceUpdated;
            // Removing the handler before adding it keeps a single subscription even if Loaded
            // fires more than once.
            O.Shell.RegionSelectionChanged -= Shell_RegionSelectionChanged;
            O.Shell.RegionSelectionChanged += Shell_RegionSelectionChanged;
            O.Shell.PopulateRegionsMenu(miBuildSettingsRegionsMenu, false);
            // A null portion means the whole terrain is in scope, shown unchecked. Any other
            // portion shows its name, and that name is null if the portion is not a Region.
            if (EngineFacade.BuildDefinition.Scope.Portion == null)
            {
                miBuildSettingsRegionsMenu.Header = "Whole Terrain";
                miBuildSettingsRegionsMenu.IsChecked = false;

            }
            else
            {
                miBuildSettingsRegionsMenu.Header = (EngineFacade.BuildDefinition.Scope.Portion as Region)?.Name;
                miBuildSettingsRegionsMenu.IsChecked = true;
            }
            regions.UpdateRegions();
        }

        private void Shell_RegionSelectionChanged(Region region)
        {
            regions.UpdateRegions();
            // A non-null region turns live preview on and checks the menu. A null region goes back
            // to the whole-terrain state, as Loaded does.
            if (region != null)
            {
                regions.LivePreview = true;
                miBuildSettingsRegionsMenu.Header = region?.Name ?? "";
                miBuildSettingsRegionsMenu.IsChecked = true;
            }
            else
            {
                regions.LivePreview = false;
                miBuildSettingsRegionsMenu.Header = "Whole Terrain";
                miBuildSettingsRegionsMenu.IsChecked = false;
            }
        }

        private void RegionWindow_Closing(object sender, CancelEventArgs e)
        {
            // A selected region triggers different work per project portion: Fx refreshes that
            // region's preview, World clears processed engine state and reselects the project's
            // properties (the selected node's).
            if (EngineFacade.BuildDefinition.Scope.Portion != null && PGraph.CurrentPortion == CurrentPortion.Fx)
            {
                O.Shell.UpdateRegionPreview(EngineFacade.BuildDefinition.Scope.Portion as Region);
            }
            else if (EngineFacade.BuildDefinition.Scope.Portion != null && PGraph.CurrentPortion == CurrentPortion.World)
            {
                BuildOrchestrator.ResetAllNodes();
                if (PGraph.SelectedNode != null)
                {
                    O.PropertyArea.ChangeTarget(PGraph.SelectedNode);
                }
            }

        }


        private void Regions_RegionUpdated(Region region)
        {
            // This compares by reference, so only edits to the region currently in build scope
            // refresh the preview.
            if (EngineFacade.BuildDefinition.Scope.Portion == region)
            {
                O.Shell.UpdateRegionPreview(region);
            }
        }

        private void Regions_RegionSourceUpdated()
        {
            O.Shell.PopulateRegionsMenu(miBuildSettingsRegionsMenu, false);
            O.Shell.RegionPreviewMenuVisibility();
            O.BuildArea.Reload(false);
            // Live preview stays on exactly while a scope portion is set, which matches the rule
            // in the selection handler.
            if(EngineFacade.BuildDefinition.Scope.Portion != null)
            {
                regions.LivePreview = true;
                return;
            }
            regions.LivePreview = false;
        }

        private void MiBuildSettingsRegionsMenu_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt each time it opens, so it lists the current regions.
            var menu = sender as System.Windows.Controls.MenuItem;
            O.Shell.PopulateRegionsMenu(menu, false);
        }
    }
}
