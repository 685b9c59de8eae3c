/*
 * Shows the current license details from SessionService and lets the user copy the thumbprint,
 * release or deauthorize the license, load a new key, ping the license server or open diagnostics.
 * The constructor applies the dark theme and UI scaling, then wires the handlers. The Loaded
 * handler fills every field and is run again by the refresh, load and release actions to redraw
 * the window. A license-lost event from SessionService blanks the key, type, status, user and
 * validity fields.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Input;
using Dark.Net;
using DalsaTec.Gaea.Resources;
using DalsaTec.Gaea.Services;
using Serilog;

namespace DalsaTec.Gaea.Dialogs
{
	public partial class LicenseWindow : Window
	{
		public LicenseWindow()
		{
			DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);

			InitializeComponent();
			UIScaler.ScaleX = O.Shell.UIScale;
			UIScaler.ScaleY = O.Shell.UIScale;
			// The window size is multiplied by the same factor as the content scaler, so a
			// 400-wide window at scale 1.5 becomes 600 wide.
			Width *= O.Shell.UIScale;
			Height *= O.Shell.UIScale;
			Loaded += LicenseWindow_Loaded;
			btnCopy.Click += BtnCopyOnClick;
			SessionService.RaiseLicenseLost += Session_RaiseLicenseLost;
			Closing += LicenseWindow_Closing ;
		}

		private void LicenseWindow_Closing(object sender, CancelEventArgs e)
		{
			// Detaches the key text's click handler, which opens the license management page.
			licenseKey.MouseLeftButtonUp -= LicenseKey_OnMouseLeftButtonUp ;
		}

		private async void LicenseWindow_Loaded(object sender, RoutedEventArgs e)
		{
			version.Text = O.Shell.VersionDesc + " (" + Tools.App.Is64bit + " bit)";
			licenseKey.Text = await SessionService.GetLicenseKey();
			licenseType.Text = SessionService.LicenseTypeString;
			status.Text = SessionService.LicenseStatus;
			status.Foreground = SessionService.LicenseStatusColor;

			user.Text = SessionService.Name;
			var expiration = SessionService.Expiration;
			// Either sentinel value means the license has no expiry date.
			if (expiration == long.MinValue || expiration == long.MaxValue)
			{
				valid.Text = Statuses.License_Valid_Forever ;
			}
			else
			{
				// Expiration is in Unix milliseconds. One millisecond is subtracted so that an
				// expiry at midnight shows 23:59:59.999 of the previous day, converted to local
				// time.
				var dt = DateTimeOffset.FromUnixTimeMilliseconds(expiration).AddMilliseconds(-1).ToLocalTime();

				valid.Text = dt > DateTime.Now ? dt.ToString(System.Threading.Thread.CurrentThread.CurrentCulture) : Statuses.License_Expired ;
			}

			var server = await SessionService.LicenseServer();
			// A server reported as "UNKNOWN" falls back to the configured live server, or to
			// "Unknown" when that setting is null.
			if (server == "UNKNOWN")
			{
				server = O.LicenseSettings.LicenseServerLive ?? "Unknown";
			}

			licServer.Text =  server;
			
			var thumb = await SessionService.GetThumbprint();
			// When an error code is set, it is appended to the thumbprint and the release button
			// is hidden.
			if (string.IsNullOrEmpty(SessionService.LastErrorCode))
			{
				thumbprint.Text = thumb;
			}
			else
			{
				thumbprint.Text = thumb + " / " + SessionService.LastErrorCode;
				ReleaseLicense.Visibility = Visibility.Hidden;
				FloatingLicense flt;
				// For a floating license with no entered key, whose error code does not parse as a
				// FloatingLicense value, the diagnostic text box is cleared and shown.
				if (SessionService.LicenseType == DalsaTec.Gaea.Engine.LicenseType.Floating
				    && string.IsNullOrEmpty(O.LicenseSettings.LicenseKeyEntered)
				    && !Enum.TryParse(SessionService.LastErrorCode, out flt))
				{
					txt.Clear();
					txt.Visibility = Visibility.Visible;
				}
			}
		}

		private void Session_RaiseLicenseLost(string reason)
		{
			licenseKey.Text = string.Empty;
			licenseType.Text = string.Empty;
			status.Text = string.Empty;
			user.Text = string.Empty;
			valid.Text = string.Empty;
		}

		private void BtnCopyOnClick(object sender, RoutedEventArgs e)
		{
			// Copying happens only when this window sits inside a MainWindow visual tree;
			// otherwise the click does nothing.
			var parent = InTouchWork.FindVisualParent<MainWindow>(this);
			if (parent != null)
			{
				Clipboard.SetText(thumbprint.Text);
				// The offset is taken relative to the copy button, converted to screen and then to
				// main-window coordinates, so the "copied" message appears beside the button.
				var pos = parent.PointFromScreen(btnCopy.PointToScreen(new Point(-36, 38)));
				parent.ShowCopiedMessage(pos);
			}
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private async void ReleaseLicense_Click(object sender, RoutedEventArgs e)
		{
			if (SessionService.LicenseType != DalsaTec.Gaea.Engine.LicenseType.Floating)
			{
				// off-line to on-line
				var response = QTaskDialog.CommandButtonDialog(Statuses.License_Release_Caption,
					Statuses.License_Release_Title, Statuses.License_Release_Msg, QTaskDialogIcon.Warning,
					Statuses.License_Release_btnRelease, Statuses.License_Release_btnDeauthorize);
				// Response 1 is the second command button, deauthorize, and 0 is release. Any
				// other response skips both actions but still clears the error and refreshes.
				if (response == 1)
				{
					await SessionService.OnlineDeauthorize(true);
				}
				else if (response == 0)
				{
					await SessionService.ReleaseLicense();
				}

				await SessionService.LastError(string.Empty);
				LoadLicense.IsEnabled = true;
				RefreshLicense_Click(sender, e);
				return;
			}

			var result = MboxService.MBox(this, Messages.License_Deauthorize_Msg, Messages.License_Deauthorize_Title,
				MessageBoxButton.YesNoCancel, QTaskDialogIcon.Warning, Messages.License_Deauthorize_Footer,
				QTaskDialogIcon.Information).Result;
			// Only Yes continues to the online deauthorization.
			if (result == QTaskDialogButtonResult.Cancel || result == QTaskDialogButtonResult.No) return;

			try
			{
				Mouse.OverrideCursor = Cursors.Wait;
				IsEnabled = false;
				var res = await SessionService.OnlineDeauthorize();
				// An empty string from OnlineDeauthorize means success.
				if (!string.IsNullOrEmpty(res))
				{
					Log.Error("Could not deactivate license: " + res);
				}
				else
				{
					LoadLicense.IsEnabled = true;
					RefreshLicense_Click(sender, e);
					Mouse.OverrideCursor = null;
					MboxService.MBox(this, Statuses.License_Released_Success, "Gaea",
						MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
					// After success the user is told the license was released and the process
					// exits with code 9008.
					Environment.Exit(9008);
				}
			}
			catch (Exception ex)
			{
				// Restores the cursor and re-enables the window so the user can retry.
				IsEnabled = true;
				Mouse.OverrideCursor = null;
				Log.Error("Could not deactivate license: " + ex.Message);
				MboxService.MBox(this, Statuses.License_Release_Failure, "Gaea",
					MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
			}
		}

		private void LoadLicense_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new LicenseEntryDlg();
			dlg.Owner = this;
			dlg.ShowDialog();
			RefreshLicense_Click(sender, e);
		}

		private void RefreshLicense_Click(object sender, RoutedEventArgs e)
		{
			// Refresh re-runs the Loaded handler, which re-queries and redraws every field.
			LicenseWindow_Loaded(sender, e);
		}

		private void LicenseKey_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				var sInfo = new ProcessStartInfo();
				sInfo.UseShellExecute = true;

				// The key is Base64 encoded into the id query parameter and the URL is opened
				// through the shell.
				sInfo.FileName = DalsaTec.Gaea.Resources.O.LicenseMgmtUrl + "?id=" + Tools.Gen.Base64Encode(licenseKey.Text);
				sInfo.WindowStyle = ProcessWindowStyle.Normal;
				Process.Start(sInfo);
			}
			catch (Exception)
			{
			}
		}

		private void btnDiagnoseLicense_OnClick(object sender, RoutedEventArgs e)
		{
			O.App.DiagnoseLicense.ShowDialog(this);
		}

		private async void BtnPingServer_OnClick(object sender, RoutedEventArgs e)
		{
			// The connection diagnosis result replaces the contents of the diagnostic text box.
			txt.Text = await SessionService.DiagnoseLicenseConnection();
		}
	}
}
