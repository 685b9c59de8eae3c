/*
 * Drives the operator window that collects a diagnostics package, uploads it for a receipt code,
 * runs timed benchmarks and toggles local mode files. Each long task runs through
 * RunOperationAsync, which owns one CancellationTokenSource. While that source exists the window
 * counts as busy, the elapsed timer runs, and the controls are restored when the work ends, fails
 * or is cancelled. Services report progress and messages from other threads, and InvokeOnUi moves
 * them onto the dispatcher. On load, command-line switches can run collection and upload
 * unattended, or a one-minute benchmark, and exit with code 0 on success or 5 otherwise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Weltevel.Diagnostics.SYCL;

using Serilog;

namespace Weltevel.Diagnostics;

/// <summary>
/// Main diagnostics operator window
/// </summary>
public partial class MainWindow : Window
{
   /// <summary>
   /// Builds and submits the package; both this and the benchmark service feed OnProgress and
   /// OnMessage.
   /// </summary>
   private readonly DiagnosticsService _collector = new();
   private readonly BenchmarkService _benchmarkService = new();
   private readonly Stopwatch _stopwatch = new();
   /// <summary>
   /// Copies the stopwatch into elapsedText once a second, only between Start and Stop in
   /// RunOperationAsync.
   /// </summary>
   private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
   /// <summary>
   /// Filled only from --extra= arguments whose file exists, then passed to every collection.
   /// </summary>
   private readonly List<string> _extraPaths = new();

   /// <summary>
   /// Non-null exactly while an operation runs; IsBusy and the cancel button depend on it.
   /// </summary>
   private CancellationTokenSource? _operationCancellation;
   private DiagnosticsPackage? _package;
   /// <summary>
   /// Null after each collection and set after a submit, so the submit button allows one upload per
   /// package.
   /// </summary>
   private string? _receiptCode;
   private OperationState _state = OperationState.Idle;
   private bool _loggingStarted;
   private bool _closeAfterOperation;
   private bool _isAutomatic;
   /// <summary>
   /// Captures _isAutomatic at collection time, so the upload reports how that package was made
   /// even if a later manual click resets _isAutomatic.
   /// </summary>
   private bool _packageIsAutomatic;

   private bool IsBusy => _operationCancellation != null;

   public MainWindow()
   {
      InitializeComponent();
      _collector.ProgressChanged += OnProgress;
      _collector.MessageReceived += OnMessage;
      _benchmarkService.ProgressChanged += OnProgress;
      _benchmarkService.MessageReceived += OnMessage;
      _timer.Tick += (_, _) => elapsedText.Text = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
      Loaded += MainWindow_OnLoaded;
      Closing += MainWindow_OnClosing;
      UpdateControls();

      // Raised from a worker thread, hence the dispatcher hop in the handler.
      Progress.ProgressUpdated += Progress_ProgressUpdated;
   }

   /// <summary>
   /// Updates the UI from the worker thread
   /// </summary>
   private void Progress_ProgressUpdated()
   {
      // BeginInvoke queues the update without blocking the worker; the value is clamped to the
      // bar's 0 to 100 range.
      Dispatcher.BeginInvoke((System.Action)(() => { operationProgress.Value = Math.Clamp(Progress.SimpleProgress, 0f, 100f); }),
         DispatcherPriority.Render);
   }

   /// <summary>
   /// Completes normal shutdown
   /// </summary>
   private void MainWindow_OnClosing(object? sender, CancelEventArgs e)
   {
      // The OnClosing override sets Cancel before base.OnClosing raises this event, so the log is
      // flushed only on a real close and stays open while a cancelled operation unwinds.
      if (!e.Cancel)
      {
         Log.CloseAndFlush();
      }
   }

   /// <summary>
   /// Starts logging and runs startup parameters after initial UI render
   /// </summary>
   private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
   {
      // Loaded can fire more than once; the flag keeps logger setup and startup switches to a
      // single run.
      if (_loggingStarted) return;

      // One log file per launch, named by start time; shared: true lets other processes write to
      // the same file.
      string logFilename = Path.Combine(Paths.Logs, $"Diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.log");

      Log.Logger = new LoggerConfiguration()
         .MinimumLevel.Verbose()
         .WriteTo.File(path: logFilename,
              outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
              shared: true)
         .CreateLogger();

      _loggingStarted = true;
      TerminalWriteLine("Logging started, waiting for user interaction");
      Log.Information("Logging started, waiting for user interaction");

      try
      {
         // A SYCL failure is only logged, so the window still works without it.
         Sycl.Initialize();
      }
      catch (Exception ex)
      {
         Log.Error(ex, "Unable to initialise SYCL");
      }

      // The marker file's presence means CPU workload mode is on; SwitchRuntimeMode creates and
      // deletes it.
      if (File.Exists($@"{Paths.Data}\CPUWorkload.conf"))
      {
         btnCPUOnly.Content = "Including GPU data";
      }

      string[] arguments = Environment.GetCommandLineArgs();
      IEnumerable<string> paths = arguments.Where(value => value.StartsWith("--extra=", StringComparison.OrdinalIgnoreCase));

      foreach (string value in paths)
      {
         // Strips the 8 characters of "--extra=", so "--extra=C:\a.log" gives "C:\a.log"; paths to
         // missing files are dropped silently.
         string path = value[8..];
         if (File.Exists(path))
         {
            _extraPaths.Add(path);
         }
      }

      bool headless = arguments.Contains("--headless", StringComparer.OrdinalIgnoreCase);
      // --headless implies automatic; --close alone keeps the window visible and closes it only
      // after a successful upload.
      _isAutomatic = headless || arguments.Contains("--close", StringComparer.OrdinalIgnoreCase);

      if (_isAutomatic)
      {
         if (headless)
         {
            ShowInTaskbar = false;
            Hide();
         }

         // Collect and upload form one operation, so a cancel or failure in either step stops both
         // and leaves uploaded false.
         bool uploaded = await RunOperationAsync(OperationState.Collecting, async cancellationToken =>
         {
            await CollectPackageAsync(cancellationToken);
            SetState(OperationState.Uploading, "Uploading diagnostics package...");
            await SubmitPackageAsync(cancellationToken);

            if (headless)
            {
               Directory.CreateDirectory(Paths.Local);
               // With no visible window, the receipt code is written to receipt.txt instead of
               // being shown.
               await File.WriteAllTextAsync(Path.Combine(Paths.Local, "receipt.txt"), _receiptCode, cancellationToken);
            }
         });

         if (headless)
         {
            // Headless runs exit with 5 unless uploaded; a failed --close run stays open with the
            // error in the terminal.
            Application.Current.Shutdown(uploaded ? 0 : 5);
         }
         else if (uploaded)
         {
            Close();
         }
      }
      else if (arguments.Contains("--benchmark", StringComparer.OrdinalIgnoreCase))
      {
         // Checked only when neither automatic switch is given; it runs for 60 seconds in verbose
         // mode.
         bool completed = await RunBenchmarkAsync(60, true);
         Application.Current.Shutdown(completed ? 0 : 5);
      }
   }

   /// <summary>
   /// Applies progress reported by a service
   /// </summary>
   private void OnProgress(object? sender, OperationProgressEventArgs e)
   {
      InvokeOnUi(() =>
      {
         // Once cancel is requested, late progress is dropped so the "Cancelling..." status stays
         // visible.
         if (_operationCancellation?.IsCancellationRequested ?? false) return;

         statusText.Text = e.Stage;
         // A null percent switches the bar to indeterminate and sets its value to 0.
         operationProgress.IsIndeterminate = !e.Percent.HasValue;
         operationProgress.Value = Math.Clamp(e.Percent.GetValueOrDefault(), 0d, 100d);
      });
   }

   /// <summary>
   /// Writes a message reported by a service to the terminal
   /// </summary>
   private void OnMessage(object? sender, OperationMessageEventArgs e)
   {
      InvokeOnUi(() => TerminalWriteLine(e.Message));
   }

   /// <summary>
   /// Runs an action on the UI thread
   /// </summary>
   private void InvokeOnUi(Action action)
   {
      if (Dispatcher.CheckAccess())
      {
         action();
      }
      else
      {
         // Invoke is synchronous, so the reporting thread waits until the UI has applied the
         // action.
         Dispatcher.Invoke(action, DispatcherPriority.Background);
      }
   }

   private void TerminalWriteLine(string message) => terminal.WriteLine(message, false);

   private void SetState(OperationState state, string status)
   {
      _state = state;
      statusText.Text = status;
      UpdateControls();
   }

   /// <summary>
   /// Enables the controls that suit the current operation
   /// </summary>
   private void UpdateControls()
   {
      actions.IsEnabled = !IsBusy;
      // The ! relies on && short-circuiting, so the source is read only when busy; after a cancel
      // request the button is disabled so cancel is sent once.
      cancelButton.IsEnabled = IsBusy && !_operationCancellation!.IsCancellationRequested;
      packageActions.Visibility = _package == null ? Visibility.Collapsed : Visibility.Visible;
      packageActions.IsEnabled = !IsBusy;
      submitButton.IsEnabled = _package != null && string.IsNullOrEmpty(_receiptCode);
   }

   /// <summary>
   /// Runs a cancellable operation and reports whether it completed
   /// </summary>
   private async Task<bool> RunOperationAsync(OperationState operation, Func<CancellationToken, Task> work)
   {
      // A second request while busy returns false without running, so callers treat it as not
      // completed.
      if (IsBusy) return false;

      _operationCancellation = new CancellationTokenSource();
      _stopwatch.Restart();
      elapsedText.Text = "00:00:00";
      _timer.Start();
      operationProgress.Value = 0;
      operationProgress.IsIndeterminate = true;
      // The initial status is the enum name, for example "Collecting".
      SetState(operation, operation.ToString());

      bool completed = false;

      // SYCL is initialised again before the first operation, and the flag then stops repeats on
      // later operations.
      if (!App.IsLaunchBlocked)
      {
         try
         {
            Sycl.Initialize();
         }
         catch (Exception ex)
         {
            Log.Error(ex, "Unable to initialise SYCL");
         }

         App.IsLaunchBlocked = true;
      }

      try
      {
         await work(_operationCancellation.Token);
         completed = true;
      }
      catch (OperationCanceledException) when (_operationCancellation!.IsCancellationRequested)
      {
         TerminalWriteLine("Operation cancelled");
         SetState(OperationState.Cancelled, "Cancelled");
      }
      catch (Exception ex)
      {
         Log.Error(ex, "Diagnostics operation failed");
         TerminalWriteLine("Operation failed: " + ex.Message);

         // Shows the archive path so the operator can find a package that was collected but not
         // uploaded.
         if (_package != null)
         {
            TerminalWriteLine("Diagnostics package: " + _package.ArchivePath);
         }

         SetState(OperationState.Failed, "Failed");
      }
      finally
      {
         _timer.Stop();
         _stopwatch.Stop();
         elapsedText.Text = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
         operationProgress.IsIndeterminate = false;
         // Disposing and clearing the source ends the busy state before UpdateControls enables the
         // actions again.
         _operationCancellation!.Dispose();
         _operationCancellation = null;
         UpdateControls();

         // Completes a close that OnClosing deferred; this time IsBusy is false, so the window
         // does close.
         if (_closeAfterOperation)
         {
            Close();
         }
      }

      return completed;
   }

   /// <summary>
   /// Collects a new diagnostics package
   /// </summary>
   private async Task CollectPackageAsync(CancellationToken cancellationToken)
   {
      // A new package replaces the old one and clears the receipt, so it can be submitted again.
      _package = await _collector.CollectAsync(_extraPaths, cancellationToken);
      _packageIsAutomatic = _isAutomatic;
      _receiptCode = null;
      receiptPanel.Visibility = Visibility.Collapsed;
      receiptText.Text = "";

      // Bytes divided by 1024 twice, e.g. 5,242,880 bytes prints as "5.00 MB".
      TerminalWriteLine($"Package created ({_package.Bytes / 1024d / 1024d:0.00} MB): {_package.ArchivePath}");

      foreach (string warning in _package.Warnings)
      {
         TerminalWriteLine("Warning: " + warning);
      }

      SetState(OperationState.Ready, "Ready");
   }

   /// <summary>
   /// Submits the collected package and shows the receipt code
   /// </summary>
   private async Task SubmitPackageAsync(CancellationToken cancellationToken)
   {
      // The ! relies on the submit button needing a package and on the automatic path collecting
      // first.
      SubmissionResult result = await _collector.SubmitAsync(_package!, _packageIsAutomatic, cancellationToken);

      _receiptCode = result.ReceiptCode;
      receiptText.Text = _receiptCode;
      receiptPanel.Visibility = Visibility.Visible;

      TerminalWriteLine("Receipt code: " + _receiptCode);
      TerminalWriteLine("Please quote this receipt code when contacting support");
      SetState(OperationState.Submitted, "Submitted");
   }

   /// <summary>
   /// Benchmark Start
   /// </summary>
   private async void BtnBenchmark_OnClick(object sender, RoutedEventArgs e)
   {
      // Preset index 0 to 3 picks the run length, e.g. index 2 runs for 120 seconds.
      int[] seconds = [20,60,120,180];
      
      await RunBenchmarkAsync(seconds[benchmarkPreset.SelectedIndex], verbose: false);
   }

   /// <summary>
   /// Runs the benchmark for the given number of seconds
   /// </summary>
   private Task<bool> RunBenchmarkAsync(int seconds, bool verbose)
   {
      return RunOperationAsync(OperationState.Benchmarking, async cancellationToken =>
      {
         await _benchmarkService.RunAsync(seconds, verbose, cancellationToken);
         // Returns to Ready when a package exists, so its actions stay available after the
         // benchmark.
         SetState(_package == null ? OperationState.Idle : OperationState.Ready, "Benchmark complete");
      });
   }

   /// <summary>
   /// Submits the collected diagnostics package
   /// </summary>
   private async void SubmitButton_OnClick(object sender, RoutedEventArgs e)
   {
      await RunOperationAsync(OperationState.Uploading, SubmitPackageAsync);
   }

   /// <summary>
   /// Cancels the running diagnostics operation
   /// </summary>
   private void CancelButton_OnClick(object sender, RoutedEventArgs e)
   {
      // Only requests cancellation; RunOperationAsync does the cleanup once the work observes the
      // token.
      _operationCancellation?.Cancel();
      statusText.Text = "Cancelling...";
      UpdateControls();
   }

   /// <summary>
   /// Opens the collected diagnostics folder
   /// </summary>
   private void OpenFolderButton_OnClick(object sender, RoutedEventArgs e) => OpenLocation(false);

   /// <summary>
   /// Shows the diagnostics zip file from the last collection
   /// </summary>
   private void OpenArchiveButton_OnClick(object sender, RoutedEventArgs e) => OpenLocation(true);

   /// <summary>
   /// Opens the archive of the last collection in the shell
   /// </summary>
   private void OpenLocation(bool select)
   {
      if (_package == null) return;

      try
      {
         // With "/select," Explorer opens the containing folder with the archive highlighted,
         // otherwise it opens the archive path itself; the quotes keep paths with spaces intact.
         Process.Start(new ProcessStartInfo("explorer.exe", (select ? "/select," : "") + "\"" + _package.ArchivePath + "\"")
         {
            UseShellExecute = true
         });
      }
      catch (Exception ex)
      {
         TerminalWriteLine("Unable to open location: " + ex.Message);
      }
   }

   /// <summary>
   /// Copies the server receipt code
   /// </summary>
   private void CopyReceiptButton_OnClick(object sender, RoutedEventArgs e)
   {
      try
      {
         // A clipboard failure is reported to the terminal, not thrown.
         Clipboard.SetText(receiptText.Text);
      }
      catch (Exception ex)
      {
         TerminalWriteLine($"Unable to copy receipt: {ex.Message}");
      }
   }

   /// <summary>
   /// Removes the application data folder
   /// </summary>
   private void btnExitMaintMode_OnClick(object sender, RoutedEventArgs e)
   {
      try
      {
         if (Directory.Exists(App.DataPath))
         {
            // Deletes the folder recursively; if it still exists afterwards, the files left in it
            // are listed to the terminal.
            Directory.Delete(App.DataPath, true);

            TerminalWriteLine($"Deleted maintenance folder '{App.DataPath}'");

            if (Directory.Exists(App.DataPath))
            {
               var files = Directory.EnumerateFiles(App.DataPath);

               foreach (var file in files)
               {
                  TerminalWriteLine($"Checking file: {file}");
               }
            }
         }
      }
      catch (Exception ex)
      {
         TerminalWriteLine("Unable to restore normal mode: " + ex.Message);
      }

   }

   /// <summary>
   /// Cancels a running operation and closes once it has stopped
   /// </summary>
   protected override void OnClosing(CancelEventArgs e)
   {
      if (IsBusy)
      {
         // Keeps the window open, marks it to close, and cancels; RunOperationAsync's finally
         // block then calls Close.
         e.Cancel = true;
         _closeAfterOperation = true;
         CancelButton_OnClick(this, new RoutedEventArgs());
      }

      base.OnClosing(e);
   }

   protected override void OnClosed(EventArgs e)
   {
      // Detaches the handlers so service events no longer reach this window after it closes.
      _timer.Stop();
      _collector.ProgressChanged -= OnProgress;
      _collector.MessageReceived -= OnMessage;
      _benchmarkService.ProgressChanged -= OnProgress;
      _benchmarkService.MessageReceived -= OnMessage;
      base.OnClosed(e);
   }

   /// <summary>
   /// Collects a diagnostics package on request of the operator
   /// </summary>
   private async void CollectButton_OnClick(object sender, RoutedEventArgs e)
   {
      // A manual collection marks the resulting package as not automatic.
      _isAutomatic = false;
      await RunOperationAsync(OperationState.Collecting, CollectPackageAsync);
   }

   /// <summary>
   /// Zips the users Settings directory an backs it up before deleting.
   /// </summary>
   private void btnExitNormalMode_OnClick(object sender, RoutedEventArgs e)
   {
      Cursor = Cursors.Wait;

      try
      {
         // Zip up folder
         string settingsPath = Paths.Settings;
         // The timestamp gives each backup a distinct name in the data folder.
         string backupPath = $"{Paths.Data}\\Settings-backup-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip";
         // Passing false stores entries relative to Settings, with no base folder entry; the
         // folder is deleted only if this zip succeeds.
         ZipFile.CreateFromDirectory(settingsPath, backupPath, CompressionLevel.SmallestSize, false);

         // Delete folder
         Directory.Delete(settingsPath, true);

         StringBuilder sb = new();
         sb.AppendLine("Normal mode has been restored");
         sb.AppendLine($"Backup of Settings at {backupPath}");

         MessageBox.Show(sb.ToString(), "Operation Complete", MessageBoxButton.OK);

      }
      catch (Exception ex)
      {
         // Resets the cursor before the message box so it is not shown with the wait cursor.
         Cursor = null;

         MessageBox.Show($"Unable to restore normal mode: {ex.Message}\r\n\r\nSettings folder {Paths.Settings}", "Weltevel Application Diagnostics");
      }

      Cursor = null;
   }

   /// <summary>
   /// Switches between runtime modes.
   /// </summary>
   private void SwitchRuntimeModeClick(object sender, RoutedEventArgs e)
   {
      SwitchRuntimeMode();
   }

   /// <summary>
   /// Switches between runtime modes.
   /// </summary>
   private void SwitchRuntimeMode()
   {
      Cursor = Cursors.Wait;
         
      // Only the file's existence matters; its content is never read.
      string path = $@"{Paths.Data}\CPUWorkload.conf";

      // Switch mode off
      if (File.Exists(path))
      {
         btnCPUOnly.Content = $"Exclusive CPU Compute";
         File.Delete(path);
      }
      // Switch mode to CPU only
      else
      {
         btnCPUOnly.Content = $"Including GPU Compute";
         File.WriteAllText(path, "This file only needs to exist on the machine");
      }

      // Starts app:Diagnostics.exe after the toggle; this window is not closed here.
      Process.Start(new ProcessStartInfo("app:Diagnostics.exe"));
      Cursor = null;
   }

   private void VerboseMode()
   {
      Cursor = Cursors.Wait;

      // Launches app:Diagnostics.exe through cmd's start command with the -vvv and --mode=normal
      // arguments.
      Process.Start(new ProcessStartInfo("cmd", "/c start \"Installer\" \"app:Diagnostics.exe\" -vvv --mode=normal\""));

      Cursor = null;
   }

   /// <summary>
   /// Starts the application in verbose mode.
   /// </summary>
   private void SwitchVerboseModeClick(object sender, RoutedEventArgs e)
   {
      VerboseMode();
   }
}
