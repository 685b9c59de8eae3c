using DalsaTec.Gaea.Nodes;
using Serilog;

namespace DalsaTec.Gaea.SwarmHost;

/// <summary>
/// Runs already-parsed legacy build command arguments using the host's service-backed build pipeline.
/// </summary>
internal sealed class SwarmCommandProcessor
{
    private readonly LegacyArgumentParser _parser;
    private readonly BuildRunner _buildRunner;
    /// <summary>
    /// Allows one command at a time, because BuildRunner and the engine state are shared.
    /// </summary>
    private readonly SemaphoreSlim _buildGate = new(1, 1);

    public SwarmCommandProcessor(LegacyArgumentParser parser, BuildRunner buildRunner)
    {
        _parser = parser;
        _buildRunner = buildRunner;
    }

    public async Task<SwarmCommandResult> ExecuteAsync(string[] args, Action<string> output, CancellationToken cancellationToken)
    {
        // Waiting honours cancellation, so a queued command is abandoned on shutdown without
        // taking the gate.
        await _buildGate.WaitAsync(cancellationToken);
        try
        {
            // --exit is checked before parsing, so it is accepted even though it is not a build
            // argument.
            if (IsShutdownCommand(args))
            {
                output("Shutting down SwarmHost.");
                return new SwarmCommandResult(0, ShouldExit: true);
            }

            Arguments processArgs;
            try
            {
                processArgs = _parser.Parse(args);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to parse SwarmHost arguments.");
                output("ERROR! Invalid arguments: " + ex.Message);
                return new SwarmCommandResult(2);
            }

            var fileToLoad = processArgs.Filename?.Trim();
            // Exit code 2 marks argument or input errors, separate from build failure, which
            // returns 1.
            if (string.IsNullOrWhiteSpace(fileToLoad) || !File.Exists(fileToLoad))
            {
                output("ERROR! File not found: " + fileToLoad);
                return new SwarmCommandResult(2);
            }

            BuildRunResult result = _buildRunner.Run(processArgs, output, cancellationToken);
            if (result.Status != BuildRunStatus.Success && !string.IsNullOrWhiteSpace(result.Message))
            {
                output("ERROR! " + result.Message);
            }

            // Sent after every build, whether it succeeded or failed.
            output("Idle. Awaiting command...");
            return new SwarmCommandResult(result.ExitCode);
        }
        finally
        {
            _buildGate.Release();
        }
    }

    private static bool IsShutdownCommand(string[] args)
    {
        return args.Length == 1 && args[0].Equals("--exit", StringComparison.OrdinalIgnoreCase);
    }
}
