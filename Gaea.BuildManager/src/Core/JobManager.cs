/*
 * Coordinates a distributed terrain build from the manager side. CreateJob loads a project file,
 * builds a Job whose buckets cover a square grid, and copies the project and any baked node caches
 * to the network jobs folder. AssignWork or ReassignWork then splits buckets across idle workers,
 * and Start sends each worker its list over HTTP. RefreshStatus polls every worker, marks reported
 * buckets completed, and once every bucket is complete launches a single external merge process.
 * Job, Workers, IsMerging and LastUpdate are static state shared by all these calls, and the
 * directives sent match those handled by WorkerServer.
 */
using System.Diagnostics;
using System.Net;
using Spectre.Console;
using DalsaTec.Gaea.BuildManager.Model;
using DalsaTec.Gaea.BuildManager.Utils;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.IO;

namespace DalsaTec.Gaea.BuildManager.Core;

public static class JobManager
{
    /// <summary>
    /// One client is shared by every request this class sends, so Start, RefreshStatus and
    /// PingWorkers reuse its connections rather than creating a client per call.
    /// </summary>
    private static readonly HttpClient _httpClient = new();

    public static Job Job { get; set; }
    /// <summary>
    /// Keyed by "hostname_ip_port" as built in LoadWorkers; the state lists below are recomputed
    /// from it on each read, so they are snapshots and not live views.
    /// </summary>
    public static Dictionary<string, Worker> Workers = [];

    public static List<Worker> IdleWorkers => GetWorkersByState(WorkerState.Idle);
    public static List<Worker> WorkingWorkers => GetWorkersByState(WorkerState.Working);
    public static List<Worker> ErrorWorkers => GetWorkersByState(WorkerState.Error);
    public static List<Worker> FinishedWorkers => GetWorkersByState(WorkerState.Finished);
    public static List<Worker> AllWorkers => Workers.Values.ToList();

    private static bool IsMerging = false;

    internal static string LastUpdate;

    private static List<Worker> GetWorkersByState(WorkerState state)
        => [ ..Workers.Values.Where(w => w.State == state) ];
    
    /// <summary>
    /// Reads known workers as "address:port" strings from preferences and adds one Idle worker per
    /// new entry. Entries that do not split into exactly two parts, or whose address or port fails
    /// to parse, are dropped, so an IPv6 address written with colons is skipped. Calling it again
    /// keeps existing entries and their state, because an id already present is not re-added.
    /// </summary>
    public static void LoadWorkers()
    {
        var knownWorkers = PluginRegistry.Preferences.Network.KnownWorkers.ToArray();
        var validAddresses = new List<(IPAddress Address, int Port)>();

        foreach (var item in knownWorkers)
        {
            var parts = item.Split(':');
            if (parts.Length != 2) continue;

            if (IPAddress.TryParse(parts[0], out var ip) && int.TryParse(parts[1], out var port))
            {
                validAddresses.Add((ip, port));
            }
        }

        foreach (var (ip, port) in validAddresses)
        {
            // The resolved host name is part of the key, so the same address and port resolving to
            // a different name would produce a second entry.
            var hostname = NetworkUtils.ResolveMachineNameFromIP(ip);
            var id = $"{hostname}_{ip}_{port}";
            if (Workers.ContainsKey(id)) continue;
            Workers.Add(id, new Worker
            {
                Id = id,
                Address = ip,
                State = WorkerState.Idle,
                Port = port
            });
        }
    }

