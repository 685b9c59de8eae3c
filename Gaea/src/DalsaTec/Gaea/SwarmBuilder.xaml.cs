/*
 * Runs a Swarm batch build of the project at FilePath and shows its progress. On load it reopens
 * that project in the engine, fills the build settings area and sizes the progress bars from the
 * node catalog. Build_Click initializes compute, turns the form into a SwarmRequest and awaits
 * SwarmRunner.RunAsync, while the runner's progress events are posted to the UI thread to update
 * status, the log and the completed-node counts. A single CancellationTokenSource marks a build in
 * progress, and both Cancel and window closing check it. SwarmJob and SwarmQueueDocument hold
 * serializable job-queue data.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Dark.Net;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Swarm;
using Serilog;
using System.Text.Json.Serialization;
using System.Windows.Media.Animation;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalsaTec.Gaea.Areas;
using DalsaTec.Gaea.Controls;
using Size = System.Windows.Size;
using AppGlobals = DalsaTec.Gaea.O;

namespace DalsaTec.Gaea;

public partial class SwarmBuilder : Window
{
    
    
    public SwarmBuilder()
    {
        Dark.Net.DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
        InitializeComponent();
        var scale = User.Options.UiScale;
        UIScaler.ScaleX = scale;
        UIScaler.ScaleY = scale;
        // Scaling the window as well as the content keeps the scaled grid fitting: the XAML 900 by
        // 720 becomes 1350 by 1080 at a UI scale of 1.5.
        Width  *= scale;
        Height *= scale;
        // This sets a process-wide engine mode, and nothing in this window sets it back.
        EngineFacade.BuildMode = BuildMode.Swarm;
        Title = $"Gaea - Swarm Build Runner - {App.GaeaVersion}";
        _runner.ProgressChanged += Runner_ProgressChanged;
        _timer.Tick += (_, _) =>
        {
            // The "g" format drops the fraction-free zero day, so 65 seconds shows as 0:01:05.
            ElapsedText.Text = $"Elapsed: {_stopwatch.Elapsed:g}";
        };
        Loaded += SwarmBuilder_Loaded;
        Closing += SwarmBuilder_Closing;
    }

    /// <summary>
    /// Must be set before the window loads, because the Loaded handler opens this path.
    /// </summary>
    public string FilePath { get; set; }

    private readonly SwarmRunner _runner = new();
    private readonly Stopwatch _stopwatch = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Non-null exactly while a build is running; Closing and Cancel_Click treat it as the
    /// in-progress flag.
    /// </summary>
    private CancellationTokenSource? _buildCancellation;
    /// <summary>
    /// Closing during a build cancels it and keeps the window open, so the user must close again
    /// once Build_Click's finally block has cleared the token; an idle close only undoes the FPS
    /// throttling turned on in Loaded.
    /// </summary>
    private void SwarmBuilder_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_buildCancellation != null)
        {
            e.Cancel = true;
            _buildCancellation.Cancel();
            CancelButton.IsEnabled = false;
            StatusText.Text = "Cancelling...";
            return;
        }

        AppGlobals.Viewport?.DisableFpsThrottling();
    }

    private void SwarmBuilder_Loaded(object sender, RoutedEventArgs e)
    {
        // Engine resources are released before FilePath is reopened, and the settings area is
        // reloaded only afterwards so it reads the newly loaded project.
        EngineFacade.ReleaseResources();
        EngineFacade.OpenOrRestore(FilePath, false);
        BuildArea.Reload(false);
        PopulateValues();
        ReportCheckBox.IsEnabled = EngineFacade.IsFileLoaded();
        
        JobBuilderButton.Visibility = EngineFacade.IsFileLoaded() ? Visibility.Visible : Visibility.Collapsed;
        
        AppGlobals.Viewport?.EnableFpsThrottling();
        ActivityList.WriteLine("Gaea Build Swarm ready for execution.");
        SetBuildingState(false);
    }

    /// <summary>
    /// These maxima are only a starting point; UpdateTotalProgress recomputes both on every
    /// progress event.
    /// </summary>
    private void PopulateValues()
    {
        txtProjectFile.Text = EngineFacade.LoadedFilePath;
        var exportTotal = NodeQueries.SaveEnabledNodes.Length;
        ExportProgressBar.Maximum = exportTotal;
        var overallTotal = GraphNodes.Nodes.Count;
        OverallProgressBar.Maximum = overallTotal;
    }

    

    private async void Build_Click(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        
        ActivityList.Clear();
        StatusText.Text = "Initializing engine...";
        ActivityList.WriteLine("Loading engine...");
        
        // Engine initialization runs on a worker thread so the window keeps repainting; preferred
        // backends load only for a non-build client with at least one configured backend.
        await Task.Run(Sycl.Initialize);
        if (!ProjectSession.isHeadless && User.Current.Compute?.Backends != null &&
            User.Current.Compute?.Backends.Count > 0)
        {
            StatusText.Text = "Initializing hardware...";
            ActivityList.WriteLine("Loading user preferred devices...");
            Log.Information("Loading user preferred devices.");
            await SyclLoader.LoadBackendsAsync(User.Current.Compute.Backends);
            ActivityList.WriteLine("Preferred devices loaded.");
        }
        
        BuildNotifier.DevModeTile = DevTileTestMode.IsChecked();
        
        // The request is built after engine initialization, so an invalid seed returns with no
        // token created and Close still closes the window.
        if (!TryCreateRequest(out var request))
        {
            Mouse.OverrideCursor = null;
            return;
        }

        BuildNotifier.ResetSeed();
        SetBuildingState(building: true);
        CurrentProgressBar.Value = 0;
        OverallProgressBar.Value = 0;
        StatusText.Text = "Preparing...";

        _buildCancellation = new CancellationTokenSource();
        _stopwatch.Restart();
        _timer.Start();

        try
        {
            // The await resumes on the UI thread through WPF's synchronization context, so
            // controls are set directly here and in the handlers below.
            var result = await _runner.RunAsync(request, _buildCancellation.Token);
            if (_buildCancellation.IsCancellationRequested)
                StatusText.Text = result.Success ? "Build completed." : "Build cancelled.";
            else StatusText.Text = result.Message;
            if (result.Success)
            {
                CurrentProgressBar.Value = 100;
                OverallProgressBar.Value = OverallProgressBar.Maximum;
            }
            Mouse.OverrideCursor = null;
        }
        catch (OperationCanceledException) when (_buildCancellation.IsCancellationRequested)
        {
            Mouse.OverrideCursor = null;
            StatusText.Text = "Build cancelled.";
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            StatusText.Text = "Build failed.";
            ActivityList.WriteLine($"Error: {ex.Message}");
            Log.Error(ex, "Swarm build failed.");
        }
        finally
        {
            // This runs on success, cancel and failure alike, so the timer, cursor, token and
            // buttons always return to the idle state and the settings area is reloaded.
            _stopwatch.Stop();
            _timer.Stop();
            ElapsedText.Text = $"Elapsed: {_stopwatch.Elapsed:g}";
            Mouse.OverrideCursor = null;
            _buildCancellation.Dispose();
            _buildCancellation = null;
            BuildButton.IsEnabled = true;
            CancelButton.Content = "Close";
            CancelButton.IsEnabled = true;
            SetBuildingState(building: false);
            BuildArea.Reload(false);
            ActivityList.WriteLine("\n\n\nAll operations completed.");
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_buildCancellation == null)
        {
            Close();
            return;
        }

        _buildCancellation.Cancel();
        CancelButton.IsEnabled = false;
        StatusText.Text = "Cancelling...";
    }

    private void Runner_ProgressChanged(SwarmProgress progress)
    {
        // Progress may be raised off the UI thread; InvokeAsync queues the update without making
        // the runner wait for the UI.
        Dispatcher.InvokeAsync(() => ApplyProgress(progress));
    }

    private void ApplyProgress(SwarmProgress progress)
    {
        // Node progress messages replace the status line but are kept out of the activity log.
        if (!string.IsNullOrWhiteSpace(progress.Message))
        {
            StatusText.Text = progress.Message;

            if (progress.Kind != SwarmProgressKind.NodeProgress)
            {
                ActivityList.WriteLine(progress.Message);
            }
        }

        if (progress.Progress is { } value)
        {
            // Progress is a fraction, so 0.42 shows as 42, anything above 1 is clamped to 100, and
            // a null value leaves the bar unchanged.
            var percent = Math.Clamp(value * 100, 0, 100);
            CurrentProgressBar.Value = percent;
        }

        // Pull real counts each time we get an event
        UpdateTotalProgress();
    }

    /// <summary>
    /// Counts are taken fresh from the catalog on every event rather than accumulated, so with 3 of
    /// 5 outputs in Complete state the text reads "Exported 3 of 5" no matter how many events
    /// arrived.
    /// </summary>
    private void UpdateTotalProgress()
    {
        var exportsTotal   = NodeQueries.SaveEnabledNodes.Length;
        var exportsDone    = NodeQueries.SaveEnabledNodes.Count(x => x.State == NodeState.Complete);
        ExportProgressText.Text = $"Exported {exportsDone} of {exportsTotal}";
        ExportProgressBar.Value     = exportsDone;
        ExportProgressBar.Maximum   = exportsTotal;

        var overallTotal = GraphNodes.Nodes.Values.Count;
        var overallDone  = GraphNodes.Nodes.Values.Count(x => x.State == NodeState.Complete);
        OverallProgressText.Text = $"Building {overallDone} of {overallTotal}";
        OverallProgressBar.Value     = overallDone;
        OverallProgressBar.Maximum   = overallTotal;
    }


    private bool TryCreateRequest(out SwarmRequest? request)
    {
        request = null;
        var seed = 0;
        // An empty seed stays 0; text such as "12a" shows a message and returns false with request
        // left null.
        if (!string.IsNullOrWhiteSpace(SeedTextBox.Text) && !int.TryParse(SeedTextBox.Text, out seed))
        {
            MboxService.MBox(this, "Seed must be an integer.", "Gaea Build Swarm");
            return false;
        }

        var selectedItem = BuildArea.cboResolution.SelectedItem as ComboBoxItem;
        // The resolution comes from the selected item's Tag, so a Tag of "2048" gives 2048.
        var resolution = int.Parse(selectedItem.Tag.ToString());
        
        // Profile is null when no profile name is selected, and Region is null when the scope
        // combo is on its first entry or has no selection; the report goes to report.json under
        // the build path only when its checkbox is enabled and checked.
        request = new SwarmRequest
        {
            ProjectFile = EngineFacade.LoadedFilePath,
            BuildPath = BuildNotifier.BuildPath,
            VariablesFile = null,
            ReportPath = ReportCheckBox.IsEnabled && ReportCheckBox.IsChecked() ? Path.Combine(BuildNotifier.BuildPath, "report.json") : null,
            DetailedDiagnostics = DiagnosticsCheckBox.IsEnabled && ReportCheckBox.IsChecked() ? DiagnosticsCheckBox.IsChecked() : false,
            Profile = BuildArea.SelectedProfile == string.Empty ? null : BuildArea.GetSelectedProfile(),
            Region = BuildArea.cboScope.SelectedIndex < 1 ? null : (BuildArea.cboScope.SelectedItem as ComboBoxItem)?.Content.ToString(),
            Seed = seed,
            Resolution = resolution,
            IgnoreCache = IgnoreCacheCheckBox.IsChecked ?? false,
            BuildDefinition = EngineFacade.Settings
        };
        return true;
    }

    /// <summary>
    /// Cancel stays enabled in both states because it doubles as Close; Job Builder also needs a
    /// loaded file.
    /// </summary>
    private void SetBuildingState(bool building)
    {
        BuildButton.IsEnabled = !building;
        JobBuilderButton.IsEnabled = !building && EngineFacade.IsFileLoaded();
        CancelButton.IsEnabled = true;
        CancelButton.Content = building ? "Cancel" : "Close";
    }
    
    private void OpenFolder_OnClick(object sender, RoutedEventArgs e)
    {
        // An existing BuildNotifier.BuildPath is preferred, otherwise the destination resolved
        // from the build settings is used.
        var folder = Directory.Exists(BuildNotifier.BuildPath) ? BuildNotifier.BuildPath : BuildOrchestrator.ComputeOutputFolder();
        // Walks up to the nearest existing ancestor, so a missing C:\Builds\Proj\Run1 opens
        // C:\Builds\Proj; at a root GetDirectoryName returns null, which ends the loop.
        while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
        {
            var parent = Path.GetDirectoryName(folder);
            folder = parent;
        }
        // When no ancestor exists, the project's folder under Paths.Builds is used, or
        // Paths.Builds itself if that folder is missing too.
        if (string.IsNullOrEmpty(folder))
        {
            var projectFolder = Path.Combine( Paths.Builds, Path.GetFileNameWithoutExtension(EngineFacade.LoadedFilePath) );
            folder = Directory.Exists( projectFolder ) ? projectFolder : Paths.Builds;
        }

        // ArgumentList passes the folder as one argument, so paths with spaces reach Explorer
        // intact.
        var psi = new ProcessStartInfo("explorer.exe")
        {
            ArgumentList = { folder }
        };
        Process.Start(psi);
    }

    private void TxtPathPreview_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicking the path preview behaves exactly like the Open Folder button.
        OpenFolder_OnClick(sender, e);
    }

    private void BuildArea_OnSettingsSaved(object sender)
    {
        // Mirrors the settings area's path preview and refreshes the readout from its current plan
        // after every settings save.
        txtPathPreview?.Text = BuildArea?.txtPathPreview?.Text;
        BuildArea.UpdateReadout(readout, BuildArea.GetCurrentPlan());
    }

    private void JobBuilder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only a message is shown; no job is created or queued.
        MboxService.MBox(this, 
            "This feature will be available soon in a post-release update to Gaea 3.0.0.3000.\n\nThank you for your patience!", 
            "Gaea");
    }
    
    
}




/// <summary>
/// One queued build job as a JSON-serializable record; Status is excluded from serialization, so a
/// loaded job always starts as "Ready".
/// </summary>
public sealed class SwarmJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Filename { get; set; } = "";
    public string Operation { get; set; } = "Build";
    public string BuildPath { get; set; } = "";
    public string Profile { get; set; } = "";
    public string Region { get; set; } = "";
    public int Resolution { get; set; }
    public int Seed { get; set; }
    public string Vars { get; set; } = "";
    public string VariablePairs { get; set; } = "";
    public string VariablesFile { get; set; } = "";
    public string Report { get; set; } = "";
    public string Budget { get; set; } = "";
    public string Baseline { get; set; } = "";
    public string Current { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public int TargetNode { get; set; }
    public bool Silent { get; set; }
    public bool IgnoreCache { get; set; }
    public bool SafeMode { get; set; }
    public bool DetailedDiagnostics { get; set; }
    /// <summary>Seeds the batch queue expands this job into: Seed, Seed + SeedStep, … (MutationCount of them).</summary>
    public int MutationCount { get; set; }
    public int SeedStep { get; set; }
    /// <summary>Positive for a completed render kept in the queue as metadata rather than a build.</summary>
    public int RenderId { get; set; }
    public bool Torque { get; set; }
    
    [JsonIgnore] public string Status { get; set; } = "Ready";
    
    /// <summary>
    /// MemberwiseClone copies every property including Id, so a clone shares the original's Id
    /// until it is reassigned.
    /// </summary>
    public SwarmJob Clone() => (SwarmJob)MemberwiseClone();

    public static string Hash(string path)
    {
        // Hashes the file's bytes with SHA-256 and returns 64 uppercase hex characters;
        // File.OpenRead throws if the file is missing.
        using var fs  = File.OpenRead(path);
        var bytes = System.Security.Cryptography.SHA256.HashData(fs);
        return Convert.ToHexString(bytes);
    }
}

/// <summary>
/// Root of a saved job queue: SchemaVersion starts at 1, StopOnError defaults to true, and Jobs is
/// never null on a newly constructed document.
/// </summary>
public sealed class SwarmQueueDocument
{
    public int SchemaVersion { get; set; } = 1;
    public bool StopOnError { get; set; } = true;
    public List<SwarmJob> Jobs { get; set; } = new();
}

/// <summary>Copies queue jobs through JSON, so a copy shares nothing with its source and starts as "Ready".</summary>
internal static class SwarmJobSerializer
{
    public static SwarmJob Copy(SwarmJob job) => JsonSerializer.Deserialize<SwarmJob>(JsonSerializer.Serialize(job))!;
}

/// <summary>A hash of a job's settings that stays the same for the same settings.</summary>
internal static class Stable
{
    public static string Hash(SwarmJob job) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(job)));
}

/// <summary>The stored definition the queued jobs build: the open project file.</summary>
internal static class SwarmStorage
{
    public static string LoadDraft() => File.Exists(ProjectSession.Filename) ? File.ReadAllText(ProjectSession.Filename) : string.Empty;

    public static void SaveDraft() => O.Shell.SaveFile();
}

/// <summary>Recent Swarm jobs: the last saved draft is kept as swarm.json in the user data folder.</summary>
internal static class SwarmRecents
{
    public static string Remember(SwarmJob job)
    {
        var path = Paths.Fetch("swarm.json");
        File.WriteAllText(path, JsonSerializer.Serialize(job));
        return path;
    }
}
