/*
 * Graph options tab that turns the stored grid size into a list selection and back, and copies
 * several boolean options between checkboxes and UI.User.Options. The same fixed table, indices 0
 * to 4 for 105, 71, 162, 161 and 10, appears in LoadSettings, SaveSettings and ResetDefaults. All
 * three, and the order of the list's items, must change together.
 */
using System.Windows.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.UI.Options;

namespace DalsaTec.Gaea.Dialogs.Options;

/// <summary>
/// Interaction logic for GraphTab.xaml
/// </summary>
public partial class GraphTab : IOptionsTab
{
	public GraphTab()
	{
		InitializeComponent();
	}

	public void LoadSettings()
	{
		chkConfineShortcuts.IsChecked = UI.User.Options.ConfineShortcuts;

		var lst = lstGridSize;

		// A size not in the table selects index 0, so a stored 50 is shown as 105 and saved back
		// as 105 if the list is left unchanged.
		switch (UI.User.Options.GridSize)
		{
			case 105:
				lst.SelectedIndex = 0;
				break;
			case 71:
				lst.SelectedIndex = 1;
				break;
			case 162:
				lst.SelectedIndex = 2;
				break;
			case 161:
				lst.SelectedIndex = 3;
				break;
			case 10:
				lst.SelectedIndex = 4;
				break;
			default:
				lst.SelectedIndex = 0;
				break;
		}

		chkHideTabs.IsChecked = UI.User.Options.HideTabs;
		chkBookmarkShortcuts.IsChecked = UI.User.Options.HideBookmarkShortcuts;
		chkGraphMovementUndos.IsChecked = UI.User.Options.RecordGraphMovementUndos;
	}

	public void SaveSettings()
	{
		var opt = UI.User.Options;

		var i = lstGridSize.SelectedIndex;

		// No selection (-1) also stores 105.
		switch (i)
		{
			case 0:
				opt.GridSize = 105;
				break;
			case 1:
				opt.GridSize = 71;
				break;
			case 2:
				opt.GridSize = 162;
				break;
			case 3:
				opt.GridSize = 161;
				break;
			case 4:
				opt.GridSize = 10;
				break;
			default:
				opt.GridSize = 105;
				break;
		}

		UI.User.Options.HideTabs = (WPF.IsChecked(chkHideTabs));
		UI.User.Options.HideBookmarkShortcuts = (WPF.IsChecked(chkBookmarkShortcuts));
		UI.User.Options.RecordGraphMovementUndos = (WPF.IsChecked(chkGraphMovementUndos));
		UI.User.Options.ConfineShortcuts = (WPF.IsChecked(chkConfineShortcuts));
	}

	public void ResetDefaults()
	{
		var lst = lstGridSize;
		// A new Options instance supplies the defaults; nothing is stored until SaveSettings runs.
		var def = new UI.Options.Options();
		var gridSize = def.GridSize;

		chkConfineShortcuts.IsChecked = def.ConfineShortcuts;

		switch (gridSize)
		{
			case 105:
				lst.SelectedIndex = 0;
				break;
			case 71:
				lst.SelectedIndex = 1;
				break;
			case 162:
				lst.SelectedIndex = 2;
				break;
			case 161:
				lst.SelectedIndex = 3;
				break;
			case 10:
				lst.SelectedIndex = 4;
				break;
			default:
				lst.SelectedIndex = 0;
				break;
		}

		chkHideTabs.IsChecked = def.HideTabs;
		chkBookmarkShortcuts.IsChecked = def.HideBookmarkShortcuts;
		chkGraphMovementUndos.IsChecked = def.RecordGraphMovementUndos;
	}
}
