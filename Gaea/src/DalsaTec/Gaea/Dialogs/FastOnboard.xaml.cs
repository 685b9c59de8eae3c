/*
 * Runs a first-start setup screen. On load it starts a simulated progress bar, runs device checks
 * on a worker thread, and reveals the start button when they finish or throw. The checks read the
 * driver's version from an external tool, run a profile helper when it meets a minimum, then
 * initialize Sycl and list each device. All messages go through WriteLine, which posts to the
 * terminal on the UI thread and logs. Clicking start saves options, sets up the shell and writes a
 * marker file into the settings folder.
 */
using System;
using System.CodeDom;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Dark.Net;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using Serilog;
using static DalsaTec.Gaea.Debug;

namespace DalsaTec.Gaea.Dialogs
{
	/// <summary>
	/// Interaction logic for FastOnboard.xaml
	/// </summary>
	public partial class FastOnboard : Window
	{
		/// <summary>
		/// Disposed before being replaced, so a repeated Loaded does not leave an older progress
		/// running.
		/// </summary>
		private SimulatedProgress? _progress;

		public FastOnboard()
		{
			DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
			InitializeComponent();
			Loaded += FastOnboard_Loaded;

			btnGo.Click += BtnGo_Click;
		}

		private void BtnGo_Click(object sender, RoutedEventArgs e)
		{
			User.SaveOptions();		// Enables all devices
			O.Shell.SetupInitialState();

			File.WriteAllText($@"{Paths.Settings}\Onboard.dat", "!"); // Saved to indicate we've finished this part of the setup process

			DialogResult = true;
			Close();
		}

		private async void FastOnboard_Loaded(object sender, RoutedEventArgs e)
		{
			WriteLine("Welcome to Gaea 3.0 - Early Access!\n\nPlease wait, initializing...");
			Mouse.OverrideCursor = Cursors.Wait;

			_progress?.Dispose();
			// The callback moves the progress bar, and ExpectedSeconds sets how fast the simulated
			// value advances.
			_progress = new SimulatedProgress(value =>
			{
				p.Value = value;
			})
			{
				ExpectedSeconds = 7
			};

			_progress.Start();

			try
			{
				// Task.Run keeps the UI thread responsive; EnableDevices posts its output back
				// through the dispatcher.
				await Task.Run(EnableDevices);
				// Completed only on success; the catch disposes it instead.
				_progress.Complete();
			}
			catch (Exception ex)
			{
				_progress.Dispose();
				// The exception is logged here rather than rethrown, so the wait cursor is reset
				// and the start button is shown.
				Log.Error(ex.ToString());
				Mouse.OverrideCursor = null;
				btnGo.Content = "Start Gaea";
				WPF.FadeInAndShow(btnGo, 0.15);
			}
		}

		/// <summary>
		/// Enables all device so the user doesn't have to go to options. Can disable later.
		/// </summary>
		private void EnableDevices()
		{
			WriteLine("Getting Nvidia Driver versions...");
			try
			{
				// An empty dictionary comes back if the tool fails, so the key test simply skips
				// the driver check.
				var versions = GetNvidiaSmiVersionInfo();
				if (versions.ContainsKey("CUDA UMD version"))
				{
					// Parsed with the invariant culture so the dot works in any locale; for
					// example, "12.6" gives 12.6, which is below 12.8 and prints the warning.
					var driverVersion = double.Parse(versions["CUDA UMD version"], CultureInfo.InvariantCulture);
					var minVersion = double.Parse("12.8", CultureInfo.InvariantCulture);

					WriteLine("Matching minimum version...");
					if (driverVersion < minVersion)
					{
						Log.Warning("Version failed!");
						WriteLine($"WARNING!!!\n\nYour CUDA version is below minimum. Please update your Nvidia drivers to use GPU Compute.");
					}
					else
					{
						WriteLine("Version passed!");
						WriteLine("Creating NVidia profiles...");
						// WaitForExit blocks the worker thread until the helper finishes, so
						// device evaluation starts afterwards.
						using (var nvProcess = Process.Start(new ProcessStartInfo("Gaea.Nv.exe")
						{
							CreateNoWindow = true
						}))
						{
							nvProcess.WaitForExit();
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Failures in the driver step are logged and device evaluation still proceeds.
				Log.Error("NV Failed.");
				Log.Error("NV Failed.");
				Log.Error(ex.ToString());
			}

			WriteLine("Evaluating devices...\n");

			// Initialize comes before GetAvailableDevices; a returned error is printed, yet any
			// devices found are still listed.
			Sycl.Initialize();
			var devices = Sycl.GetAvailableDevices(out var error, false);
			if (string.IsNullOrEmpty(error) == false)
				WriteLine(error);

			foreach (var device in devices)
			{
				// Each device gets one line, either a driver-update notice or its name and
				// backend.
				if (device.RequiresDriverUpdate)
					WriteLine($"{device.DeviceName} requires a driver update.");
				else
					WriteLine($"{device.DeviceName}/{device.BackendName} ready.");
			}

			WriteLine("\nAll devices enabled for Compute. You can edit them anytime in Options.");

			// Reveals the start button and resets the cursor once all messages are queued.
			Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
			{
				btnGo.Content = "Start Gaea";
				WPF.FadeInAndShow(btnGo, 0.15);

				Mouse.OverrideCursor = null;
			});
		}

		private void WriteLine(string text)
		{
			// Posting through the dispatcher lets this be called from the worker thread; the log
			// entry is written at once on the calling thread.
			Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
			{
				terminal.WriteLine(text);
			});

			Log.Information(text);
		}

		private Dictionary<string, string> GetNvidiaSmiVersionInfo()
		{
			var versionDictionary = new Dictionary<string, string>();

			try
			{
				// Create a new process to run nvidia-smi
				using (Process process = new Process())
				{
					process.StartInfo.FileName = "nvidia-smi";
					process.StartInfo.Arguments = "--version";
					process.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;

					// Redirect the output to capture it in the program
					process.StartInfo.RedirectStandardOutput = true;
					process.StartInfo.CreateNoWindow = true;

					// Start the process
					process.Start();

					// Read the output
					string output = process.StandardOutput.ReadToEnd();

					// Wait for process to exit
					process.WaitForExit();

					// Parse the output and store it in a Dictionary
					string[] lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
					// Output is read to the end before waiting for exit. Each line is split at its
					// first colon only, so values containing colons stay whole; lines with no
					// colon are ignored, and a repeated key keeps the last value.
					foreach (string line in lines)
					{
						var parts = line.Split(new[] { ':' }, 2);
						if (parts.Length == 2)
						{
							string key = parts[0].Trim();
							string value = parts[1].Trim();
							versionDictionary[key] = value;
						}
					}
				}
			}
			catch (Exception ex)
			{
				terminal.WriteLine("  NVidia SMI not found.");
				ex.Log("Failed Nvidia SMI");
			}

			return versionDictionary;
		}
	}
}
