/*
 * Copies graph and interface display options between User.Options and this tab's controls. The
 * grid-size list stores an index, while the option stores a pixel size, so load, reset and save
 * translate between the two with matching switch tables. SaveSettings also applies grid size and
 * snap mode to the live O.Graph right away.
 */
using System.Windows;
using System.Windows.Controls;
namespace DalsaTec.Gaea.Options;


/// <summary>
/// Interaction logic for GraphSettings.xaml
/// </summary>
public partial class GraphOptionsTab : UserControl, IOptionsTab
{
	#region Constructor
	public GraphOptionsTab()
	{
		InitializeComponent();
	}
	#endregion

	public void LoadSettings()
	{
		chkConfineShortcuts.IsChecked = User.Options.Graph.ConfineShortcuts;
		chkHideTabs.IsChecked = User.Options.Interface.HideTabs;
		chkBookmarkShortcuts.IsChecked = User.Options.Interface.HideBookmarkShortcuts;
		chkShowGrid.IsChecked = User.Options.Graph.ShowGrid;
		chkSnapToGrid.IsChecked = User.Options.Graph.SnapToGrid;
		chkSnapToItems.IsChecked = User.Options.Graph.SnapToItems;
		chkGraphMovementUndos.IsChecked = User.Options.Graph.RecordMovementUndos;
		// The five listed sizes map to indices 0 through 4. Any other stored size, such as 30,
		// selects index 2, which stands for 25.
		lstGridSize.SelectedIndex = User.Options.Graph.GridSize switch
		{
			10 => 0,
			20 => 1,
			25 => 2,
			50 => 3,
			100 => 4,
			_ => 2,
		};
		// The list order must follow the numeric values of SnapToItemMode, because the enum is
		// cast straight to an index here and back in SaveSettings.
		lstSnapToItemMode.SelectedIndex = (int)User.Options.Graph.SnapToItemMode;
	}
	public void SaveSettings()
	{
		var g = User.Options.Graph;
		// This reverses the load mapping. An unexpected index, such as -1 with nothing selected,
		// saves 25.
		g.GridSize = lstGridSize.SelectedIndex switch
		{
			0 => 10,
			1 => 20,
			2 => 25,
			3 => 50,
			4 => 100,
			_ => 25,
		};
		User.Options.Graph.ShowGrid = chkShowGrid.IsChecked();
		User.Options.Graph.SnapToGrid = chkSnapToGrid.IsChecked();
		User.Options.Graph.SnapToItems = chkSnapToItems.IsChecked();
		User.Options.Interface.HideTabs = chkHideTabs.IsChecked();
		User.Options.Interface.HideBookmarkShortcuts = chkBookmarkShortcuts.IsChecked();
		User.Options.Graph.RecordMovementUndos = chkGraphMovementUndos.IsChecked();
		User.Options.Graph.ConfineShortcuts = chkConfineShortcuts.IsChecked();
		User.Options.Graph.SnapToItemMode = (SnapToItemMode)lstSnapToItemMode.SelectedIndex;

		// The saved grid size and snap mode are pushed to the open graph so they apply without a
		// restart.
		O.Graph.GridUnit = User.Options.Graph.GridSize;
		O.Graph.SnapToItemMode = User.Options.Graph.SnapToItemMode;
	}
	public void ResetDefaults()
	{
		var defaults = new Options();

		chkConfineShortcuts.IsChecked = defaults.Graph.ConfineShortcuts;
		chkHideTabs.IsChecked = defaults.Interface.HideTabs;
		chkBookmarkShortcuts.IsChecked = defaults.Interface.HideBookmarkShortcuts;
		chkShowGrid.IsChecked = defaults.Graph.ShowGrid;
		chkSnapToGrid.IsChecked = defaults.Graph.SnapToGrid;
		chkSnapToItems.IsChecked = defaults.Graph.SnapToItems;
		chkGraphMovementUndos.IsChecked = defaults.Graph.RecordMovementUndos;
		// This uses the same size-to-index table as LoadSettings, so a default outside the five
		// sizes shows as 25.
		lstGridSize.SelectedIndex = defaults.Graph.GridSize switch
		{
			10 => 0,
			20 => 1,
			25 => 2,
			50 => 3,
			100 => 4,
			_ => 2,
		};
		lstSnapToItemMode.SelectedIndex = (int)defaults.Graph.SnapToItemMode;
	}
}
