/*
 * Gathers diagnostics for feedback. On send it can save a screenshot of the main shell as a temp
 * PNG, then starts a diagnostics tool silently with that file attached. When the tool exits the
 * screenshot is deleted. On exit code 0 the window reads a code from lastLog.txt in the local
 * folder, shows it and enables sending.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Dark.Net;
using static DalsaTec.Gaea.Debug;

namespace DalsaTec.Gaea.Dialogs
{
	/// <summary>
	/// Interaction logic for FeedbackWindow.xaml
	/// </summary>
	public partial class FeedbackWindow : Window
	{
		/// <summary>
		/// Holds the contents of lastLog.txt after a successful diagnostics run.
		/// </summary>
		private string? feedbackCode;
		private string? screenshotFile;

		public FeedbackWindow()
		{
			DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
			InitializeComponent();
			Loaded += FeedbackWindow_Loaded;
		}

		private void FeedbackWindow_Loaded(object sender, RoutedEventArgs e)
		{
		}

		private void TakeScreenshot()
		{
			// A fresh random name with ".png" in the temp folder; no placeholder file is created.
			screenshotFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");

			try
			{
				WPF.Screenshot(screenshotFile, O.Shell);
			}
			catch (Exception ex)
			{
				ex.Log("Feedback screenshot fail.");
				// Null means LaunchDiagnostics adds no screenshot argument.
				screenshotFile = null;
			}
		}

		private void LaunchDiagnostics()
		{
			var attachment = "";
			// File.Exists returns false for null, so no argument is added then; otherwise the
			// command line becomes --silent --screenshot:"path.png".
			if (File.Exists(screenshotFile))
				attachment = " --screenshot:\"" + screenshotFile + "\"";

			var proc = Process.Start(new ProcessStartInfo("Diagnostics.exe", "--silent" + attachment)
			{
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden
			});

			proc.Exited += Proc_Exited;
			// Exited is only raised once EnableRaisingEvents is true.
			proc.EnableRaisingEvents = true;
		}

		private void Proc_Exited(object sender, EventArgs e)
		{
			// The screenshot is removed whatever the exit code.
			var shot = screenshotFile;
			if (shot != null)
			{
				try { File.Delete(shot); }
				catch (Exception ex) { ex.Log("Feedback screenshot cleanup fail."); }
			}
			// A non-zero exit code leaves the status text and the send button unchanged.
			if (sender is Process proc && proc.ExitCode == 0)
			{
				// Exited arrives off the UI thread, so label and button updates go through the
				// dispatcher.
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
				{
					if (File.Exists(Paths.Local + @"\lastLog.txt"))
					{
						feedbackCode = File.ReadAllText(Paths.Local + @"\lastLog.txt");
						lblStatus.Content = $"Collection complete.\nYou can send your feedback now. Diagnostics Code: [{feedbackCode}]";
					}
					else
					{
						lblStatus.Content = $"Collection did not complete.\nYou can still send your feedback. Or close this dialog and try again.";
					}

					btnSend.IsEnabled = true;
				});
			}
		}

		private void BtnSend_OnClick(object sender, RoutedEventArgs e)
		{
			// Unchecking clears any earlier screenshot path so it is not attached again.
			if (WPF.IsChecked(chkScreenshot))
				TakeScreenshot();
			else
				screenshotFile = null;

			LaunchDiagnostics();
		}
	}
}
