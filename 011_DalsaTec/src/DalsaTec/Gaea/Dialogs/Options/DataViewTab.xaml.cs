using System.Windows.Controls;

using DalsaTec.Gaea.UI.Helpers;
using DalsaTec.Gaea.UI.Options;
using DalsaTec.Gaea.UI.User;

namespace DalsaTec.Gaea.Dialogs.Options
{
    /// <summary>
    /// Interaction logic for DataViewTab.xaml
    /// </summary>
    public partial class DataViewTab : UserControl, IOptionsTab
    {
        public DataViewTab()
        {
            InitializeComponent();
        }

        public void LoadSettings()
        {
            // The list index is taken to be the IconState value, so the list items must stay in
            // enum order.
            lstDataViewIcons.SelectedIndex = (int)DalsaTec.Gaea.UI.User.Options.DataViewIcons;
            chkShowDataView.IsChecked = DalsaTec.Gaea.UI.User.Options.ExpandDataView;
        }

        public void SaveSettings()
        {
            DalsaTec.Gaea.UI.User.Options.DataViewIcons = (IconState)lstDataViewIcons.SelectedIndex;
            DalsaTec.Gaea.UI.User.Options.ExpandDataView = WPF.IsChecked(chkShowDataView);
        }

        public void ResetDefaults()
        {
            // A new Options instance supplies defaults; the values are only shown and take effect
            // when SaveSettings runs.
            var defaults = new DalsaTec.Gaea.UI.Options.Options();

            lstDataViewIcons.SelectedIndex = (int)defaults.DataViewIcons;
            chkShowDataView.IsChecked = defaults.ExpandDataView;
        }
    }
}