    /// <summary>
    /// Preferences must load first; any failure there surfaces only as a single "Failed to load
    /// preferences." exception.
    /// </summary>
    public static void CreateJob(string filename)
    {
        try
        {
            PluginRegistry.LoadPreferences();
        }
        catch (Exception)
        {
            throw new Exception("Failed to load preferences.");
        }
        var project = FileUtils.DeserializeJsonAs<Project>(File.ReadAllText(filename));
        if (project != null)
        {
            project.CurrentAsset = project.CurrentTerrain;
            ProjectSession.ProjectPath = filename;
            ProjectSession.project = project;
            // Buckets are indexed from zero up to the squared bucket count minus one, so a
            // BucketCount of 4 gives TotalBuckets 16 and buckets 0 to 15.
            Job = new Job
            {
                Id = Engine.Utils.RandomId(8),
                Name = Path.GetFileNameWithoutExtension(filename),
                TotalBuckets = GeneralExtensions.Square(project.CurrentTerrain.BuildDefinition.Sizing.BucketCount),
                Buckets = [ ..Enumerable.Range(0, GeneralExtensions.Square(project.CurrentTerrain.BuildDefinition.Sizing.BucketCount)).Select(i => new Bucket { Index = i }) ],
                State = JobState.Idle
            };

            Table table = new()
            {
                Border = TableBorder.Minimal
            };
            
            table.AddColumn(new TableColumn("").RightAligned());
            table.AddColumn(new TableColumn("").LeftAligned());
            table.HideHeaders();
            table.AddRow(new Markup("[dim]Filename: [/]"), new Markup(Program.Args.filename));
            table.AddRow(new Markup("[dim]Output: [/]"), new Markup($"[cyan]{Path.Combine(Paths.NetworkJobs, $"{IoHelpers.GetFileStem(filename)}_{Job.Id}")}[/]"));
            table.AddRow(new Markup("[dim]Resolution: [/]"), new Markup($"[cyan1]{ProjectSession.CurrentBuildDefinition.Sizing.Resolution.ToResolution()}[/]"));
            table.AddRow(new Markup("[dim]Total buckets: [/]"), new Markup($"{GeneralExtensions.Square(ProjectSession.CurrentBuildDefinition.Sizing.BucketCount)}"));
            AnsiConsole.Write(table);

            // Cache files are named nodeId_portName with .bin and .meta extensions, copied with
            // overwrite into a per-job Cache folder on the network share; a missing source file
            // makes File.Copy throw and ends CreateJob before the project copy below.
            var nodes = NodeCacheBaker.GetBakeableNodes();
            if ( nodes is { Count: > 0 } )
            {
                ProjectSession.AppMode = ApplicationMode.Editor;
                var tempCachePath = Path.Combine(ProjectSession.GetClusterPath(CacheClusters.Bakes), $"{IoHelpers.GetFileStem(filename)}_{project.Id}");
                var networkPath = Path.Combine(Paths.NetworkJobs, "Cache", $"{IoHelpers.GetFileStem(filename)}_{Job.Id}_{project.Id}");
                ProjectSession.project = project;
                ProjectSession.AppMode = ApplicationMode.Worker;
                if (!Directory.Exists(networkPath))
                    Directory.CreateDirectory(networkPath);
                
                foreach (var node in nodes)
                {
                    foreach (var port in node.Outs)
                    {
                        var id = $"{node.Id}_{port.Name}";
                        var sourceBinary = Path.Combine(tempCachePath, id);
                        var destinationBinary = Path.Combine(networkPath, id);
                        File.Copy(sourceBinary + ".bin", destinationBinary + ".bin", true);
                        File.Copy(sourceBinary + ".meta", destinationBinary + ".meta", true);
                    }
                }
            }
        }

        // This name, Job.Name_Job.Id.terrain, is the same path StartMerge passes to the merge
        // process, so the two must stay in step.
        File.Copy(filename, Path.Combine(Paths.NetworkJobs, $"{Job.Name}_{Job.Id}.terrain"), true);
    }

    /// <summary>
    /// Throws when no worker is idle, which also keeps DistributeBuckets from dividing by a zero
    /// worker count.
    /// </summary>
    public static void AssignWork()
    {
        if (IdleWorkers.Count == 0)
            throw new InvalidOperationException("No workers available.");

        DistributeBuckets(Job, IdleWorkers);
    }
    
