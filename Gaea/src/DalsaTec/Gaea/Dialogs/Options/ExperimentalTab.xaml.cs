/*
 * Options tab for experimental settings. LoadSettings copies values from
 * Globals.Preferences.Settings and UI.User.Options into the controls, SaveSettings validates them
 * and writes them back, and ResetDefaults shows the values of new Preferences and Options objects
 * without saving. The eco array-pool choice lives in neither settings object; it is kept only as
 * whether an "ArrayPool" file exists under Directories.APPDATA.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Gaea.UI.Controls.Ookii;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.UI.Options;

namespace DalsaTec.Gaea.Dialogs.Options;

public partial class ExperimentalTab : IOptionsTab
{
	public ExperimentalTab()
	{
		InitializeComponent();
	}

	public void LoadSettings()
	{
		txtCustomLocations.Text = Globals.Preferences.Settings.CustomLocations;

		chkDisableAnimations.IsChecked = UI.User.Options.DisableAnimations;
		chkOnlyCustomLocations.IsChecked = Globals.Preferences.Settings.OnlyCustomLocations;
		// Checked exactly when the marker file exists; the file's contents are not read.
		chkEcoArrayPool.IsChecked = File.Exists(Directories.APPDATA + "ArrayPool");
		chkPopulateMRUOnStart.IsChecked = UI.User.Options.PopulateMRUOnStart;
		chkNewAutolayout.IsChecked = UI.User.Options.NewAutolayout;
		chkCompactUI.IsChecked = UI.User.Options.CompactUI;
		chkAdaptiveDebounce.IsChecked = UI.User.Options.AdaptiveDebounce;
	}

	public void SaveSettings()
	{
		// Every non-blank line must be a rooted path. For example, "C:\Maps" passes, but "Maps"
		// shows the message and returns before any setting, checkboxes included, is saved.
		if (txtCustomLocations.Text is {Length: > 0})
		{
			var lines = txtCustomLocations.Text.Split(System.Environment.NewLine, System.StringSplitOptions.RemoveEmptyEntries);

			foreach (var l in lines)
			{
				if (Path.IsPathRooted(l) == false)
				{
					MboxService.MBox(this, "Custom location is invalid: " + l, "Path Needs To Contain Root", MessageBoxButton.OK, TaskDialogIcon.None);
					return;
				}
			}
		}

		// The raw text is stored with its blank lines, not the split lines.
		Globals.Preferences.Settings.CustomLocations = txtCustomLocations.Text;

		Globals.Preferences.Settings.OnlyCustomLocations = (WPF.IsChecked(chkOnlyCustomLocations));
		UI.User.Options.DisableAnimations = (WPF.IsChecked(chkDisableAnimations));
		UI.User.Options.PopulateMRUOnStart = (WPF.IsChecked(chkPopulateMRUOnStart));
		UI.User.Options.CompactUI = (WPF.IsChecked(chkCompactUI));
		UI.User.Options.NewAutolayout = (WPF.IsChecked(chkNewAutolayout));
		UI.User.Options.AdaptiveDebounce = (WPF.IsChecked(chkAdaptiveDebounce));

		// IsChecked is bool?, so a null state deletes the marker just as unchecked does;
		// File.Delete does not throw when the file is absent.
		var eco = chkEcoArrayPool.IsChecked;

		if (eco == true)
		{
			File.WriteAllText(Directories.APPDATA + "ArrayPool", "ECO");
		}
		else
		{
			File.Delete(Directories.APPDATA + "ArrayPool");
		}
	}

	/// <summary>
	/// The array-pool checkbox keeps its current state here.
	/// </summary>
	public void ResetDefaults()
	{
		var prefs = new Preferences();
		var defs = new UI.Options.Options();


		txtCustomLocations.Text = prefs.Settings.CustomLocations;
		chkDisableAnimations.IsChecked = defs.DisableAnimations;
		chkOnlyCustomLocations.IsChecked = prefs.Settings.OnlyCustomLocations;
		chkPopulateMRUOnStart.IsChecked = defs.PopulateMRUOnStart;
		chkAdaptiveDebounce.IsChecked = defs.AdaptiveDebounce;
		chkNewAutolayout.IsChecked = defs.NewAutolayout;
		chkCompactUI.IsChecked = defs.CompactUI;
	}
}
