/*
 * The host's start, joined on SwarmHostCoordinator, SwarmEnvironment, SwarmPipeServer and
 * SwarmCommandProcessor. A later invocation forwards its arguments to the running host over the pipe
 * and exits with the forwarded exit code. The first one takes ownership, starts the engine, runs its
 * own command if it has one, then serves commands until Ctrl+C or --exit.
 */
using DalsaTec.Gaea.Swarm;

namespace DalsaTec.Gaea.SwarmHost;

public static class Program
{
    private const string AppId = "DalsaTec.Gaea.SwarmHost.v3";

    public static async Task<int> Main(string[] args)
    {
        using CancellationTokenSource shutdown = new();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            shutdown.Cancel();
        };

        using SwarmHostCoordinator coordinator = new(AppId);
        if (!coordinator.IsPrimary)
        {
            ForwardResult forwarded = await coordinator.ForwardOrTakeOwnershipAsync(args, shutdown.Token);
            if (forwarded.Forwarded)
            {
                return forwarded.ExitCode;
            }
        }

        // No host was running, so there is nothing for --exit to stop.
        if (IsShutdownCommand(args))
        {
            return 0;
        }

        LegacyArgumentParser parser = new();
        Arguments initialArgs;
        try
        {
            initialArgs = parser.Parse(args);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ERROR! Invalid arguments: " + ex.Message);
            return 2;
        }

        await using SwarmEnvironment environment = new();
        try
        {
            await environment.InitializeAsync(initialArgs);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ERROR! " + ex.Message);
            return 1;
        }

        SwarmCommandProcessor processor = new(parser, new SwarmRunner());
        await using SwarmPipeServer server = new(coordinator.PipeName, processor.ExecuteAsync, shutdown.Cancel);
        Task serverTask = server.RunAsync(shutdown.Token);
        coordinator.MarkReady();

        if (args.Length > 0)
        {
            SwarmCommandResult result = await processor.ExecuteAsync(args, Console.WriteLine, shutdown.Token);
            if (result.ShouldExit)
            {
                shutdown.Cancel();
            }
        }

        Console.WriteLine("Awaiting commands...");
        try
        {
            await serverTask;
        }
        catch (OperationCanceledException)
        {
        }
        return 0;
    }

    private static bool IsShutdownCommand(string[] args)
        => args.Length == 1 && args[0].Equals("--exit", StringComparison.OrdinalIgnoreCase);
}
