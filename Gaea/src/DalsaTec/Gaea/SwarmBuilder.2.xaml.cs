/*
 * A WPF window loads a project file, turns the choices in its controls into a swarm build request
 * and runs that request through a runner, showing status, progress and elapsed time. Loaded loads
 * the project and sets the progress bar maximums. Build_Click checks the request, creates the
 * cancellation source and awaits the runner. The runner's progress events are passed to the
 * dispatcher and update the status text, the activity list and the bars. FilePath must be set
 * before the window loads, because Loaded passes it to Project.Load.
 */
using Dark.Net;
using Gaea.GaeaBuildService;
using Microsoft.Win32;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Swarm;
using Serilog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WPF = DalsaTec.Gaea.Controls.WPF;

namespace DalsaTec.Gaea;

public partial class SwarmBuilder
{
	private readonly SwarmRunner _runner = new();
	private readonly Stopwatch _stopwatch = new();
	private readonly DispatcherTimer _timer;
	/// <summary>
	/// Non-null only while Build_Click awaits the runner, so the closing handler and Cancel_Click
	/// use it as the "build running" flag.
	/// </summary>
	private CancellationTokenSource? _buildCancellation;

	public string FilePath { get; set; }

	public SwarmBuilder()
	{
		DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
		InitializeComponent();

		// The scale is applied to both the scaler and the window size, so a scale of 1.5 turns an
		// 800-wide window into 1200.
		var s = User.Options.UiScale;

		UIScaler.ScaleX = s;
		UIScaler.ScaleY = s;
		Width *= s;
		Height *= s;

		App.ActiveProject.Mode = BuildMode.Full;

		Title = $"Gaea - Swarm Build Runner - {App.ActiveProject.Name}";

		_runner.ProgressChanged += Runner_ProgressChanged;

		_timer = new DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(1),
		};
		// Each tick only redraws the text; the stopwatch keeps the time, so the finally block of
		// Build_Click writes the final value once more.
		_timer.Tick += (_, _) => ElapsedText.Text = $"Elapsed: {_stopwatch.Elapsed:g}";

