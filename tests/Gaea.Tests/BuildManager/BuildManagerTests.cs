using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DalsaTec.Gaea.BuildManager;
using DalsaTec.Gaea.BuildManager.Core;
using DalsaTec.Gaea.BuildManager.Model;

namespace Gaea.Tests.BuildManager;

public class BuildManagerTests
{
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void ManagerWithoutProjectFileIsAnArgumentError()
    {
        Assert.Equal(2, Run.Exit("Gaea.BuildManager.dll", new Dictionary<string, string>()));
    }

    /// <summary>Ctrl+C cancels the worker's token; the server then stops listening and returns.</summary>
    [Fact]
    public async Task WorkerServerStopsWhenCancelled()
    {
        Program.Args.Test = true;
        using var cts = new CancellationTokenSource();
        var run = new WorkerServer(new Worker { Id = "w", Address = IPAddress.Loopback, Port = FreePort() }).StartAsync(cts.Token);
        cts.Cancel();
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(10_000)));
    }

    [Fact]
    public async Task ManagerStartsTheWorkerThatAnswersAndItsBucketReachesTheEngine()
    {
        var dir = Run.TempDir();
        int live = FreePort(), silent = FreePort();

        // The worker runs as the built program beside the built Gaea.Swarm (as both stand in the
        // editor's folder), and runs that Gaea.Swarm once per bucket.
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Gaea.BuildManager.exe" : "Gaea.BuildManager"))
        {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var a in new[] { "-worker", "-test", "-port", live.ToString() }) info.ArgumentList.Add(a);
        info.Environment["LOCALAPPDATA"] = dir;
        info.Environment["HOME"] = dir;
        using var worker = Process.Start(info)!;
        try
        {
            while (worker.StandardOutput.ReadLine() is { } line && !line.Contains("Listening")) { }

            JobManager.Workers = new()
            {
                ["live"] = new Worker { Id = "live", Address = IPAddress.Loopback, Port = live },
                ["silent"] = new Worker { Id = "silent", Address = IPAddress.Loopback, Port = silent }
            };
            await JobManager.PingWorkers();
            Assert.Equal(WorkerState.Error, JobManager.Workers["silent"].State);

            JobManager.Job = new Job { Id = "j1", Name = "demo", Buckets = [.. Enumerable.Range(0, 3).Select(i => new Bucket { Index = i })] };
            JobManager.AssignWork();
            Assert.Equal([0, 1, 2], JobManager.Workers["live"].Buckets);

            await JobManager.Start();
            for (var i = 0; i < 240 && JobManager.Workers["live"].State != WorkerState.Error; i++)
            {
                await Task.Delay(250);
                await JobManager.RefreshStatus();
            }

            // Gaea.Swarm took the worker's bucket options and stopped where every build stops here:
            // at the engine's start (its hidden tables), exit 1; the worker goes no further.
            var status = JobManager.Workers["live"].LastStatus;
            Assert.StartsWith("Bucket 0 failed (exit code 1): ", status);
            Assert.EndsWith("The type initializer for 'ProjectSession' threw an exception.", status);
            Assert.Empty(JobManager.Workers["live"].Finished);
        }
        finally
        {
            worker.Kill();
        }
    }
}
