/*
 * Copies toolbox and search preferences between User.Options and this tab's controls. LoadSettings
 * fills the controls from the current options, SaveSettings writes them back and then applies the
 * toolbox mode to the graph area's toolbox, and ResetDefaults fills the controls from a freshly
 * built Options without storing anything. Most controls map directly to a boolean, while the
 * toolbox mode, result count and compact setting go through list indices that must match in both
 * directions.
 */
#region Using directives

using System.Windows;
using System.Windows.Controls;

#endregion

namespace DalsaTec.Gaea.Options
{
    /// <summary>
    /// Interaction logic for Toolbox.xaml
    /// </summary>
    public partial class ToolboxTab : UserControl, IOptionsTab
    {
        public ToolboxTab()
        {
            InitializeComponent();
        }

        public void LoadSettings()
        {
            chkShowFamilyName.IsChecked = User.Options.Search.ShowFamilyName;
            chkShowIconsSearch.IsChecked = User.Options.Search.ShowIcons;
            chkShowIconsToolbox.IsChecked = User.Options.Toolbox.ShowIcons;
            // The cast relies on the list order matching the ToolboxMode values; SaveSettings
            // casts the index back the same way.
            lstToolboxMode.SelectedIndex = (int)User.Options.Toolbox.Mode;

            // Only 5, 10 and 15 have list entries, so any other stored value, such as 20, shows as
            // index 1, and the next save stores 10.
            lstMaxSearchResults.SelectedIndex = User.Options.Search.MaximumResults switch
            {
                5 => 0,
                10 => 1,
                15 => 2,
                _ => 1,
            };

            chkPinItems.IsChecked = User.Options.Toolbox.PinHighUse;
            chkPrioritizeUsage.IsChecked = User.Options.Toolbox.PrioritizeUsage;
            chkNewness.IsChecked = User.Options.Toolbox.Newness;
            chkHighlight.IsChecked = User.Options.Toolbox.HighlightHighUse;
            // Compact is index 0 and non-compact index 1; SaveSettings reads it back by the same
            // rule.
            lstCompact.SelectedIndex = User.Options.Toolbox.Compact ? 0 : 1;
            chkAlignLeft.IsChecked = User.Options.Toolbox.LeftAlignLabels;

            chkCategorized.IsChecked = User.Options.Toolbox.Categorized;
        }

        public void SaveSettings()
        {
            User.Options.Toolbox.Mode = (ToolboxMode)lstToolboxMode.SelectedIndex;

            User.Options.Search.ShowFamilyName = WPF.IsChecked(chkShowFamilyName);
            User.Options.Search.ShowIcons = WPF.IsChecked(chkShowIconsSearch);
            User.Options.Toolbox.ShowIcons = WPF.IsChecked(chkShowIconsToolbox);
            User.Options.Toolbox.PrioritizeUsage = WPF.IsChecked(chkPrioritizeUsage);
            // Inverse of the LoadSettings mapping; no selection (-1) or an unknown index falls
            // back to 10.
            User.Options.Search.MaximumResults = lstMaxSearchResults.SelectedIndex switch
            {
                0 => 5,
                1 => 10,
                2 => 15,
                _ => 10,
            };
            User.Options.Toolbox.PinHighUse = WPF.IsChecked(chkPinItems);
            User.Options.Toolbox.HighlightHighUse = WPF.IsChecked(chkHighlight);
            User.Options.Toolbox.Newness = WPF.IsChecked(chkNewness);
            User.Options.Toolbox.Compact = lstCompact.SelectedIndex == 0;
            User.Options.Toolbox.LeftAlignLabels = WPF.IsChecked(chkAlignLeft);
            User.Options.Toolbox.Categorized = WPF.IsChecked(chkCategorized);

            // Runs after every option is stored, so the toolbox is set up from the new values.
            O.GraphArea.Toolbox.SetToolboxMode(User.Options.Toolbox.Mode, true);
        }

        /// <summary>
        /// Only changes the controls; the defaults reach User.Options when SaveSettings runs.
        /// </summary>
        public void ResetDefaults()
        {
            //load defaults
            var opt = new Options();

            chkShowFamilyName.IsChecked = opt.Search.ShowFamilyName;
            chkShowIconsSearch.IsChecked = opt.Search.ShowIcons;
            chkShowIconsToolbox.IsChecked = opt.Toolbox.ShowIcons;
            lstToolboxMode.SelectedIndex = (int)opt.Toolbox.Mode;

            lstMaxSearchResults.SelectedIndex = opt.Search.MaximumResults switch
            {
                5 => 0,
                10 => 1,
                15 => 2,
                _ => 1,
            };

            chkPrioritizeUsage.IsChecked = opt.Toolbox.PrioritizeUsage;
            chkPinItems.IsChecked = opt.Toolbox.PinHighUse;
            chkNewness.IsChecked = opt.Toolbox.Newness;
            chkHighlight.IsChecked = opt.Toolbox.HighlightHighUse;
            lstCompact.SelectedIndex = opt.Toolbox.Compact ? 0 : 1;
            chkAlignLeft.IsChecked = opt.Toolbox.LeftAlignLabels;
            chkCategorized.IsChecked = opt.Toolbox.Categorized;
        }
    }
}
