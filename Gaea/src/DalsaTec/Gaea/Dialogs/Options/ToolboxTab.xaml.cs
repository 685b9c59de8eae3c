/*
 * Copies the toolbox and search preferences from the shared UI.User.Options object into the tab's
 * checkboxes and lists, and back again. LoadSettings fills the controls from the current options,
 * and SaveSettings writes the control state back into that same object. ResetDefaults fills the
 * controls from a freshly constructed Options instance but does not touch the stored options, so
 * defaults only take effect once SaveSettings runs. The style list's selection handler shows one
 * of two option panels.
 */
using Newtonsoft.Json;
using DalsaTec.Gaea.Dialogs.Pro.Options;
using DalsaTec.Gaea.UI.Options;
using DalsaTec.Gaea.UI.User;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Dialogs.Options
{
    /// <summary>
    /// Interaction logic for ToolboxTab.xaml
    /// </summary>
    public partial class ToolboxTab : UserControl, IOptionsTab
    {
        public ToolboxTab()
        {
            InitializeComponent();
        }


        public void LoadSettings()
        {
            chkShowFamilyName.IsChecked = UI.User.Options.ShowFamilyName;

            // Only 25, 50 and 80 have list entries, at indices 0 to 2. Any other stored value
            // selects index 1, so a stored 100 shows as 50 and becomes 50 on the next save.
            switch (UI.User.Options.MaximumSearchResults)
            {
                case 25:
                    lstMaxSearchResults.SelectedIndex = 0;
                    break;
                case 50:
                    lstMaxSearchResults.SelectedIndex = 1;
                    break;
                case 80:
                    lstMaxSearchResults.SelectedIndex = 2;
                    break;
                default:
                    lstMaxSearchResults.SelectedIndex = 1;
                    break;
            }

            // The enum value is used directly as the list index, so the list items must stay in
            // the same order as the ToolboxMode values.
            lstToolboxMode.SelectedIndex = (int)UI.User.Options.ToolboxMode;
            lstToolboxOrganization.SelectedIndex = UI.User.Options.ToolboxMenus == UI.Options.ToolboxMenus.Combined ? 1 : 0;

            chkShowIconsToolbox.IsChecked = UI.User.Options.ShowIconsInToolbox;
            chkShowIconsSearch.IsChecked = UI.User.Options.ShowIconsInSearchResults;
            chkStackedSatMaps.IsChecked = UI.User.Options.StackedSatMaps;
            // Any style other than Menu selects index 1, and SaveSettings turns index 1 back into
            // Magic.
            lstToolboxStyle.SelectedIndex = UI.User.Options.ToolboxStyle == UI.Options.ToolboxStyle.Menu ? 0 : 1;

            chkPinItems.IsChecked = UI.User.Options.ToolboxPinHighUse;
            chkHighlight.IsChecked = UI.User.Options.ToolboxHighlightHighUse;

            // The list is inverted relative to the flag: index 0 means compact (true) and index 1
            // means not compact (false).
            lstCompact.SelectedIndex = UI.User.Options.ToolboxCompact == false ? 1 : 0;
            chkAlignLeft.IsChecked = UI.User.Options.ToolboxLeftAlignLabels;
        }

        public void SaveSettings()
        {
            UI.User.Options.ToolboxMode = (UI.Options.ToolboxMode)lstToolboxMode.SelectedIndex;
            UI.User.Options.ToolboxMenus = lstToolboxOrganization.SelectedIndex == 0 ? UI.Options.ToolboxMenus.Categories : UI.Options.ToolboxMenus.Combined;
            UI.User.Options.ShowFamilyName = WPF.IsChecked(chkShowFamilyName);
            UI.User.Options.ShowIconsInSearchResults = WPF.IsChecked(chkShowIconsSearch);
            UI.User.Options.ShowIconsInToolbox = WPF.IsChecked(chkShowIconsToolbox);

            // This is the reverse of the mapping in LoadSettings. An out-of-range index, including
            // -1 when nothing is selected, falls back to 50.
            switch (lstMaxSearchResults.SelectedIndex)
            {
                case 0:
                    UI.User.Options.MaximumSearchResults = 25;
                    break;
                case 1:
                    UI.User.Options.MaximumSearchResults = 50;
                    break;
                case 2:
                    UI.User.Options.MaximumSearchResults = 80;
                    break;
                default:
                    UI.User.Options.MaximumSearchResults = 50;
                    break;
            }

            UI.User.Options.StackedSatMaps = WPF.IsChecked(chkStackedSatMaps);


            UI.User.Options.ToolboxStyle = lstToolboxStyle.SelectedIndex == 0 ? UI.Options.ToolboxStyle.Menu : UI.Options.ToolboxStyle.Magic;

            UI.User.Options.ToolboxPinHighUse = WPF.IsChecked(chkPinItems);
            // Index 0 means compact, matching the inverted mapping used when loading.
            UI.User.Options.ToolboxCompact = lstCompact.SelectedIndex == 0;
            UI.User.Options.ToolboxHighlightHighUse = WPF.IsChecked(chkHighlight);
            UI.User.Options.ToolboxLeftAlignLabels = WPF.IsChecked(chkAlignLeft);
        }

        /// <summary>
        /// Mirrors LoadSettings but reads from a new Options object, so the controls show the
        /// constructor defaults.
        /// </summary>
        public void ResetDefaults()
        {
            DalsaTec.Gaea.UI.Options.Options n = new UI.Options.Options();

            chkShowFamilyName.IsChecked = n.ShowFamilyName;

            switch (n.MaximumSearchResults)
            {
                case 25:
                    lstMaxSearchResults.SelectedIndex = 0;
                    break;
                case 50:
                    lstMaxSearchResults.SelectedIndex = 1;
                    break;
                case 80:
                    lstMaxSearchResults.SelectedIndex = 2;
                    break;
                default:
                    lstMaxSearchResults.SelectedIndex = 1;
                    break;
            }

            lstToolboxMode.SelectedIndex = (int)n.ToolboxMode;
            lstToolboxOrganization.SelectedIndex = n.ToolboxMenus == UI.Options.ToolboxMenus.Combined ? 1 : 0;

            chkShowIconsToolbox.IsChecked = n.ShowIconsInToolbox;
            chkShowIconsSearch.IsChecked = n.ShowIconsInSearchResults;
            chkStackedSatMaps.IsChecked = n.StackedSatMaps;
            lstToolboxStyle.SelectedIndex = n.ToolboxStyle == UI.Options.ToolboxStyle.Menu ? 0 : 1;

            chkPinItems.IsChecked = n.ToolboxPinHighUse;
            chkHighlight.IsChecked = n.ToolboxHighlightHighUse;

            lstCompact.SelectedIndex = n.ToolboxCompact == false ? 1 : 0;
            chkAlignLeft.IsChecked = n.ToolboxLeftAlignLabels;

        }

        private void LstToolboxStyle_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs at ContextIdle priority, which lets the selection change settle before the
            // panels are swapped. Index 0 shows menuOptions and index 1 shows panelOptions. With
            // no selection (index -1), both get their visibility from false.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(delegate
            {
                menuOptions.Visibility = (lstToolboxStyle.SelectedIndex == 0).ToVisibility();
                panelOptions.Visibility = (lstToolboxStyle.SelectedIndex == 1).ToVisibility();
            }));
        }
    }
}
