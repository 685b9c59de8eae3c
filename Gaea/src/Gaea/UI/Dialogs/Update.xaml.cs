/*
 * An update dialog that compares the running assembly's version with one read from
 * GlobalUI.manifest, then downloads and launches an update file. On load it shows both versions,
 * renders manifest text as markdown and sets isIncrementalUpdate, which later picks both the size
 * shown and the URL downloaded. The button starts an asynchronous WebClient download that reports
 * its percentage on the button. On completion the file at the same path is started and the
 * application exits. On failure, the error replaces the markdown.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Gaea.UI.Dialogs
{
	/// <summary>
	/// Interaction logic for Update.xaml
	/// </summary>
	public partial class Update : Window
	{
		/// <summary>
		/// Read once per dialog instance from the running assembly and compared against the
		/// manifest version on load.
		/// </summary>
		private Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
		private bool isIncrementalUpdate;

		public Update()
		{
			A.QSD.D(this);
			base.Loaded += Update_Loaded;
			base.Icon = A.GIO.D;
		}

		private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

		private void Update_Loaded(object sender, RoutedEventArgs e)
		{
			Version version = default;
			string text = default;
			try
			{
				BtnInstallProduction.Click += BtnInstallProduction_Click;
				TxtCurrentVersion.Text = A.AV.D(56038) + currentVersion.ToString(A.IV.D(21656));
				MkManifest.Markdown = A.ILD.D(GlobalUI.manifest);
				version = Version.Parse(A.ELD.D(GlobalUI.manifest));
				if (version.Build == currentVersion.Build + A.IV.D(21660) || (version.Build == currentVersion.Build && version.Revision > currentVersion.Revision))
				{
					isIncrementalUpdate = (A.IV.D(21664) != 0);
				}
				text = Version.Parse(A.ELD.D(GlobalUI.manifest)).ToString(A.IV.D(21668));
				// Both branches use the same format string; only the manifest size value and its
				// two divisors change with isIncrementalUpdate.
				BtnInstallProduction.Content = (isIncrementalUpdate ? string.Format(A.AV.D(56091), text, A.HLD.D(GlobalUI.manifest) / A.IV.fhp(21688) / A.IV.fhp(21696)) : string.Format(A.AV.D(56091), text, A.ALD.D(GlobalUI.manifest) / A.IV.fhp(21672) / A.IV.fhp(21680)));
			}
			catch (Exception ex)
			{
				A.PX.U(ex, (object)this, sender, (object)e, (object)version, (object)text);
				// throw; keeps the original stack trace after the locals are handed to A.PX.U.
				throw;
			}
		}

		private void BtnInstallProduction_Click(object sender, RoutedEventArgs e)
		{
			string text = default;
			try
			{
				WebClient webClient = new WebClient();
				webClient.DownloadProgressChanged += Wc_DownloadProgressChanged;
				webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Wc_DownloadFileCompleted);
				// This handler is attached only in Update_Loaded, so isIncrementalUpdate is
				// already decided here.
				text = ((!isIncrementalUpdate) ? A.KLD.D(GlobalUI.manifest) : A.LLD.D(GlobalUI.manifest));
				// The tick count makes the request URL differ between attempts. The target path
				// must match the one Wc_DownloadFileCompleted starts.
				webClient.DownloadFileAsync(new Uri(text + string.Format(A.AV.D(56138), Environment.TickCount)), A.JNF.S + A.AV.D(3014) + A.VSD.D(GlobalUI.manifest));
				BtnInstallProduction.IsEnabled = (A.IV.D(21704) != 0);
			}
			catch (Exception ex)
			{
				A.PX.C(ex, (object)this, sender, (object)e, (object)text);
				throw;
			}
		}

		private void Wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			int progressPercentage = default;
			try
			{
				Button btnInstallProduction = BtnInstallProduction;
				string prefix = A.AV.D(56161);
				progressPercentage = e.ProgressPercentage;
				btnInstallProduction.Content = prefix + progressPercentage.ToString() + A.AV.D(56186);
			}
			catch (Exception ex)
			{
				A.PX.C(ex, (object)this, sender, (object)e, (object)progressPercentage);
				throw;
			}
		}

		private void Wc_DownloadFileCompleted(object x, AsyncCompletedEventArgs args)
		{
			ProcessStartInfo processStartInfo = default;
			try
			{
				if (args.Error != null)
				{
					// On failure, the error message and stack trace are joined between fixed
					// strings and shown in place of the manifest notes. Nothing is started.
					string[] parts = A.AZO.D(A.IV.D(21724));
					parts[A.IV.D(21728)] = A.AV.D(56266);
					parts[A.IV.D(21732)] = args.Error.Message;
					parts[A.IV.D(21736)] = A.AV.D(56271);
					parts[A.IV.D(21740)] = args.Error.StackTrace;
					parts[A.IV.D(21744)] = A.AV.D(56282);
					MkManifest.Markdown = string.Concat(parts);
					BtnInstallProduction.IsEnabled = (A.IV.D(21748) != 0);
					return;
				}
				// A registry value under the current user decides whether the start info gets a
				// different Verb.
				bool flag = Registry.CurrentUser.OpenSubKey(A.JNF.DD).GetValue(A.AV.D(56652)).ToString() == A.AV.D(56675);
				processStartInfo = new ProcessStartInfo(A.JNF.S + A.AV.D(3014) + A.VSD.D(GlobalUI.manifest));
				if (flag)
				{
					processStartInfo.Verb = A.AV.D(56678);
				}
				processStartInfo.UseShellExecute = (A.IV.D(21752) != 0);
				Process.Start(processStartInfo);
				// Exiting right after the start leaves the downloaded file running on its own.
				Environment.Exit(A.IV.D(21756));
			}
			catch (Exception ex)
			{
				A.PX.C(ex, (object)this, x, (object)args, (object)processStartInfo);
				throw;
			}
		}
	}
}
