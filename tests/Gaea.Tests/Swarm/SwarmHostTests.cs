using DalsaTec.Gaea.Swarm;
using DalsaTec.Gaea.SwarmHost;

namespace Gaea.Tests.Swarm;

public class SwarmHostTests
{
    /// <summary>The first host takes ownership and starts the engine, which stops at its hidden tables ahead of the licence check.</summary>
    [Fact]
    public void HostStartEndsAtTheEngineStart()
    {
        var dir = Run.TempDir();
        using var p = Run.Start("Gaea.SwarmHost.dll", new Dictionary<string, string> { ["LOCALAPPDATA"] = dir, ["HOME"] = dir });
        string err = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(1, p.ExitCode);
        Assert.StartsWith("ERROR! The type initializer for 'ProjectSession' threw an exception.", err);
    }

    /// <summary>
    /// A running host (its coordinator held on a thread of its own, as the host's main thread holds it)
    /// serves a later invocation's forwarded command over the pipe, then stops on --exit.
    /// </summary>
    [Fact]
    public async Task LaterInvocationForwardsOverThePipeAndExitStopsTheHost()
    {
        string appId = "Gaea.Tests.SwarmHost." + Guid.NewGuid().ToString("N");
        using CancellationTokenSource shutdown = new();
        var processor = new SwarmCommandProcessor(new LegacyArgumentParser(), new SwarmRunner());
        Task server = null!;
        var hostReady = new ManualResetEventSlim();
        var hostDone = new ManualResetEventSlim();
        bool isPrimary = false;
        var host = new Thread(() =>
        {
            using var primary = new SwarmHostCoordinator(appId);
            isPrimary = primary.IsPrimary;
            server = new SwarmPipeServer(primary.PipeName, processor.ExecuteAsync, shutdown.Cancel).RunAsync(shutdown.Token);
            primary.MarkReady();
            hostReady.Set();
            hostDone.Wait();
        });
        host.Start();
        hostReady.Wait();
        Assert.True(isPrimary);

        using var later = new SwarmHostCoordinator(appId);
        Assert.False(later.IsPrimary);
        var missing = await later.ForwardOrTakeOwnershipAsync(["/no/such/file.terrain"], CancellationToken.None);
        Assert.Equal(new ForwardResult(true, 2), missing);

        var exit = await later.ForwardOrTakeOwnershipAsync(["--exit"], CancellationToken.None);
        Assert.Equal(new ForwardResult(true, 0), exit);
        await Task.WhenAny(server, Task.Delay(10_000));
        Assert.True(server.IsCompleted);

        hostDone.Set();
        host.Join();
    }
}
