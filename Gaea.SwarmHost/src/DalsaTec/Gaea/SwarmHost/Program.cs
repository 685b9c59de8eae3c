/*
 * Starts the swarm host: parses the process arguments, configures MessagePack serialization and
 * engine state, then starts a server that receives commands and hands them to the shared command
 * processor. Ctrl+C is turned into cancellation of one shared token instead of ending the process,
 * and that token stops both the server and any running command. A launch command other than a lone
 * --exit runs locally once the coordinator reports the server ready, and a result asking to exit
 * stops the server and returns its exit code. Otherwise the host waits on the server until
 * shutdown and then disconnects.
 */
using MessagePack;
using MessagePack.Resolvers;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Services.Commands;
using Serilog;
using System.Linq;

namespace DalsaTec.Gaea.SwarmHost;

public static partial class Program
{
    private const string AppId = "DalsaTec.Gaea.SwarmHost.v3";

    public static async Task<int> Main(string[] args)
    {
        CancellationTokenSource shutdown = new();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            shutdown.Cancel();
        };

        LegacyArgumentParser parser = new();
        BuildRunner runner = new();
        SwarmCommandProcessor commandProcessor = new(parser, runner);
        SwarmHostCoordinator coordinator = new();
        Arguments parsedArgs;
        try
        {
            // Invalid arguments end the process with exit code 2 before any engine or server setup
            // takes place.
            parsedArgs = parser.Parse(args);
            EnsureHeadlessModeIfNeeded(parsedArgs);
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERROR! Invalid arguments: " + ex.Message);
            return 2;
        }

        // The generated resolver is tried first, with the contractless resolver covering types it
        // doesn't handle; the options are stored globally for the engine's serialization helpers.
        MessagePackSerializerOptions messagePackOptions = MessagePackSerializerOptions.Standard
            .WithResolver(CompositeResolver.Create(
                GeneratedMessagePackResolver.Instance,
                ContractlessStandardResolver.Instance));
        SerializationExtensions.StaticOptions = messagePackOptions;
        ConfigurationService.EnsureDirectories();
        if (WorldCreatorExtractService.IsValid())
        {
            WorldCreatorExtractService.Apply();
        }

        AppDomain.CurrentDomain.AppendPrivatePath("wcnodes");
        Build.Initialize(Prefs.CurrentAsset);

        SwarmEnvironment environment = new();
        if (environment.Debug)
        {
            Logger.Enable(new SerilogLogger());
        }

        Log.Information("Initializing swarm host.");
        Log.Debug("Swarm host debugging is enabled.");
        Log.Information("Swarm host process identifier: {ProcessId}", environment.ProcessId);

        SwarmPipeServer server = new(
            environment.ProcessId,
            AppId,
            Constants.Network.MaxMessageSize,
            CompressionLibrary.Brotli,
            commandProcessor,
            (message, ct) =>
            {
                // Each message delivered through this callback is written to standard output after
                // a line holding the instance key.
                Console.WriteLine(Prefs.InstanceKey);
                Console.WriteLine(message);
                return Task.CompletedTask;
            });

        // The server is started before the launch command runs and isn't awaited here, so it can
        // accept commands while that command executes.
        Task serverRunTask = server.RunAsync(shutdown.Token);

        bool processedInitialCommand = false;
        // A lone --exit given at launch is not executed locally; the host goes on to the waiting
        // paths below.
        if (args.Any() && !IsShutdownCommand(args))
        {
            await coordinator.EnsureServerReadyAsync(args, shutdown.Token);
            SwarmCommandResult result = await commandProcessor.ExecuteAsync(
                args,
                output => Console.WriteLine(output),
                shutdown.Token);
            processedInitialCommand = true;
            if (result.ShouldExit)
            {
                shutdown.Cancel();
                await SafeWait(serverRunTask);
                // The server task is awaited before disconnecting, so shutdown finishes in order
                // before the command's exit code is returned.
                await SafeWait(SwarmPipeServer.DisconnectAsync(environment.ProcessId));
                return result.ExitCode;
            }
        }

        // In name-only or debug-client mode the host doesn't announce that it is waiting for
        // commands; it waits on the server task, disconnects and exits with 0.
        if (environment.NameOnly || !string.IsNullOrEmpty(environment.DebugClient))
        {
            await SafeWait(serverRunTask);
            await SafeWait(SwarmPipeServer.DisconnectAsync(environment.ProcessId));
            return 0;
        }

        if (!processedInitialCommand)
        {
            Console.WriteLine("Awaiting commands...");
        }

        // Unlike the branches above, these tasks are awaited directly, so a faulted or cancelled
        // server task propagates out of Main.
        await serverRunTask;
        await SwarmPipeServer.DisconnectAsync(environment.ProcessId);
        return 0;
    }

    private static bool IsShutdownCommand(string[] args)
    {
        return args.Length == 1 && args[0].Equals("--exit", StringComparison.OrdinalIgnoreCase);
    }
}