    /// <summary>
    /// Splits the Pending buckets evenly in list order, with the last worker taking the remainder:
    /// 10 pending buckets over 3 workers gives 3, 3 and 4. Each assigned bucket becomes InProgress,
    /// stamped with the worker id and UTC time, and its index is appended to the worker's list
    /// after NewJob. With 2 buckets and 3 workers the first two get none and are marked Finished,
    /// so Start skips them.
    /// </summary>
    public static void DistributeBuckets(Job job, List<Worker> workers)
    {
        var unassignedBuckets = job.Buckets.Where(b => b.State == BucketState.Pending).ToList();
        var totalBuckets = unassignedBuckets.Count;

        var bucketsPerWorker = totalBuckets / workers.Count;
        var remainder = totalBuckets % workers.Count;

        var bucketIndex = 0;

        foreach (var worker in workers)
        {
            worker.NewJob(job);

            var assignCount = bucketsPerWorker + (worker == workers.Last() ? remainder : 0);

            for (var i = 0; i < assignCount && bucketIndex < totalBuckets; i++)
            {
                var bucket = unassignedBuckets[bucketIndex++];
                bucket.AssignedTo = worker.Id;
                bucket.State = BucketState.InProgress;
                bucket.AssignedAt = DateTime.UtcNow;
                
                // Assign bucket index to worker
                worker.Buckets.Add(bucket.Index);
            }

            if (worker.Buckets.Count == 0)
            {
                worker.State = WorkerState.Finished;
                worker.LastStatus = "No work assigned.";
            }
        }
    }
    
    /// <summary>
    /// Reassignment variant: distributes the given indices rather than the Pending ones, with the
    /// same even split and remainder on the last worker, so 5 indices over 2 workers gives 2 and 3.
    /// Only owner and assignment time move; bucket state stays as it was. The early return on empty
    /// input keeps the division below from seeing zero workers.
    /// </summary>
    public static void DistributeBuckets(Job job, List<Worker> workers, List<int> buckets)
    {
        if (workers.Count == 0 || buckets.Count == 0) return;

        var total = buckets.Count;
        var perWorker = total / workers.Count;
        var remainder = total % workers.Count;

        var index = 0;
        for (var i = 0; i < workers.Count; i++)
        {
            var worker = workers[i];
            var bucketCount = perWorker + (i == workers.Count - 1 ? remainder : 0);

            worker.NewJob(job);

            for (var j = 0; j < bucketCount && index < total; j++)
            {
                var bucketIndex = buckets[index++];
                worker.Buckets.Add(bucketIndex);
                // The job's record follows the bucket, so RefreshStatus credits the new worker.
                var bucket = job.Buckets.FirstOrDefault(b => b.Index == bucketIndex);
                if (bucket != null)
                {
                    bucket.AssignedTo = worker.Id;
                    bucket.AssignedAt = DateTime.UtcNow;
                }
            }

            if (worker.Buckets.Count == 0)
            {
                worker.State = WorkerState.Finished;
                worker.LastStatus = "No work assigned.";
            }
        }
    }
    
    /// <summary>
    /// Posts a start directive to each idle worker holding buckets, awaiting each before the next.
    /// The bucket list goes as a comma-separated header, buckets 0, 1 and 2 becoming "0,1,2", which
    /// WorkerServer splits back into integers. A success code moves the worker to Working so it
    /// leaves IdleWorkers; a failure status or exception marks it Error with the reason and the
    /// loop continues.
    /// </summary>
    public static async Task Start()
    {
        Job.State = JobState.Started;
        foreach (var worker in IdleWorkers.Where( x=> x.Buckets.Count > 0) )
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, worker.Endpoint);
                request.Headers.Add("X-Directive", "start");
                request.Headers.Add("X-Job-Id", worker.Job.Id);
                request.Headers.Add("X-Job-Name", worker.Job.Name);
                request.Headers.Add("X-Bucket-List", string.Join(',', worker.Buckets));

