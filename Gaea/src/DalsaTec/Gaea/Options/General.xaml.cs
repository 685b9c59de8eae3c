/*
 * Copies general application settings between this tab's controls and two stores,
 * PluginRegistry.Preferences and User.Options. The verbose flag is kept separately as a marker
 * file. LoadSettings also builds the monitor list from the current screens. SaveSettings writes
 * every control back and warns when the license server changes. The buttons start Diagnostics.exe
 * or Explorer, and the factory-reset path closes the whole application.
 */
using IOFile = System.IO.File;  // alias the System.IO.File class name so we don't have conflict with DalsaTec.Gaea.Engine namespace
using DalsaTec.Gaea.Resources.Localization;
using System.Diagnostics;
using Serilog;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Options;
using Engine;

/// <summary>
/// Interaction logic for GeneralSettings.xaml
/// </summary>
public partial class GeneralTab : UserControl, IOptionsTab
{
	#region Constructor
	public GeneralTab()
	{
		InitializeComponent();
	}
	#endregion

	public void LoadSettings()
	{
		chkReportStats.IsChecked = PluginRegistry.Preferences.SendUsage;
		chkReportCrashes.IsChecked = PluginRegistry.Preferences.SendExceptionReports;
		chkProxy.IsChecked = PluginRegistry.Preferences.Locations.UseProxy;
		// Verbose logging is tracked only by whether Verbose.dat exists in the settings folder.
		// SaveSettings creates or deletes that file.
		chkVerbose.IsChecked = IOFile.Exists(Paths.Settings + "\\Verbose.dat");
		chkShowOrphanVariableMessage.IsChecked = PluginRegistry.Preferences.ShowOrphanVariableWarning;
		chkAdaptiveDebounce.IsChecked = User.Options.Build.AdaptiveDebounce;
		chkRememberLayout.IsChecked = User.Options.Application.RememberLayout;
		chkPopulateMRUOnStart.IsChecked = User.Options.Application.PopulateMRUOnStart;
		numAutosaveInterval.Value = User.Options.Application.AutosaveInterval;

		txtProxy.Text = PluginRegistry.Preferences.Locations.Proxy;
		txtLicenseServer.Text = PluginRegistry.Preferences.Locations.LicenseServer;

		// Item i matches Screen.AllScreens[i], so the stored Monitor value is used directly as the
		// list index. If the lookup throws, the error is logged and the list keeps whatever was
		// added before the failure.
		lstMonitor.Items.Clear();
		try
		{
			for (var i = 0; i < System.Windows.Forms.Screen.AllScreens.Length; i++)
			{
				var sc = System.Windows.Forms.Screen.AllScreens[i];
				lstMonitor.Items.Add(new ListBoxItem
				{
					Content = $"Monitor {i}{(sc.Primary ? " (Primary)" : "")}",
				});
			}
			lstMonitor.SelectedIndex = User.Options.Application.Monitor;
		}
		catch (Exception ex)
		{
			Log.Error("Options could not load monitors!");
			Log.Error(ex.ToString());
		}
	}
	public void SaveSettings()
	{
		PluginRegistry.Preferences.SendUsage = chkReportStats.IsChecked();
		PluginRegistry.Preferences.SendExceptionReports = chkReportCrashes.IsChecked();
		PluginRegistry.Preferences.ShowOrphanVariableWarning = chkShowOrphanVariableMessage.IsChecked();
		User.Options.Build.AdaptiveDebounce = chkAdaptiveDebounce.IsChecked();
		// SelectedIndex is -1 when no monitor is selected, and that value is stored as it is.
		User.Options.Application.Monitor = lstMonitor.SelectedIndex;
		User.Options.Application.RememberLayout = chkRememberLayout.IsChecked();
		User.Options.Application.PopulateMRUOnStart = chkPopulateMRUOnStart.IsChecked();
		User.Options.Application.AutosaveInterval = numAutosaveInterval.Value;

		PluginRegistry.Preferences.Locations.Proxy = txtProxy.Text;
		PluginRegistry.Preferences.Locations.UseProxy = chkProxy.IsChecked();
		// Trailing slashes are removed before the comparison, so "abc//" is saved as "abc". Adding
		// only a trailing slash therefore shows no restart message.
		var server = txtLicenseServer.Text.TrimEnd('/');
		if (PluginRegistry.Preferences.Locations.LicenseServer != server)
		{
			this.MBox(Messages.License_RestartGaeaForLicenseServer_Msg, "Gaea");
		}
		PluginRegistry.Preferences.Locations.LicenseServer = server;

		// IsChecked is nullable here, and a null state counts as unchecked, so it deletes the
		// marker file.
		if (chkVerbose.IsChecked == true)
		{
			IOFile.WriteAllText(Paths.Settings + "\\Verbose.dat", "!");
		}
		else
		{
			(Paths.Settings + "\\Verbose.dat").DeleteFile();
		}
	}
	/// <summary>
	/// The verbose checkbox and the monitor selection keep their current values on reset.
	/// </summary>
	public void ResetDefaults()
	{
		var defaults = new Options();
		var gfx = new Preferences();

		chkAdaptiveDebounce.IsChecked = defaults.Build.AdaptiveDebounce;
		chkReportStats.IsChecked = gfx.SendUsage;
		chkReportCrashes.IsChecked = gfx.SendExceptionReports;
		chkProxy.IsChecked = gfx.Locations.UseProxy;
		chkShowOrphanVariableMessage.IsChecked = gfx.ShowOrphanVariableWarning;
		chkRememberLayout.IsChecked = defaults.Application.RememberLayout;
		chkPopulateMRUOnStart.IsChecked = defaults.Application.PopulateMRUOnStart;
		numAutosaveInterval.Value = defaults.Application.AutosaveInterval;

		txtProxy.Text = gfx.Locations.Proxy;
		txtLicenseServer.Text = gfx.Locations.LicenseServer;
	}

	private void btnDiagnostics_Click(object sender, RoutedEventArgs e)
	{
		// This waits for Diagnostics.exe to exit, which blocks the UI thread meanwhile.
		using var p = Process.Start("Diagnostics.exe");
		p.WaitForExit();
	}

	private void btnReset_Click(object sender, RoutedEventArgs e)
	{
		var m = this.MBox(Messages.Options_FactoryReset_Msg, Messages.Options_FactoryReset_Title, MessageBoxButton.YesNo);
		if (m.Result == QTaskDialogButtonResult.No)
		{
			return;
		}
		// Diagnostics.exe is started without waiting, and then the options window and the main
		// shell are both closed.
		Process.Start("Diagnostics.exe");
		Window.GetWindow(this).Close();
		O.Shell.Close();

	}

	private void btnOpenFolder_Click(object sender, RoutedEventArgs e)
	{
		Process.Start("explorer.exe", Paths.Data);
	}
}
