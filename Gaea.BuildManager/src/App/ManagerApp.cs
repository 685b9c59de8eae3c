/*
 * Runs the manager side of a network build. It loads and pings the workers, creates a job from the
 * command-line filename, assigns the work and starts the job, so these calls must come in that
 * order. It then polls worker status once a second and shows one progress bar per worker until the
 * job reaches merging. While it waits it reassigns work every 21 polls. After that it echoes merge
 * status messages until polling ends, then reports the outcome.
 */
using DalsaTec.Gaea.BuildManager.Core;
using DalsaTec.Gaea.BuildManager.Model;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace DalsaTec.Gaea.BuildManager.App;

public static class ManagerApp
{
    public static async Task RunAsync()
    {
        AnsiConsole.Write(new Rule("[darkslategray1]Gaea Network Build Manager[/]").LeftJustified());

        JobManager.LoadWorkers();
        await JobManager.PingWorkers();

        JobManager.CreateJob(Program.Args.filename);

        JobManager.AssignWork();
        await JobManager.Start();

        var refreshInterval = TimeSpan.FromSeconds(1);

        var slow = 0;

        await AnsiConsole.Progress()
            .Columns(
                new TaskDescriptionColumn(),
                new ProgressBarColumn(),
                new PercentageColumn(),
                new ElapsedTimeColumn(),
                new SpinnerColumn()
                )
            .UseRenderHook((renderable, tasks) => RenderHook(tasks, renderable))
            .StartAsync(async ctx =>
            {
                var tasks = new Dictionary<string, ProgressTask>();
                foreach (var worker in JobManager.AllWorkers)
                {
                    var task = ctx.AddTask(worker.Id, new ProgressTaskSettings());
                    tasks.Add(worker.Id, task);
                    task.IsIndeterminate = true;
                    task.StartTask();
                }
                // This relies on the enum order, where Finished and Error also sort after
                // MergingTiles, so a failed job ends this loop too.
                while (JobManager.Job.State < JobState.MergingTiles)
                {
                    await JobManager.RefreshStatus();

                    // Each key here must be an id added from AllWorkers above, or the dictionary
                    // indexer throws.
                    foreach (var (key, value) in JobManager.Workers)
                    {
                        if (value.State == WorkerState.Working )
                        {
                            // Progress is taken on the bar's default 0–100 scale.
                            tasks[key].Value = value.CurrentProgress;
                            tasks[key].IsIndeterminate = false;
                        }
                        else if (value.State == WorkerState.Finished)
                        {
                            tasks[key].Value = 100;
                            tasks[key].IsIndeterminate = false;
                            tasks[key].StopTask();
                        }
                        else if (value.State == WorkerState.Error)
                        {
                            // An errored worker's bar is reset to empty and frozen, so it is not
                            // mistaken for a finished one.
                            tasks[key].Value = 0;
                            tasks[key].IsIndeterminate = false;
                            tasks[key].StopTask();
                        }
                        else
                        {
                            tasks[key].IsIndeterminate = true;
                        }
                    }

                    await Task.Delay(refreshInterval);
                    slow++;

                    // slow counts polls, so at one poll a second work is reassigned after about 21
                    // seconds, and the counter then restarts.
                    if (slow > 20)
                    {
                        slow = 0;
                        await JobManager.ReassignWork();
                    }
                }

                foreach (var (key, task) in tasks)
                {
                    task.StopTask();
                }
            });

        await AnsiConsole.Status().StartAsync($"Starting Merge...", async ctx =>
        {
            var lastStatus = "";
            // A Finished or Error job keeps polling until LastUpdate holds the "!!!" sentinel.
            while (JobManager.Job.State >= JobState.MergingTiles && JobManager.LastUpdate != "!!!")
            {
                if (JobManager.LastUpdate != lastStatus)
                {
                    // The outgoing status is printed as done before the new one replaces it, so
                    // the first pass prints "Starting Merge...".
                    AnsiConsole.MarkupLine($"[dim]:check_mark_button: {ctx.Status}[/]");

                    ctx.Status(JobManager.LastUpdate);
                    lastStatus = JobManager.LastUpdate;
                }
                await Task.Delay(refreshInterval);
            }

            if (JobManager.Job.State == JobState.Finished)
            {
                AnsiConsole.MarkupLine("[green]Network build completed.[/]");

            }
            else if (JobManager.Job.State == JobState.Error)
            {
                AnsiConsole.MarkupLine("[red]Network build did not complete.[/]");
            }
            AnsiConsole.MarkupLine("Server will shut down now.");
            AnsiConsole.MarkupLine("NOTE: Clients are still running.");

        });
    }

    /// <summary>
    /// Redrawn on every refresh, this stacks a bucket summary footer below the progress table; the
    /// task list is not used.
    /// </summary>
    static IRenderable RenderHook(IReadOnlyList<ProgressTask> tasks, IRenderable renderable)
    {
        var footer = new Rows([
            new Markup(" "),
            new Rule {Style = Style.Parse("grey dim")},
            new Markup($"[bold yellow]Bucket Status:[/] {JobManager.Job.GetBucketSummary()}")
        ]).Expand();

 
        return new Rows([renderable, footer]);
    }
}
