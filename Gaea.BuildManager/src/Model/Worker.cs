using System.Diagnostics;
using System.Net;

namespace DalsaTec.Gaea.BuildManager.Model;

/// <summary>
/// A build machine. The manager keeps one per known worker; the worker role keeps one for itself and
/// builds its buckets with Gaea.Swarm, one bucket at a time.
/// </summary>
public class Worker
{
    public string Id { get; set; }
    public IPAddress Address { get; set; }
    public int Port { get; set; }
    public WorkerState State { get; set; } = WorkerState.Idle;
    public string LastStatus { get; set; }
    public Job Job { get; private set; }
    public List<int> Buckets { get; set; } = [];
    public List<int> Finished { get; set; } = [];

    /// <summary>
    /// Percentage of the assigned buckets that are finished.
    /// </summary>
    public int CurrentProgress { get; set; }

    public Uri Endpoint => new UriBuilder(Uri.UriSchemeHttp, Address.ToString(), Port).Uri;

    public void NewJob(Job job)
    {
        Job = job;
        Buckets = [];
        Finished = [];
        CurrentProgress = 0;
    }

    /// <summary>
    /// Builds the assigned buckets in the background from the job's file in the network jobs folder.
    /// </summary>
    public void Start()
    {
        State = WorkerState.Working;
        LastStatus = "Starting";
        _ = Task.Run(BuildBuckets);
    }

    private async Task BuildBuckets()
    {
        foreach (var bucket in Buckets.ToList())
        {
            try
            {
                var file = Path.Combine(Paths.NetworkJobs, $"{Job.Name}_{Job.Id}.terrain");
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = SwarmExecutable,
                        Arguments = $"--filename \"{file}\" --networkbuild --buckets {bucket}",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                process.OutputDataReceived += (_, args) => { if (!string.IsNullOrWhiteSpace(args.Data)) LastStatus = args.Data; };
                process.ErrorDataReceived += (_, args) => { if (!string.IsNullOrWhiteSpace(args.Data)) LastStatus = args.Data; };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                await process.WaitForExitAsync();
                if (process.ExitCode != 0)
                {
                    State = WorkerState.Error;
                    LastStatus = $"Bucket {bucket} failed (exit code {process.ExitCode}): {LastStatus}";
                    return;
                }
            }
            catch (Exception ex)
            {
                State = WorkerState.Error;
                LastStatus = $"Bucket {bucket} failed: {ex.Message}";
                return;
            }

            Finished = [.. Finished, bucket];
            CurrentProgress = Finished.Count * 100 / Buckets.Count;
        }

        LastStatus = "Finished";
        State = WorkerState.Finished;
    }

    /// <summary>
    /// The Gaea.Swarm program; its apphost carries ".exe" only on Windows.
    /// </summary>
    public static string SwarmExecutable => OperatingSystem.IsWindows() ? "Gaea.Swarm.exe" : "Gaea.Swarm";
}
