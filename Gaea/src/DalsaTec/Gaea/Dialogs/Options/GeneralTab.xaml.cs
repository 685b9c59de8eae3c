/*
 * General options tab that moves reporting, monitor, cursor, licensing, proxy and orphan-variable
 * settings between the controls and Globals.Preferences or UI.User.Options. Verbose logging is
 * kept as whether a "--verbose" file exists in Directories.APPDATA. Three buttons act at once
 * instead of on save: logging diagnostics, restoring default window layouts after a confirmation,
 * and opening the logs folder.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Gaea.UI.Controls.Ookii;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.UI.Options;
using SUI = DalsaTec.Gaea.UI.Static.UI;

namespace DalsaTec.Gaea.Dialogs.Options;

/// <summary>
/// Interaction logic for GeneralTab.xaml
/// </summary>
public partial class GeneralTab : IOptionsTab
{
	public GeneralTab()
	{
		InitializeComponent();
	}

	public void LoadSettings()
	{
		chkReportStats.IsChecked = Globals.Preferences.ReportStatistics;
		chkReportCrashes.IsChecked = Globals.Preferences.ReportCrashes;

		// monitors
		lstMonitor.Items.Clear();

		// A failure while setting up monitors is only written to debug output, so the remaining
		// controls still load.
		try
		{
			var index = 0;

			var screens = System.Windows.Forms.Screen.AllScreens;

			foreach (var screen in screens)
			{
				// Items are numbered from 0 in AllScreens order, e.g. "Monitor 1 Primary", so the
				// saved Monitor value is a position in that order.
				lstMonitor.Items.Add(new ListBoxItem() { Content = $"Monitor {index++}" + (screen.Primary ? " Primary" : "") });
			}

			lstMonitor.SelectedIndex = UI.User.Options.Monitor;
		}
		catch (Exception ex)
		{
			System.Diagnostics.Debug.WriteLine("Could not set up monitor properly");
			System.Diagnostics.Debug.WriteLine(ex.ToString());
		}

		chkLazyCursor.IsChecked = UI.User.Options.MoveLazyCursor;
		chkAdvanced.IsChecked = UI.User.Options.ShowAdvancedTools;
		txtLicenseServer.Text = Globals.Preferences.Settings.LicenseServer;
		chkProxy.IsChecked = Globals.Preferences.Settings.UseProxy;
		txtProxy.Text = Globals.Preferences.Settings.Proxy;
		chkShowOrphanVariableMessage.IsChecked = Globals.Preferences.ShowOrphanVariableMessage;
		chkVerbose.IsChecked = File.Exists(Directories.APPDATA + "--verbose");
	}

	public void SaveSettings()
	{
		Globals.Preferences.ReportStatistics = (WPF.IsChecked(chkReportStats));
		Globals.Preferences.ReportCrashes = (WPF.IsChecked(chkReportCrashes));

		// Saves -1 when no monitor is selected.
		UI.User.Options.Monitor = lstMonitor.SelectedIndex;
		UI.User.Options.MoveLazyCursor = (WPF.IsChecked(chkLazyCursor));
		UI.User.Options.ShowAdvancedTools = (WPF.IsChecked(chkAdvanced));
		Globals.Preferences.Settings.Proxy = txtProxy.Text;
		Globals.Preferences.Settings.UseProxy = (WPF.IsChecked(chkProxy));

		// The notice only informs; the new value is saved whatever the user clicks.
		if (Globals.Preferences.Settings.LicenseServer != txtLicenseServer.Text)
		{
			MboxService.MBox(this,
				"Gaea will attempt to use a new licensing server the next time it starts. Existing licensing will remain on the previous server",
				"License Server Changed",
				MessageBoxButton.OK, TaskDialogIcon.None);
		}

		Globals.Preferences.Settings.LicenseServer = txtLicenseServer.Text.Trim('/');

		var verbose = chkVerbose.IsChecked;

		// Any state other than a definite check, null included, removes the marker file.
		if (verbose != true)
		{
			File.Delete(Directories.APPDATA + "--verbose");
		}
		else
		{
			File.WriteAllText(Directories.APPDATA + "--verbose", "--verbose");
		}

		// A null check state is saved as false.
		Globals.Preferences.ShowOrphanVariableMessage = chkShowOrphanVariableMessage.IsChecked.GetValueOrDefault();
	}

	/// <summary>
	/// Only some controls are reset; the monitor, verbose and orphan-variable controls keep their
	/// current values.
	/// </summary>
	public void ResetDefaults()
	{
		var prefs = new Preferences();
		var defs = new UI.Options.Options();

		chkReportStats.IsChecked = prefs.ReportStatistics;
		chkReportCrashes.IsChecked = prefs.ReportCrashes;
		chkLazyCursor.IsChecked = defs.MoveLazyCursor;
		txtLicenseServer.Text = prefs.Settings.LicenseServer;
		chkProxy.IsChecked = prefs.Settings.UseProxy;
		txtProxy.Text = prefs.Settings.Proxy;
		chkAdvanced.IsChecked = defs.ShowAdvancedTools;
	}

	private void btnDiagnostics_Click(object sender, RoutedEventArgs e)
	{
		SUI.LogDetails("User Diagnostics");
	}

	private void btnReset_Click(object sender, RoutedEventArgs e)
	{
		// A result whose ButtonFlag is 4 aborts. Any other result restores the default layout,
		// first for the window hosting this tab and then for O.Shell.
		if ((int)MboxService.MBox(this, "Reset all collective layout settings? This includes layout preferences that normally auto-save", "Reset Interface",
			    MessageBoxButton.YesNo, TaskDialogIcon.None).ButtonFlag == 4)
		{
			return;
		}

		SUI.LogDetails("Restoring Collective Layout Preferences");
		WindowService.RestoreDefault(Window.GetWindow(this));
		WindowService.RestoreDefault(O.Shell);
	}

	private void btnOpenFolder_Click(object sender, RoutedEventArgs e)
	{
		DirectoryHelper.Open("Diagnostics", Directories.LOGS);
	}
}
