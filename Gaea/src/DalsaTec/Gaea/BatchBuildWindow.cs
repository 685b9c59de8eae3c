/*
 * Hosts an editable queue of Swarm build jobs and runs it. Every edit goes through Snapshot, which
 * refuses to build a job while any control shows a validation error. Guard turns each thrown
 * exception into status text, so a failed action only reports a message. A draft is acknowledged
 * when it is saved or confirmed, and the warning appears only after that if the draft hash or the
 * stored definition has changed. Run_Click starts one child process per job in order; _cancel is
 * set only while it runs, and that blocks both a second run and closing the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dark.Net;
using Microsoft.Win32;
using DalsaTec.Gaea.Swarm;

namespace DalsaTec.Gaea;

public partial class BatchBuildWindow : Window
{
	/// <summary>
	/// Rows bound to the queue list; every run, export and save works from this collection.
	/// </summary>
	private readonly ObservableCollection<SwarmJob> _jobs = [];
	/// <summary>
	/// Job handed in by the caller; when set, it replaces a fresh default draft once the window has
	/// loaded.
	/// </summary>
	private readonly SwarmJob? _initial;
	/// <summary>
	/// Most recent editor snapshot; Jobs() puts it in front of the queue when no row is selected.
	/// </summary>
	private SwarmJob _draft = new();
	/// <summary>
	/// Non-null only while Run_Click executes, so it doubles as the is-running flag for Run_Click
	/// and the Closing handler.
	/// </summary>
	private CancellationTokenSource? _cancel;
	/// <summary>
	/// Set by Acknowledge and cleared by NewDraft; until it is set, RefreshWarning keeps the
	/// warning hidden.
	/// </summary>
	private bool _acknowledged;
	private string? _ackHash, _ackDefinition;

	/// <summary>
	/// Read case-insensitively and written indented; used by both Save Queue and Open Queue.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true,
		WriteIndented = true
	};

	/// <summary>
	/// Used to spawn each queued job as its own child process: the Swarm command line beside Gaea.
	/// </summary>
	private static string Exe => Path.Combine(Paths.Root, "Gaea.Swarm.exe");

	public BatchBuildWindow() : this(null)
	{
	}

	public BatchBuildWindow(SwarmJob? initial)
	{
		_initial = initial;
		InitializeComponent();
		DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
		// Setup waits for Loaded so the named controls exist; Guard shows a failure, such as a
		// missing profiles file, in Status instead of throwing.
		Loaded += (_, _) => Guard(() =>
		{
			Profiles.ItemsSource = ProfileNames();
			if (Profiles.Items.Count > 0)
			{
				Profiles.SelectedIndex = 0;
			}

			if (_initial is null)
			{
				NewDraft();
			}
			else
			{
				SetDraft(_initial);
			}

			// The queue is bound last, after the first draft has been loaded into the editor.
			Queue.ItemsSource = _jobs;
		});
		// Closing is refused while a run is active, since the loop still needs the window's
		// controls.
		Closing += (_, e) =>
		{
			if (_cancel is not null)
			{
				e.Cancel = true;
				System.Windows.MessageBox.Show(this, "Wait for the queue to finish or press Cancel Queue before closing.", "Queue Running");
			}
		};
	}

	/// <summary>
	/// Lines are trimmed, de-duplicated and sorted ignoring case, so "Alpine" and " alpine" give
	/// one entry; blank lines collapse to a single empty name.
	/// </summary>
	private static string[] ProfileNames()
	{
		var raw = File.ReadAllLines(Paths.Fetch("mutateprofiles.txt"));
		return raw.Select(line => line.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(line => line, StringComparer.OrdinalIgnoreCase).ToArray();
	}

	private void Guard(Action action)
	{
		try
		{
			action();
		}
		catch (Exception error)
		{
			Status.Text = error.Message;
		}
	}

	private static string DefinitionSnapshot() => SwarmStorage.LoadDraft();

	private void RefreshWarning()
	{
		_draft = Snapshot();
		var current = DefinitionSnapshot();
		// Visible only after an acknowledgment, and then only when the current draft hash or the
		// current stored definition differs from the values recorded at that time.
		Warning.Visibility = _acknowledged && (_ackHash != Stable.Hash(_draft) || !string.Equals(_ackDefinition, current, StringComparison.Ordinal)) ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// Records the current draft hash and stored definition as the baseline that RefreshWarning
	/// compares against.
	/// </summary>
	private void Acknowledge()
	{
		_draft = Snapshot();
		_acknowledged = true;
		_ackHash = Stable.Hash(_draft);
		_ackDefinition = DefinitionSnapshot();
		RefreshWarning();
	}

	private void Saved_Click(object sender, RoutedEventArgs e) => Guard(Acknowledge);

	private void SaveProject_Click(object sender, RoutedEventArgs e) => Guard(() =>
	{
		var draft = Snapshot();
		// Remember supplies the path shown in the status; the draft is stored next, so Acknowledge
		// reads the just-saved definition.
		var path = SwarmRecents.Remember(draft);
		SwarmStorage.SaveDraft();
		Acknowledge();
		Status.Text = "Saved " + Path.GetFileName(path);
	});

	private void NewDraft()
	{
		// A fresh draft is never acknowledged, so no warning shows for it.
		_acknowledged = false;
		SetDraft(new SwarmJob
		{
			Filename = ProjectSession.Filename ?? string.Empty,
			Seed = 0,
			MutationCount = 0,
			SeedStep = 1
		});
	}

	private void SetDraft(SwarmJob j)
	{
		_draft = j;
		// The editor is loaded first because RefreshWarning and RefreshPreview both rebuild _draft
		// from the editor.
		SwarmControl.Load(j);
		RefreshWarning();
		RefreshPreview();
	}

	private void New_Click(object s, RoutedEventArgs e) => Guard(NewDraft);

	private void EditorChanged(object s, RoutedEventArgs e) => Guard(() =>
	{
		RefreshWarning();
		RefreshPreview();
	});

	private void RefreshPreview()
	{
		_draft = Snapshot();
		Preview.Text = SwarmCommandFormatter.Display(_draft);
	}

	/// <summary>
	/// Walks the visual tree depth-first and stops at the first element flagged by WPF validation.
	/// </summary>
	private static bool HasErrors(DependencyObject root)
	{
		if (Validation.GetHasError(root))
		{
			return true;
		}

		return (from i in Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(root))
						select VisualTreeHelper.GetChild(root, i))
				.Any(HasErrors);
	}

	private SwarmJob Snapshot()
	{
		if (HasErrors(this))
		{
			throw new InvalidOperationException("Correct the highlighted Swarm option before continuing.");
		}

		return SwarmControl.Build();
	}

	private void Add_Click(object s, RoutedEventArgs e) => Guard(() =>
	{
		var draft = Snapshot();
		// A copy is queued so that later editor changes do not alter the row.
		var j = SwarmJobSerializer.Copy(draft);
		var arguments = SwarmCommandFormatter.Arguments(j);
		// No arguments means the job has no input file, so nothing is queued.
		if (!arguments.Any())
		{
			throw new InvalidOperationException("Job must have an input file.");
		}

		_jobs.Add(j);
		Queue.SelectedItem = j;
		RefreshPreview();
		Status.Text = j.RenderId > 0
				? "Added completed render; no on-demand swarm rebuild is required."
				: $"Added queued build with {arguments.Count} native Swarm arguments.";
	});

	private void Update_Click(object s, RoutedEventArgs e) => Guard(() =>
	{
		if (Queue.SelectedItem is not SwarmJob oldJob)
		{
			throw new InvalidOperationException("Select a queued job to update.");
		}

		var draft = Snapshot();
		var j = SwarmJobSerializer.Copy(draft);
		// The row keeps its run status; putting the new copy at the same index keeps the queue
		// order.
		j.Status = oldJob.Status;
		var i = _jobs.IndexOf(oldJob);
		if (i < 0)
		{
			throw new InvalidOperationException("The selected queue job no longer exists.");
		}

		_jobs[i] = j;
		// Selecting the row raises Queue_SelectionChanged, which loads a copy of it back into the
		// editor.
		Queue.SelectedItem = j;
		RefreshPreview();
		Status.Text = j.RenderId > 0 ? "Updated completed render." : "Updated queued build.";
	});

	private void Queue_SelectionChanged(object s, SelectionChangedEventArgs e) => Guard(() =>
	{
		if (Queue.SelectedItem is SwarmJob j)
		{
			SetDraft(SwarmJobSerializer.Copy(j));
			Status.Text = $"Loaded {(j.RenderId > 0 ? "completed render" : "queued build")}; update or duplicate it as needed.";
		}
	});

	private void AllProfiles_Click(object s, RoutedEventArgs e) => Guard(() =>
	{
		// Compares the raw text box, so a count typed as "00" passes this check.
		if (MutationCount.Text == "0")
		{
			System.Windows.MessageBox.Show(this, "All Mutation Profiles are quantity-aware, exactly like Gaea's Start, Profiles, Now action. Set Mutations Count first; do not put just 1 there for a full sweep.", "All Mutation Profiles", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}

		if (System.Windows.MessageBox.Show(this, "Expand all mutation profiles into one ordered build per profile?\r\n\r\nThe mutation seed increments by Seed Step after every job. Input rendering is sequential, so Swarm can reuse one input file across profiles.", "Expand Mutation Profiles", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
		{
			Expand(true, true);
			Acknowledge();
			Status.Text = "Expanded profiles, including the existing mutation count and seed progression.";
		}
	});

	private void Mutations_Click(object s, RoutedEventArgs e) => Guard(() =>
	{
		if (System.Windows.MessageBox.Show(this, "Expand selected profiles by Mutations Count into ordered builds with seed, seed + step, seed + (2 * step), and so on. Seed Step defaults to 1; set it to any other value when needed.", "Expand Mutation Seeds", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
		{
			return;
		}

		Expand(true, false);
		Acknowledge();
		Status.Text = "Expanded selected profiles by mutation count.";
	});

	/// <summary>
	/// Builds the cross product of profiles and seeds, profile-major, and replaces the whole queue
	/// with it. For example, StartSeed 10, SeedStep 2 and MutationCount 3 give seeds 10, 12 and 14,
	/// and four profiles give twelve jobs. Each copy has MutationCount and SeedStep zeroed, so it
	/// runs as one fixed build.
	/// </summary>
	private void Expand(bool mutations, bool allProfiles)
	{
		var basis = Snapshot();
		var bases = new[] { basis };
		IEnumerable<string?> profiles = allProfiles ? ProfileNames() : [basis.Profile];
		// A count of zero or less still yields the start seed alone.
		var mutationSeeds = mutations ? Enumerable.Range(0, basis.MutationCount <= 0 ? 1 : basis.MutationCount).Select(i => basis.Seed + (basis.SeedStep * i)).ToArray() : [basis.Seed];
		var expanded = from bj in bases
						from p in profiles
						from seed in mutationSeeds
						select Fixed(SwarmJobSerializer.Copy(bj), string.IsNullOrWhiteSpace(p) ? bj.Profile : p, seed);

		var list = expanded.ToArray();
		if (list.Length == 0)
		{
			throw new InvalidOperationException("No profile/seed combinations were produced.");
		}

		_jobs.Clear();
		foreach (var j in list)
		{
			_jobs.Add(j);
		}

		RefreshPreview();
		Status.Text = $"Expanded into {list.Length} ordered builds.";

		// Each copy runs as one fixed build with its own profile and seed.
		static SwarmJob Fixed(SwarmJob c, string? profile, int seed)
		{
			c.Profile = profile ?? string.Empty;
			c.Seed = seed;
			c.MutationCount = 0;
			c.SeedStep = 0;
			return c;
		}
	}

	private void Up_Click(object s, RoutedEventArgs e) => Guard(() => Move(-1));

	private void Down_Click(object s, RoutedEventArgs e) => Guard(() => Move(1));

	private void Move(int delta)
	{
		if (Queue.SelectedItem is not SwarmJob j)
		{
			return;
		}

		var i = _jobs.IndexOf(j);
		var n = i + delta;
		// Moves off either end are ignored; for example, Up on index 0 gives n = -1 and returns.
		if (i < 0 || n < 0 || n >= _jobs.Count)
		{
			return;
		}

		_jobs.RemoveAt(i);
		_jobs.Insert(n, j);
		Queue.SelectedItem = j;
	}

	private void Duplicate_Click(object s, RoutedEventArgs e) => Guard(() =>
	{
		if (Queue.SelectedItem is not SwarmJob j)
		{
			return;
		}

		var c = SwarmJobSerializer.Copy(j);
		// The copy starts as Ready whatever the source row's status was, and it goes to the end of
		// the queue.
		c.Status = "Ready";
		_jobs.Add(c);
		Queue.SelectedItem = c;
	});

	private void Remove_Click(object s, RoutedEventArgs e) => Guard(() =>
	{
		// Selected rows are copied to an array first, because removing rows changes SelectedItems
		// while it is being enumerated.
		foreach (var j in Queue.SelectedItems.Cast<SwarmJob>().ToArray())
		{
			_ = _jobs.Remove(j);
		}
	});

	private void Clear_Click(object s, RoutedEventArgs e) => Guard(() => _jobs.Clear());

	private void Copy_Click(object s, RoutedEventArgs e) => Guard(() =>
	{
		var jobs = Jobs();
		var data = new System.Windows.DataObject();
		data.SetData(DataFormats.Serializable, jobs);
		// jobs[0] is always present because Jobs() throws on an empty list.
		data.SetText(SwarmCommandFormatter.Display(jobs[0]));
		System.Windows.Clipboard.SetDataObject(data, true);
		Status.Text = $"Copied {jobs.Length} queue jobs as Gaea serializable objects.";
	});

	private SwarmJob[] Jobs()
	{
		var combined = _jobs.ToList();
		// With no row selected, the editor draft becomes the first job, as long as it has an input
		// file.
		if (Queue.SelectedItem is null && !string.IsNullOrWhiteSpace(_draft.Filename))
		{
			combined.Insert(0, SwarmJobSerializer.Copy(_draft));
		}

		// A single job without an input file rejects the whole list.
		if (combined.Count == 0 || combined.Any(x => string.IsNullOrWhiteSpace(x.Filename)))
		{
			throw new InvalidOperationException("Add at least one job with an input file.");
		}

		return combined.ToArray();
	}

	private bool Confirm(SwarmJob[] jobs)
	{
		// Jobs with a positive RenderId are counted as completed renders, not builds; the prompt
		// names at most five distinct sources and shows at most six commands.
		var builds = jobs.Where(j => j.RenderId <= 0).ToArray();
		var torque = builds.Sum(j => j.Torque ? 1 : 0);
		var sources = builds.Select(j => string.IsNullOrWhiteSpace(j.Filename) ? $"N{j.TargetNode}" : $"{j.Filename} / N{j.TargetNode}").Distinct().Take(5).ToArray();
		var message = $"{builds.Length} queued build(s), {jobs.Length - builds.Length} completed render metadata item(s), {torque} build(s) require torque preview IDs.\r\nSources may rebuild or activate torque: {string.Join(", ", sources)}\r\nGenerated executables: {string.Join(" ; ", builds.Take(6).Select(SwarmCommandFormatter.Display))}\r\nRun them sequentially with the selected StopOnError policy?";
		return System.Windows.MessageBox.Show(this, message, "Run Swarm Queue", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
	}

	private void Write(string filter, string text)
	{
		var d = new SaveFileDialog { Filter = filter };
		// Nothing is written if the dialog is cancelled.
		if (d.ShowDialog(this) == true)
		{
			File.WriteAllText(d.FileName, text);
		}
	}

	private void Bat_Click(object s, RoutedEventArgs e) => Guard(() => Write("Command script|*.bat", SwarmCommandFormatter.Script(Jobs(), false)));

	private void Ps_Click(object s, RoutedEventArgs e) => Guard(() => Write("PowerShell|*.ps1", SwarmCommandFormatter.Script(Jobs(), true)));

	private void SaveQueue_Click(object s, RoutedEventArgs e) => Guard(() => Write("Gaea Swarm job|*.json", JsonSerializer.Serialize(Jobs(), JsonOptions)));

	private void OpenQueue_Click(object s, RoutedEventArgs e) => Guard(() =>
	{
		var d = new OpenFileDialog { Filter = "Gaea Swarm job|*.json|All files|*.*" };
		if (d.ShowDialog(this) != true)
		{
			return;
		}

		// Imported jobs are appended to the existing queue; JSON that deserializes to null imports
		// nothing.
		var imported = JsonSerializer.Deserialize<SwarmJob[]>(File.ReadAllText(d.FileName), JsonOptions) ?? [];
		foreach (var j in imported)
		{
			_jobs.Add(j);
		}

		Status.Text = $"Imported {imported.Length} job(s).";
	});

	private async void Run_Click(object s, RoutedEventArgs e)
	{
		// Returns without a message if a run is already active or the license check fails.
		if (_cancel is not null || !EngineFacade.AllowLegacy())
		{
			return;
		}

		try
		{
			var jobs = Jobs();
			if (!Confirm(jobs))
			{
				return;
			}

			var stopOnError = StopOnError.IsChecked == true;
			_cancel = new CancellationTokenSource();
			Workspace.IsEnabled = false;
			RunButton.IsEnabled = false;
			CancelButton.IsEnabled = true;
			// Every queued row is reset, including rows that are not in this run's job list.
			foreach (var job in _jobs)
			{
				job.Status = "Ready";
			}

			Queue.Items.Refresh();
			for (var i = 0; i < jobs.Length; i++)
			{
				_cancel.Token.ThrowIfCancellationRequested();
				var job = jobs[i];
				// A draft copy added by Jobs() matches no row, so its progress appears only in the
				// status text.
				var row = _jobs.FirstOrDefault(x => x == job);
				// The license is checked again before each job, so a failure here ends the
				// remaining queue.
				if (!EngineFacade.AllowLegacy())
				{
					throw new InvalidOperationException("Enterprise license required.");
				}
				if (row is not null)
				{
					row.Status = "Running";
				}

				Queue.Items.Refresh();
				Status.Text = $"Running {i + 1} of {jobs.Length}";
				// Each job runs Gaea.Swarm with that job's Swarm arguments, started from Paths.Root.
				var process = new ProcessStartInfo(Exe) { UseShellExecute = false, WorkingDirectory = Paths.Root };
				foreach (var argument in SwarmCommandFormatter.Arguments(job))
				{
					process.ArgumentList.Add(argument);
				}

				using var child = Process.Start(process) ?? throw new InvalidOperationException("Unable to start Swarm.");
				try
				{
					await child.WaitForExitAsync(_cancel.Token);
				}
				catch (OperationCanceledException)
				{
					try
					{
						if (!child.HasExited)
						{
							// Kill(true) ends the child's whole process tree; the exception is
							// ignored for a process that has already exited.
							child.Kill(true);
						}
					}
					catch (InvalidOperationException)
					{
					}

					await child.WaitForExitAsync();
					if (row is not null)
					{
						row.Status = "Cancelled";
					}

					// Rethrowing ends the loop; the outer catch reports it as "Queue cancelled."
					throw;
				}

				if (row is not null)
				{
					row.Status = child.ExitCode == 0 ? "Completed" : $"Failed ({child.ExitCode})";
				}

				Queue.Items.Refresh();
				// Without StopOnError, a failed job is recorded and the next job still starts.
				if (stopOnError && child.ExitCode != 0)
				{
					break;
				}
			}

			Status.Text = "Queue execution finished. See individual job status.";
		}
		catch (Exception error)
		{
			Status.Text = error is OperationCanceledException ? "Queue cancelled." : error.Message;
		}
		finally
		{
			_cancel?.Dispose();
			_cancel = null;
			// A row left Running, for example when the process failed to start, is marked Failed.
			foreach (var job in _jobs.Where(j => j.Status == "Running"))
			{
				job.Status = "Failed";
			}

			Queue.Items.Refresh();
			Workspace.IsEnabled = true;
			RunButton.IsEnabled = true;
			CancelButton.IsEnabled = false;
		}
	}

	/// <summary>
	/// Only signals the token; Run_Click performs the kill and the cleanup.
	/// </summary>
	private void Cancel_Click(object s, RoutedEventArgs e) => _cancel?.Cancel();
}
