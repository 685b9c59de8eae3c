/*
 * Executes one command at a time, both for the launch arguments and for commands handed over by
 * the host's server. A lone --exit is answered with an exit request; any other input is reparsed,
 * its project file is checked, and the build is passed to the runner as a request. Progress
 * messages from the runner reach the caller's output only for the duration of that run. Results
 * map to exit code 0 for success, 1 for a failed build and 2 for invalid arguments or a missing
 * file.
 */
using DalsaTec.Gaea.Swarm;
using Serilog;

namespace DalsaTec.Gaea.SwarmHost;

/// <summary>
/// Runs already-parsed legacy build command arguments through the Swarm library's SwarmRunner.
/// </summary>
internal sealed class SwarmCommandProcessor
{
    private readonly LegacyArgumentParser _parser;
    private readonly SwarmRunner _buildRunner;
    /// <summary>
    /// Allows one command at a time, because SwarmRunner and the engine state are shared.
    /// </summary>
    private readonly SemaphoreSlim _buildGate = new(1, 1);

    public SwarmCommandProcessor(LegacyArgumentParser parser, SwarmRunner buildRunner)
    {
        _parser = parser;
        _buildRunner = buildRunner;
    }

    public async Task<SwarmCommandResult> ExecuteAsync(string[] args, Action<string> output, CancellationToken cancellationToken)
    {
        // The wait honours the token, so a cancelled caller never holds the gate, and Release in
        // the finally block runs only after the wait succeeded, which keeps the count at most one.
        await _buildGate.WaitAsync(cancellationToken);
        try
        {
            // This check comes before parsing, so --exit needs no project file.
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

            // The file name is trimmed before the check; a null, blank or nonexistent path returns
            // code 2.
            var fileToLoad = processArgs.Filename?.Trim();
            if (string.IsNullOrWhiteSpace(fileToLoad) || !File.Exists(fileToLoad))
            {
                output("ERROR! File not found: " + fileToLoad);
                return new SwarmCommandResult(2);
            }

            // This local handler captures this call's output callback and drops empty progress
            // messages.
            void Progress(SwarmProgress progress)
            {
                if (!string.IsNullOrEmpty(progress.Message))
                {
                    output(progress.Message);
                }
            }

            SwarmResult result;
            // The handler is attached for each run and removed in finally, so a later command's
            // output doesn't receive this run's progress; the gate ensures only one handler is
            // attached at a time.
            _buildRunner.ProgressChanged += Progress;
            try
            {
                result = await _buildRunner.RunAsync(ToRequest(processArgs, fileToLoad), cancellationToken);
            }
            finally
            {
                _buildRunner.ProgressChanged -= Progress;
            }

            // A failed result without a message prints no error line but still returns 1.
            if (!result.Success && !string.IsNullOrWhiteSpace(result.Message))
            {
                output("ERROR! " + result.Message);
            }

            // This line is printed after every completed build, whether it succeeded or failed.
            output("Idle. Awaiting command...");
            return new SwarmCommandResult(result.Success ? 0 : 1);
        }
        finally
        {
            _buildGate.Release();
        }
    }

    /// <summary>
    /// Maps the legacy arguments onto a Swarm build request; an empty or unparsable resolution keeps
    /// the project's own.
    /// </summary>
    private static DalsaTec.Gaea.Swarm.SwarmRequest ToRequest(Arguments arguments, string file) => new()
    {
        ProjectFile = Path.GetFullPath(file),
        BuildPath = string.IsNullOrWhiteSpace(arguments.buildpath) ? null : arguments.buildpath,
        VariablesFile = string.IsNullOrWhiteSpace(arguments.vars) ? null : arguments.vars,
        Seed = arguments.seed,
        Variables = arguments.v,
        OrderedVariables = arguments.va,
        Resolution = int.TryParse(arguments.resolution, out int resolution) ? resolution : null,
        Region = arguments.region,
        Profile = arguments.profile,
        IgnoreCache = arguments.ignorecache,
        SafeMode = arguments.safemode,
        TargetNode = arguments.node,
    };

    /// <summary>
    /// Only exactly one argument equal to --exit, ignoring case, counts; --exit combined with other
    /// arguments is parsed as a build command.
    /// </summary>
    private static bool IsShutdownCommand(string[] args)
    {
        return args.Length == 1 && args[0].Equals("--exit", StringComparison.OrdinalIgnoreCase);
    }
}