                var response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    worker.State = WorkerState.Working;
                    worker.LastStatus = "Started remotely";
                }
                else
                {
                    worker.State = WorkerState.Error;
                    worker.LastStatus = $"Start failed (HTTP {response.StatusCode})";
                }
            }
            catch (Exception ex)
            {
                worker.State = WorkerState.Error;
                worker.LastStatus = "Start failed: " + ex.Message;
            }
        }
    }
    
    /// <summary>
    /// Polls all workers concurrently and waits for every poll. Progress and last status come from
    /// response headers, a missing status reading as "N/A"; a non-success code or an exception
    /// marks that worker Error and skips the rest of its handling.
    /// </summary>
    public static async Task RefreshStatus()
    {
        var tasks = AllWorkers.Select(async worker =>
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, worker.Endpoint);
                request.Headers.Add("X-Directive", "getstatus");

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    worker.State = WorkerState.Error;
                    worker.LastStatus = $"HTTP {response.StatusCode}";
                    return;
                }

                if (response.Headers.TryGetValues("X-Progress", out var progressHeader) &&
                    int.TryParse(progressHeader.FirstOrDefault(), out var progress))
                {
                    worker.CurrentProgress = progress;
                }

                worker.LastStatus = response.Headers.TryGetValues("X-Last-Status", out var statusHeader)
                    ? statusHeader.FirstOrDefault() ?? "N/A" : "N/A";
                
                // Credits completions using the Finished list saved by the previous poll, since
                // this response's list is only read below. A bucket counts only while still
                // assigned to this worker, so indices reported by a worker that lost the bucket to
                // reassignment are ignored.
                foreach (var finishedIndex in worker.Finished)
                {
                    var bucket = Job.Buckets.FirstOrDefault(b => b.Index == finishedIndex && b.AssignedTo == worker.Id);
                    if (bucket != null && bucket.State != BucketState.Completed)
                    {
                        bucket.State = BucketState.Completed;
                        bucket.CompletedAt = DateTime.UtcNow;
                    }
                }

                // Read headers
                var finishedBuckets = response.Headers.TryGetValues("X-Finished-Buckets", out var finishedHeader)
                    ? finishedHeader.FirstOrDefault() ?? ""
                    : "";

                // Handle single or multiple indices
                if (finishedBuckets.Contains(','))
                {
                    // A comma means several indices, "3,7" giving [3, 7]; otherwise a single
                    // number such as "5" gives [5]. An empty or non-numeric header matches neither
                    // and the previous list is kept, while a non-numeric entry in a list throws
                    // and the catch marks the worker Offline.
                    worker.Finished = finishedBuckets
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(int.Parse)
                        .ToList();
                }
                else if (int.TryParse(finishedBuckets, out var singleIndex))
                {
                    worker.Finished = new List<int> { singleIndex };
                }
                
                // Sync state from worker
                if (response.Headers.TryGetValues("X-Worker-State", out var stateHeader) &&
                    Enum.TryParse<WorkerState>(stateHeader.FirstOrDefault(), out var state))
                {
                    worker.State = state;
                }

                // The completion check is not awaited, so this poll returns without waiting for a
                // merge that may run for a long time; an Error worker leaves the job state alone.
                switch (worker.State)
                {
                    case WorkerState.Finished:
                        _ = EndWork(worker);
                        break;
                    case WorkerState.Error:
                        break;
                    default:
                        Job.State = JobState.BuildingTiles;
                        break;
                }
            }
            catch (Exception ex)
            {
                worker.State = WorkerState.Error;
                worker.LastStatus = "Offline: " + ex.Message;
            }
        });

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Only checks reachability: a success code changes nothing, while a failure status or
    /// exception marks the worker Error; it never moves a worker back to Idle.
    /// </summary>
    public static async Task PingWorkers()
    {
         var tasks = AllWorkers.Select(async worker =>
         {
             try
             {
                 var request = new HttpRequestMessage(HttpMethod.Post, worker.Endpoint);
                 request.Headers.Add("X-Directive", "ping");

                 var response = await _httpClient.SendAsync(request);

                 if (!response.IsSuccessStatusCode)
                 {
                     worker.State = WorkerState.Error;
                     worker.LastStatus = $"HTTP {response.StatusCode}";
                     return;
                 }
             }
             catch (Exception ex)
             {
                 worker.State = WorkerState.Error;
                 worker.LastStatus = "Offline: " + ex.Message;
             }
         });

         await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Which worker finished is not used; merging starts only when every bucket in the job is
    /// Completed, which RefreshStatus sets one poll after a worker reports it.
    /// </summary>
    private static async Task EndWork(Worker worker)
    {
        if (Job.Buckets.All(x => x.State == BucketState.Completed))
        {
            Job.State = JobState.MergingTiles;
            await StartMerge();
        }
    }
    
    /// <summary>
    /// IsMerging is set before launching and never cleared here, so later calls return at once,
    /// even after the merge ends. The external executable runs in merge mode on the job's .terrain
    /// copy; exit code 0 sets the job Finished, any other code or a launch exception sets Error.
    /// </summary>
    private static async Task StartMerge()
    {
        if (IsMerging) return; // already merging, skip
        IsMerging = true;

        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = Worker.SwarmExecutable,
                    Arguments = $"--filename \"{Path.Combine(Paths.NetworkJobs, $"{Job.Name}_{Job.Id}.terrain")}\" --networkbuild --merge",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            // Both handlers keep only the latest non-blank line, so LastUpdate holds whichever
            // stream wrote last.
            process.OutputDataReceived += (_, args) =>
            {
                if (!string.IsNullOrWhiteSpace(args.Data))
                {
                    LastUpdate = args.Data;
                }
            };

            process.ErrorDataReceived += (_, args) =>
            {
                if (!string.IsNullOrWhiteSpace(args.Data))
                    LastUpdate = args.Data;
            };

            process.Start();
            // Asynchronous reads begin after Start so the handlers receive lines; draining both
            // redirected streams keeps the child from blocking on full pipes.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            await process.WaitForExitAsync();

            Job.State = process.ExitCode == 0 ? JobState.Finished : JobState.Error;
            Console.WriteLine(process.ExitCode == 0
                ? "Completed successfully."
                : $"Exited with code {process.ExitCode}");
            LastUpdate = "!!!";
        }
        catch (Exception)
        {
            Job.State = JobState.Error;
        }
    }
    
    /// <summary>
    /// Collects indices assigned to Error or Finished workers but absent from their Finished lists;
    /// an Error worker with Buckets [1, 2, 3] and Finished [2] yields [1, 3]. Each group is
    /// subtracted on its own, and the final Distinct removes indices that appear in both groups.
    /// </summary>
    public static List<int> GetUnfinishedBuckets()
    {
        // Include assigned but incomplete buckets from error workers
        // and from finished workers
        var unfinished = ErrorWorkers.SelectMany(w => w.Buckets)
            .Except(ErrorWorkers.SelectMany(w => w.Finished))
            .Concat(FinishedWorkers.SelectMany(w => w.Buckets)
                .Except(FinishedWorkers.SelectMany(w => w.Finished)))
            .ToList();
    
        return unfinished.Distinct().ToList();
    }
    
    /// <summary>
    /// Moves unfinished buckets onto the workers idle at this moment; returns a completed task when
    /// there is nothing to move or no worker to take it.
    /// </summary>
    public static Task ReassignWork()
    {
        var unfinished = GetUnfinishedBuckets();
        var workers = IdleWorkers;
        if (workers.Count == 0 || unfinished.Count == 0) return Task.CompletedTask;
        DistributeBuckets(Job, workers, unfinished);
        // Sends the reassigned buckets to the idle workers that received them.
        return Start();
    }
}
