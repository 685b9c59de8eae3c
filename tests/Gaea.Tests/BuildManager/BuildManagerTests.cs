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

    [Fact]
    public async Task ManagerBuildsEveryBucketOnTheWorkerThatAnswers()
    {
        var dir = Run.TempDir();
        var log = Path.Combine(dir, "swarm.log");
        // The worker runs Gaea.Swarm once per bucket; here a script on PATH records the call and succeeds.
        var bin = Directory.CreateDirectory(Path.Combine(dir, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "Gaea.Swarm"), $"#!/bin/sh\necho \"$@\" >> '{log}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "Gaea.Swarm"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        int live = FreePort(), silent = FreePort();

        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Gaea.BuildManager.dll"));
        foreach (var a in new[] { "-worker", "-test", "-port", live.ToString() }) info.ArgumentList.Add(a);
        info.Environment["LOCALAPPDATA"] = dir;
        info.Environment["PATH"] = bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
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
            for (var i = 0; i < 40 && JobManager.Job.State < JobState.MergingTiles; i++)
            {
                await Task.Delay(250);
                await JobManager.RefreshStatus();
            }

            // Every bucket is in, so the manager has moved on to the merge (whose outcome depends on the real Gaea.Swarm).
            Assert.True(JobManager.Job.State >= JobState.MergingTiles, $"job state {JobManager.Job.State}");
            Assert.Equal("3/3 completed, 0 in progress, 0 pending, 0 failed", JobManager.Job.GetBucketSummary());
            Assert.Equal(100, JobManager.Workers["live"].CurrentProgress);
            Assert.All(File.ReadAllLines(log).Zip([0, 1, 2]), c => Assert.EndsWith($"demo_j1.terrain --networkbuild --buckets {c.Second}", c.First));
        }
        finally
        {
            worker.Kill();
        }
    }
}
