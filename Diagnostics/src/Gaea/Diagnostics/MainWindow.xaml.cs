/*
 * Hosts the diagnostics window: it turns button clicks and command-line flags into long-running
 * collect, upload and benchmark operations, and handles the quick settings and launch actions.
 * Every long operation goes through Run, which owns the single CancellationTokenSource, the
 * elapsed-time stopwatch and the progress bar, and always calls Render afterward so the button
 * states follow IsBusy. Both services report through OnProgress and OnMessage, which marshal onto
 * the UI thread. A package from Collect is kept in the package field and later used by Submit,
 * which stores the receipt that turns the Submit button off.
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
using Serilog;

namespace Gaea.Diagnostics;

public partial class MainWindow : Window
{
    private readonly DiagnosticsService diagnostics = new();
    private readonly BenchmarkService benchmark = new();
    private readonly Stopwatch stopwatch = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Files named by "diagnostic:drop:" arguments that existed at load; they are passed to every
    /// collection.
    /// </summary>
    private readonly List<string> drop = [];
    private CancellationTokenSource? source;
    private DiagnosticsPackage? package;
    private OperationState state = OperationState.Idle;
    private string? receipt;
    private bool file;
    /// <summary>
    /// Set when a close is requested during an operation, so Run's finally block can close the
    /// window once the operation has ended.
    /// </summary>
    private bool quit;
    private bool verbose;
    /// <summary>
    /// The verbose flag, captured when the package was collected and passed to SubmitAsync, so a
    /// manual collection always submits with false.
    /// </summary>
    private bool automatic;
    /// <summary>
    /// A non-null source is the only busy marker; Run sets it and clears it in its finally block.
    /// </summary>
    private bool IsBusy => source is not null;

    public MainWindow()
    {
        InitializeComponent();
        diagnostics.ProgressChanged += OnProgress;
        diagnostics.MessageReceived += OnMessage;
        benchmark.ProgressChanged += OnProgress;
        benchmark.MessageReceived += OnMessage;
        timer.Tick += OnTick;
        Loaded += OnLoaded;
        Closing += OnClosing;
        Render();
        Gaea.Diagnostics.SYCL.Progress.ProgressUpdated += OnRendererProgress;
    }

    private void OnRendererProgress()
    {
        // Marshal to UI thread
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
        {
            operationProgress.Value = Math.Clamp(Gaea.Diagnostics.SYCL.Progress.SimpleProgress, 0, 100);
        }));
    }

    private void OnClosing(object? sender, CancelEventArgs args)
    {
        // The override below calls base.OnClosing, which raises this event after Cancel may
        // already be set, so the log is flushed only on a close that goes ahead.
        if (!args.Cancel) Serilog.Log.CloseAndFlush();
    }

    private void OnTick(object? sender, EventArgs args) => elapsedText.Text = stopwatch.Elapsed.ToString(@"hh\:mm\:ss");

    private void OnProgress(object? sender, OperationProgressEventArgs args)
    {
        UI(() =>
        {
            // Progress events that arrive after a cancel are dropped, so the "Cancelling..."
            // status is not overwritten.
            if (source?.IsCancellationRequested == true) return;
            statusText.Text = args.Stage;
            operationProgress.IsIndeterminate = !args.Percent.HasValue;
            operationProgress.Value = Math.Clamp(args.Percent ?? 0, 0, 100);
        });
    }

    private void OnMessage(object? sender, OperationMessageEventArgs args) => UI(() => Log(args.Message));

    private void UI(Action action)
    {
        // Invoke is synchronous, so a service thread waits until the UI has applied the update.
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.Invoke(action, DispatcherPriority.Background);
    }

    private void Log(string message) => terminal.WriteLine(message, false);

    private void SetState(OperationState value, string text)
    {
        state = value;
        statusText.Text = text;
        Render();
    }

    private void Render()
    {
        actions.IsEnabled = !IsBusy;
        // Because of short-circuit evaluation, source is dereferenced only when IsBusy shows it is
        // set; once cancel is requested the button stays disabled.
        cancelButton.IsEnabled = IsBusy && !source!.IsCancellationRequested;
        packageActions.Visibility = package is null ? Visibility.Collapsed : Visibility.Visible;
        packageActions.IsEnabled = !IsBusy;
        // Submit is enabled only for a package with no receipt yet; Collect clears the receipt, so
        // a new package can be submitted again.
        submitButton.IsEnabled = package is not null && string.IsNullOrEmpty(receipt);
    }

    private async Task<bool> Run(OperationState value, Func<CancellationToken, Task> operation)
    {
        // A second operation started while one runs returns false at once and touches no state.
        if (IsBusy) return false;
        source = new CancellationTokenSource();
        stopwatch.Restart();
        elapsedText.Text = "00:00:00";
        timer.Start();
        operationProgress.Value = 0;
        operationProgress.IsIndeterminate = true;
        SetState(value, value.ToString());
        var success = false;

        // Setting DebugMode afterward means this SYCL initialization is tried at most once across
        // runs; a failure is only logged.
        if (!App.DebugMode)
        {
            try
            {
                Sycl.Initialize();
            }
            catch (Exception error)
            {
                Serilog.Log.Error(error, "SYCL.Initialize()");
            }

            App.DebugMode = true;
        }

        try
        {
            await operation(source.Token);
            success = true;
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested)
        {
            Log("Cancelled.");
            SetState(OperationState.Cancelled, "Cancelled");
        }
        catch (Exception error)
        {
            Serilog.Log.Error(error, "Operation failed");
            Log("Operation failed: " + error.Message);
            if (package is not null) Log("Archive is still available at " + package.ArchivePath);
            SetState(OperationState.Failed, "Failed");
        }
        finally
        {
            timer.Stop();
            stopwatch.Stop();
            elapsedText.Text = stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
            operationProgress.IsIndeterminate = false;
            // Clearing source ends the busy state, so the Close below goes through OnClosing
            // without being cancelled again.
            source.Dispose();
            source = null;
            Render();
            if (quit) Close();
        }

        return success;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A close during an operation is deferred: it is cancelled, the operation is asked to
        // stop, and Run closes the window when it finishes.
        if (IsBusy)
        {
            e.Cancel = true;
            quit = true;
            Button_Click_1(this, new RoutedEventArgs());
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unhook
        timer.Stop();
        diagnostics.ProgressChanged -= OnProgress;
        diagnostics.MessageReceived -= OnMessage;
        benchmark.ProgressChanged -= OnProgress;
        benchmark.MessageReceived -= OnMessage;
        Gaea.Diagnostics.SYCL.Progress.ProgressUpdated -= OnRendererProgress;
        base.OnClosed(e);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Guards against a second Loaded event, which would set up the logger and parse the
        // arguments again.
        if (file) return;

        // One log file per day name; the limit is 1024^3 = 1,073,741,824 bytes, and with
        // rollOnFileSizeLimit false Serilog stops writing to the file at that size instead of
        // starting a new one. shared lets several processes write to the same file.
        Serilog.Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.File(
            Path.Combine(Paths.Logs, $"Diagnostics-{DateTime.Now:MM-dd-yy}.log"),
            restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
            rollingInterval: Serilog.RollingInterval.Infinite,
            fileSizeLimitBytes: 1024*1024*1024,
            retainedFileCountLimit: 31,
            shared: true,
            rollOnFileSizeLimit: false
        ).CreateLogger();
        file = true;
        Log("SYCL 3.0.0");
        Serilog.Log.Information("=== Armory Diagnostics Application ===");

        try
        {
            Sycl.Initialize();
        }
        catch (Exception error)
        {
            Serilog.Log.Error(error, "SYCL.Initialize()");
        }

        if (File.Exists(Paths.Data + "Cpu")) btnCPUOnly.Content = "Disable CPU Optimized Mode";

        var parameters = Environment.GetCommandLineArgs();
        // An argument such as "diagnostic:drop:C:\x.log" gives "C:\x.log"; paths that don't exist
        // are skipped silently.
        foreach (var parameter in parameters.Where(arg => arg.StartsWith("diagnostic:drop:", StringComparison.OrdinalIgnoreCase)))
        {
            var path = parameter["diagnostic:drop:".Length..];
            if (File.Exists(path)) drop.Add(path);
        }

        var cpu = parameters.Contains("--cpu", StringComparer.OrdinalIgnoreCase);
        // --cpu implies the verbose path, and that path returns before --benchmark is checked, so
        // the two flags don't combine.
        verbose = cpu || parameters.Contains("--verbose", StringComparer.OrdinalIgnoreCase);
        if (verbose)
        {
            if (cpu)
            {
                ShowInTaskbar = false;
                Hide();
            }

            // Headless flow: collect, then upload in the same operation, so a failed collection
            // skips the upload. With --cpu the window stays hidden, the receipt is written to
            // Receipt.txt and the exit code is 0 on success or 5 otherwise. --verbose alone leaves
            // the window open.
            var runCpu = await Run(OperationState.Collecting, async token =>
            {
                await Collect(token);
                SetState(OperationState.Uploading, "Uploading results");
                await Submit(token);
                if (cpu)
                {
                    Directory.CreateDirectory(Paths.Local);
                    await File.WriteAllTextAsync(Path.Combine(Paths.Local, "Receipt.txt"), receipt, token);
                }
            });
            if (cpu) Application.Current.Shutdown(runCpu ? 0 : 5);
            return;
        }

        if (!parameters.Contains("--benchmark", StringComparer.OrdinalIgnoreCase)) return;
        // --benchmark always runs 60 seconds with cpu set to true and then exits with 0 or 5.
        var runBenchmark = await Run(60, true);
        Application.Current.Shutdown(runBenchmark ? 0 : 5);
    }

    private async Task<bool> Run(int seconds, bool cpu) => await Run(OperationState.Benchmarking, async token =>
    {
        await benchmark.RunAsync(seconds, cpu, token);
        // Keeps Ready after a benchmark when a package from an earlier collection is still
        // waiting.
        SetState(package is null ? OperationState.Idle : OperationState.Ready, "Benchmark complete");
    });

    private async void Collect(object sender, RoutedEventArgs e)
    {
        // A manual collection clears verbose, so its package submits with automatic false.
        verbose = false;
        _ = await Run(OperationState.Collecting, Collect);
    }

    private async Task Collect(CancellationToken token)
    {
        package = await diagnostics.CollectAsync(drop, token);
        automatic = verbose;
        receipt = null;
        receiptPanel.Visibility = Visibility.Collapsed;
        receiptText.Text = "";
        // Bytes become MB with two decimals, e.g. 5,242,880 bytes gives "5.00 MB".
        Log("Created " + (package.Bytes / 1024.0 / 1024.0).ToString("0.00") + " MB package at " + package.ArchivePath);
        foreach (var warning in package.Warnings) Log("Warning: " + warning);
        SetState(OperationState.Ready, "Ready to submit");
    }

    private async void Benchmark_Click(object sender, RoutedEventArgs args)
    {
        // Indexes follow the combo items' order, e.g. the third item (index 2) gives 120 seconds.
        int[] seconds = [20, 60, 120, 180];
        await Run(seconds[benchmarkPreset.SelectedIndex], false);
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        _ = await Run(OperationState.Uploading, Submit);
    }

    private async Task Submit(CancellationToken token)
    {
        // package is set here because the Submit button is enabled only with a package and the
        // headless flow calls Collect first.
        var result = await diagnostics.SubmitAsync(package!, automatic, token);
        receipt = result.ReceiptCode;
        receiptText.Text = receipt;
        receiptPanel.Visibility = Visibility.Visible;
        Log("Receipt " + receipt);
        Log("Diagnostic files uploaded. Save this receipt.");
        SetState(OperationState.Submitted, "Submitted");
    }

    private void Button_Click_1(object sender, RoutedEventArgs e)
    {
        // Only requests cancellation; Run does the cleanup when the operation observes the token.
        // Render then disables Cancel because cancellation is now requested.
        source?.Cancel();
        statusText.Text = "Cancelling...";
        Render();
    }

    private void CopyPath_Click(object sender, RoutedEventArgs e) => Show(false);

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => Show(true);

    private void Show(bool select)
    {
        if (package is null) return;
        try
        {
            // With select, Explorer opens the containing folder with the archive highlighted;
            // without it, the archive itself is opened. The path is quoted so spaces survive.
            Process.Start(new ProcessStartInfo("explorer.exe", (select ? "/select," : "") + $"\"{package.ArchivePath}\"") { UseShellExecute = true });
        }
        catch (Exception error)
        {
            Log("Could not open Windows Explorer: " + error.Message);
        }
    }

    private void CopyReceipt_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(receiptText.Text);
        }
        catch (Exception error)
        {
            Log("Could not copy receipt: " + error.Message);
        }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Deletes recursively, then checks again and lists any top-level files still present
            // after the delete.
            if (Directory.Exists(App.SettingsFolder))
            {
                Directory.Delete(App.SettingsFolder, true);
                Log("Deleted " + App.SettingsFolder + " by creating a second directory");
                if (Directory.Exists(App.SettingsFolder))
                {
                    foreach (var file in Directory.EnumerateFiles(App.SettingsFolder)) Log("Still exists: " + file);
                }
            }
        }
        catch (Exception error)
        {
            Log("Could not delete Diagnostics folder: " + error.Message);
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        Cursor = Cursors.Wait;
        var folder = Paths.Settings;
        var zip = Paths.Data + "Settings-Archived-" + DateTime.Now.ToString("MM-dd-yy-HHmmss") + ".zip";
        try
        {
            // The archive holds the folder's contents without the folder itself, and the delete
            // runs only after the zip succeeds. If zipping fails, the settings are left alone and
            // only the error is shown.
            ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.SmallestSize, false);
            Directory.Delete(folder, true);
            var message = new StringBuilder();
            message.AppendLine("Your settings folder has been created and re-stocked with defaults.");
            message.AppendLine("Previous settings (before this button click) are stored in " + zip);
            MessageBox.Show(message.ToString(), "Settings Folder Cleared", MessageBoxButton.OK);
        }
        catch (Exception error)
        {
            Cursor = null;
            MessageBox.Show("Failed to clear settings: " + error.Message + "\nLocation: " + Paths.Settings, "Settings Folder Failure");
        }

        Cursor = null;
    }

    private void Cpu_Click(object sender, RoutedEventArgs e)
    {
        ToggleCpu();
    }

    private void ToggleCpu()
    {
        // The existence of this empty marker file is the whole CPU mode setting; OnLoaded reads it
        // to choose the button text.
        var path = Paths.Data + "Cpu";
        Cursor = Cursors.Wait;
        if (File.Exists(path))
        {
            btnCPUOnly.Content = "Enable CPU Only Mode";
            File.Delete(path);
        }
        else
        {
            btnCPUOnly.Content = "Disable CPU Optimized Mode";
            File.WriteAllText(path, "");
        }

        // Launches Diagnostics.exe after the marker changes, so the new instance starts in the new
        // mode.
        Process.Start(new ProcessStartInfo("Diagnostics.exe"));
        Cursor = null;
    }

    private void Verbose()
    {
        Cursor = Cursors.Wait;
        // Starts Diagnostics.exe with -v; nothing in this window changes state.
        Process.Start(new ProcessStartInfo("Diagnostics.exe", "-v"));
        Cursor = null;
    }

    private void Verbose_Click(object sender, RoutedEventArgs e)
    {
        Verbose();
    }
}