		Loaded += SwarmBuilder_Loaded;
		Closing += SwarmBuilder_Closing;
	}

	private void SwarmBuilder_Closing(object sender, CancelEventArgs e)
	{
		// While a build runs, closing is refused and becomes a cancel request; the user closes
		// again after Build_Click clears the field.
		if (_buildCancellation != null)
		{
			e.Cancel = true;
			_buildCancellation.Cancel();
			CancelButton.IsEnabled = false;
			StatusText.Text = "Cancelling...";
			return;
		}

		// Throttling turned on in Loaded is turned off only when the window really closes.
		O.Viewport?.DisableFpsThrottling();
	}

	private void SwarmBuilder_Loaded(object sender, RoutedEventArgs e)
	{
		Downloads.CleanUpTemp();
		Project.Load(FilePath, false);
		BuildArea.Reload(false);
		PopulateValues();
		O.Viewport?.EnableFpsThrottling();
		ActivityList.WriteLine("Gaea Build Swarm ready for execution.");
		SetBuildingState(false);
	}

	private void PopulateValues()
	{
		txtProjectFile.Text = App.ActiveProject.ProjectPath;

		// The export bar counts top-level subgraph children and the overall bar counts every node
		// in the map; UpdateTotalProgress recomputes both maximums on each progress event.
		int total = App.ActiveProject.Root.Subgraph.Children.Length;
		ExportProgressBar.Maximum = total;

		int nodes = App.ActiveProject.Root.NodesMap.Count;
		OverallProgressBar.Maximum = nodes;
	}

	private async void Build_Click(object sender, RoutedEventArgs e)
	{
		ActivityList.Clear();
		Log.Information("Loading project: {0} (MD5: {1})", App.ActiveProject.ProjectPath, App.ActiveProject.MD5);
		Sycl.Initialize();
		// Preferred backends load only when the app is not yet initiated and the user has at least
		// one backend.
		if (!App.Initiated && User.Options.Compute?.Backends is { Count: > 0 })
		{
			StatusText.Text = "Initializing hardware...";
			ActivityList.WriteLine("Loading user preferred devices...");
			Log.Information("Loading user preferred devices.");
			await SyclLoader.LoadBackendsAsync(User.Options.Compute.Backends);
		}

		Downloads.IgnoreCache = WPF.IsChecked(DevTileTestMode);

		// An invalid seed returns here before any button, bar or timer state changes.
		if (!TryCreateRequest(out var request))
			return;

		Downloads.CleanUpTemp();
		SetBuildingState(true);
		CurrentProgressBar.Value = 0;
		OverallProgressBar.Value = 0;
		StatusText.Text = "Preparing...";

		_buildCancellation = new CancellationTokenSource();
		_stopwatch.Restart();
		_timer.Start();

		try
		{
			var result = await _runner.RunAsync(request, _buildCancellation.Token);
			// After a cancel request the runner's message is replaced, though a result that still
			// succeeded is reported as completed.
			if (_buildCancellation.IsCancellationRequested)
				StatusText.Text = result.Success ? "Build completed." : "Build cancelled.";
			else
				StatusText.Text = result.Message;

			if (result.Success)
			{
				CurrentProgressBar.Value = 100;
				OverallProgressBar.Value = OverallProgressBar.Maximum;
			}
		}
		catch (OperationCanceledException) when (_buildCancellation.IsCancellationRequested)
		{
			// Only cancellation by this window's token ends up here; any other exception goes to
			// the general handler below.
			StatusText.Text = "Build cancelled.";
		}
		catch (Exception ex)
		{
			StatusText.Text = "Build failed.";
			ActivityList.WriteLine($"Error: {ex.Message}");
			Log.Error(ex, "Swarm build failed.");
		}
		finally
		{
			_stopwatch.Stop();
			_timer.Stop();
			ElapsedText.Text = $"Elapsed: {_stopwatch.Elapsed:g}";
			// Setting the field to null lets later close requests go through instead of being
			// turned into cancels.
			_buildCancellation.Dispose();
			_buildCancellation = null;
			BuildButton.IsEnabled = true;
			CancelButton.Content = "Close";
			CancelButton.IsEnabled = true;

			SetBuildingState(false);
			BuildArea.Reload(false);
			ActivityList.WriteLine($"\n\n\nAll operations completed.");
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
		// InvokeAsync queues the update on the window's dispatcher, so the controls are touched on
		// their own thread and the runner does not wait for it.
		Dispatcher.InvokeAsync(() => ApplyProgress(progress));
	}

	private void ApplyProgress(SwarmProgress progress)
	{
		if (!string.IsNullOrWhiteSpace(progress.Message))
		{
			StatusText.Text = progress.Message;
			// Completed messages update the status line but are not added to the activity list.
			if (progress.Kind != SwarmProgressKind.Completed)
				ActivityList.WriteLine(progress.Message);
		}

		if (progress.Progress.HasValue)
		{
			// Progress is a fraction scaled to a percentage and clamped, so 0.42 gives 42, 1.3
			// gives 100 and -0.1 gives 0.
			double value = Math.Clamp(progress.Progress.Value * 100.0, 0, 100);
			CurrentProgressBar.Value = (float)value;
		}

		UpdateTotalProgress();
	}

	private void UpdateTotalProgress()
	{
		int exportTotal = App.ActiveProject.Root.Subgraph.Children.Length;
		// Counts are taken fresh from node states, so with 3 of 5 children completed the text
		// reads "Exported 3 of 5".
		int exportCompleted =
			App.ActiveProject.Root.Subgraph.Children.Count(x => x.State == NodeState.Completed);

		ExportProgressText.Text = $"Exported {exportCompleted} of {exportTotal}";
		ExportProgressBar.Value = exportCompleted;
		ExportProgressBar.Maximum = exportTotal;

		int total = App.ActiveProject.Root.NodesMap.Values.Count;
		int completed = App.ActiveProject.Root.NodesMap.Values.Count(x => x.State == NodeState.Completed);

		OverallProgressText.Text = $"Building {completed} of {total}";
		OverallProgressBar.Value = completed;
		OverallProgressBar.Maximum = total;
	}

	private bool TryCreateRequest(out SwarmRequest request)
	{
		request = null;

		int seed = 0;
		// A blank seed stays 0, "42" becomes 42, and non-numeric text shows a message and stops
		// the build.
		if (!string.IsNullOrWhiteSpace(SeedTextBox.Text) && !int.TryParse(SeedTextBox.Text, out seed))
		{
			MboxService.MBox(this, "Seed must be an integer.", "Gaea Build Swarm", MessageBoxButton.OK,
				QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
			return false;
		}

		// The resolution comes from the Tag of the selected item, so a Tag of "2048" gives 2048.
		int resolution = int.Parse((BuildArea.cboResolution.SelectedItem as ComboBoxItem).Tag.ToString());

		// Profile is null when no profile name is selected, and Region is null when the first
		// scope entry is chosen; otherwise the item's text is used.
		request = new SwarmRequest
		{
			ProjectFile = App.ActiveProject.ProjectPath,
			BuildPath = Paths.Builds,
			VariablesFile = null,
			Profile = BuildArea.SelectedProfile == string.Empty ? null : BuildArea.GetSelectedProfile(),
			Region = BuildArea.cboScope.SelectedIndex < 1
				? null
				: (BuildArea.cboScope.SelectedItem as ComboBoxItem)?.Content.ToString(),
			Seed = seed,
			Resolution = resolution,
			IgnoreCache = IgnoreCacheCheckBox.IsChecked == true,
			BuildDefinition = App.ActiveProject,
		};

		return true;
	}

	private void SetBuildingState(bool building)
	{
		BuildButton.IsEnabled = !building;
		// The cancel button stays enabled in both states; only its label changes, to match the two
		// paths in Cancel_Click.
		CancelButton.IsEnabled = true;
		CancelButton.Content = building ? "Cancel" : "Close";
	}

	private void OpenFolder_OnClick(object sender, RoutedEventArgs e)
	{
		var options = new ConfigurationOptions
		{
			ProjectExportDestination = App.ActiveProject.Output.Destination,
			ReplaceFileNameToken = App.PreviewPath,
			ProjectFile = App.ActiveProject.ProjectPath,
			ProjectExportSubfolder = App.ActiveProject.Output.Subfolder,
			ProjectName = App.ActiveProject.Name,
			Scope = App.ActiveProject.Scope.Portion
		};

		string destination = new PathResolution(options).ResolveAbsoluteExportDestination();

		// Walks up to the nearest folder that exists, so a missing C:\Out\Proj\Run becomes
		// C:\Out\Proj, then C:\Out if needed.
		while (!string.IsNullOrEmpty(destination) &&
		       !Directory.Exists(destination))
			destination = Path.GetDirectoryName(destination);

		if (string.IsNullOrEmpty(destination))
		{
			// If no part of the path exists, the project's folder under the builds path is used
			// when present, else the builds root.
			string builds = Path.Combine(Paths.Builds, App.ActiveProject.ProjectPath.TrimFileName());
			destination = Directory.Exists(builds) ? builds : Paths.Builds;
		}

		Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { destination } });
	}

	private void TxtPathPreview_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		OpenFolder_OnClick(sender, e);
	}

	private void BuildArea_OnSettingsSaved(object sender)
	{
		// After settings are saved, the preview path is copied from BuildArea and the readout is
		// redrawn for the current plan.
		txtPathPreview?.Text = BuildArea?.txtPathPreview?.Text;
		BuildArea.UpdateReadout(readout, BuildArea.GetCurrentPlan());
	}
}
