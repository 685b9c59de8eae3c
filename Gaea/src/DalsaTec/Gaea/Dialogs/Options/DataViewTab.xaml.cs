/*
 * Binds the data view controls to User.Options.Nodes: LoadSettings fills the controls, and
 * SaveSettings writes them back. ResetDefaults refills them from a fresh NodeOptions without
 * saving.
 */
using System.Windows.Controls;

using DalsaTec.Gaea.Options;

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
            // SelectedIndex is cast to and from IconState, so the list's item order must match the
            // enum's values.
            lstDataViewIcons.SelectedIndex = (int)User.Options.Nodes.DataViewIcons;
            chkShowDataView.IsChecked = User.Options.Nodes.ExpandDataView;
        }

        public void SaveSettings()
        {
            User.Options.Nodes.DataViewIcons = (IconState)lstDataViewIcons.SelectedIndex;
            User.Options.Nodes.ExpandDataView = WPF.IsChecked(chkShowDataView);
        }

        public void ResetDefaults()
        {
            var defaults = new NodeOptions();

            lstDataViewIcons.SelectedIndex = (int)defaults.DataViewIcons;
            chkShowDataView.IsChecked = defaults.ExpandDataView;
        }
    }
}
