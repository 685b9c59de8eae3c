/*
 * The command line's start: parses Cli/Arguments in long/short mode (--Operation, -f), as the editor
 * and the build manager write them and as SwarmHost parses the same options, maps them onto one
 * SwarmRequest and runs it through SwarmRunner. Ctrl+C cancels the run's token. Exit codes: 2 for
 * argument errors (with usage on stderr), 1 for a failed run, 0 for success.
 */
using Ookii.CommandLine;

namespace DalsaTec.Gaea.Swarm.Cli;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };

        var parser = new CommandLineParser<Arguments>(new ParseOptions { Mode = ParsingMode.LongShort });
        Arguments? arguments;
        SwarmRequest request;
        try
        {
            arguments = parser.Parse(args);
            if (arguments is null)
            {
                Console.WriteLine(parser.GetUsage());
                return 0;
            }
            request = ToRequest(arguments);
        }
        catch (Exception ex) when (ex is CommandLineArgumentException or ArgumentException)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            Console.Error.WriteLine();
            Console.Error.WriteLine(parser.GetUsage());
            return 2;
        }

        var runner = new SwarmRunner();
        if (!arguments.Silent)
        {
            runner.ProgressChanged += p =>
            {
                if (!string.IsNullOrEmpty(p.Message))
                {
                    Console.WriteLine(p.Message);
                }
            };
        }

        try
        {
            SwarmResult result = await runner.RunAsync(request, cancellation.Token);
            if (result.Success)
            {
                Console.WriteLine(result.Message);
                return 0;
            }
            Console.Error.WriteLine($"Error: {result.Status}: {result.Message}");
            if (result.Status != SwarmResultStatus.InvalidSpecification)
            {
                return 1;
            }
            Console.Error.WriteLine();
            Console.Error.WriteLine(parser.GetUsage());
            return 2;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Empty text options and zero numbers mean "not given". Paths are made absolute here, because
    /// the engine's start moves the working directory to the program's folder. The network build's
    /// options (Buckets, NetworkBuild, Merge) have no place on SwarmRequest, so they go no further.
    /// </summary>
    internal static SwarmRequest ToRequest(Arguments arguments)
    {
        if (!Enum.TryParse(arguments.Operation, true, out SwarmOperation operation))
        {
            throw new ArgumentException($"Unknown operation '{arguments.Operation}'.");
        }
        static string? Given(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
        static string? FullPath(string? value) => Given(value) is { } path ? Path.GetFullPath(path) : null;
        return new SwarmRequest
        {
            ProjectFile = FullPath(arguments.Filename) ?? "",
            BuildPath = FullPath(arguments.BuildPath),
            VariablesFile = FullPath(arguments.Vars),
            Variables = arguments.V,
            OrderedVariables = arguments.Va,
            Seed = arguments.Seed,
            Resolution = arguments.Resolution > 0 ? arguments.Resolution : null,
            TargetNode = arguments.TargetNode,
            Region = Given(arguments.Region),
            Profile = Given(arguments.Profile),
            IgnoreCache = arguments.IgnoreCache,
            SafeMode = arguments.SafeMode,
            Operation = operation,
            ReportPath = FullPath(arguments.Report),
            BudgetPath = FullPath(arguments.Budget),
            BaselinePath = FullPath(arguments.Baseline),
            ComparisonPath = FullPath(arguments.Current),
            DetailedDiagnostics = arguments.DetailedDiagnostics,
        };
    }
}
