/*
 * Applies command-line overrides and variable values to the engine's current asset, then builds
 * the dependency tree node by node and starts export of each node once it is current, returning a
 * BuildRunResult whose exit code is 0 on success and 1 on failure. Run is the entry point: it
 * resets per-run state, applies resolution and build-path overrides before variables, subscribes
 * to engine build events, and unsubscribes and drops the output callback in a finally block.
 * Failures are detected by the BuildFinished handlers, which set shared fields that the build loop
 * checks after each node. Cancellation surfaces as OperationCanceledException rather than as a
 * result.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using Serilog;
using System.Linq;

namespace DalsaTec.Gaea.SwarmHost;

/// <summary>
/// Result of one build run.
/// </summary>
internal readonly record struct BuildRunResult(BuildRunStatus Status, string? Message = null)
{
    /// <summary>
    /// Outcome of the build.
    /// </summary>
    public BuildRunStatus Status { get; init; } = Status;

    /// <summary>
    /// Error message, if any.
    /// </summary>
    public string? Message { get; init; } = Message;

    /// <summary>
    /// Process exit code for the result.
    /// </summary>
    public int ExitCode => Status == BuildRunStatus.Success ? 0 : 1;
}

/// <summary>
/// Runs one legacy Gaea command-line build and exports.
/// </summary>
internal sealed class BuildRunner
{
    /// <summary>
    /// Progress sink for the current run; it is set at the start of Run and cleared in its finally
    /// block, so handlers fired outside a run write nothing.
    /// </summary>
    private Action<string>? _output;
    /// <summary>
    /// Set by Build_BuildFinished when a node reports Failure; _failedNode keeps only the first
    /// failing node's name because of the ??= assignment.
    /// </summary>
    private bool _buildFailed;
    private string? _failedNode;

    /// <summary>
    /// Runs one legacy Gaea command-line build and exports.
    /// </summary>
    public BuildRunResult Run(Arguments args, Action<string> output, CancellationToken cancellationToken)
    {
        // Per-run state is reset first because one instance can run several builds, and a failure
        // flag left over from an earlier run would otherwise stop this one at its first node.
        _output = output;
        _buildFailed = false;
        _failedNode = null;
        ApplyBuildOverrides(args);
        ApplyVariables(args);
        // Subscribing happens only after overrides and variables are applied, so an exception from
        // ApplyVariables (unknown name, wrong -va count, unsupported file type) reaches the caller
        // without leaving handlers attached.
        SubscribeBuildEvents();
        try
        {
            return BuildAndExport(cancellationToken);
        }
        finally
        {
            UnsubscribeBuildEvents();
            _output = null;
        }
    }

    private BuildRunResult BuildAndExport(CancellationToken cancellationToken)
    {
        _output?.Invoke("Starting build...");
        Build.ResetGlobals(true);
        Node[] nodes = GetBuildableNodes();
        Log.Debug("Creating Build Path");
        Build.CreateBuildPath();
        Prefs.CurrentBuildMode = BuildMode.Export;
        Log.Information("Invalidating nodes");
        Build.InvalidateNodes();
        // One context built from the current asset's arguments is shared by every node build in
        // this run.
        BuildContext buildContext = new(Prefs.CurrentAsset.Arguments);
        Log.Information("Starting build");
        foreach (Node node in nodes)
        {
            // Cancellation is checked before each node, both through the token and through the
            // engine's AbortBuild flag; either one throws instead of returning a Failed result.
            cancellationToken.ThrowIfCancellationRequested();
            if (Prefs.AbortBuild)
            {
                throw new OperationCanceledException();
            }

            Log.Information("Building {NodeName}", node.Name);
            // Nodes that are already current are not rebuilt; the second check runs after the
            // build, so a node that has just become current is exported in the same pass, while a
            // node that stays non-current is not exported.
            if (node.State != NodeState.Current)
            {
                Build.BuildNode(node, buildContext);
            }

            if (node.State == NodeState.Current)
            {
                node.StartExport();
            }

            // A failure event raised while this node was building stops the loop at once, so later
            // nodes are neither built nor exported.
            if (_buildFailed)
            {
                return new BuildRunResult(BuildRunStatus.Failed, $"Build failed at node: {_failedNode}");
            }
        }

        if (_buildFailed)
        {
            return new BuildRunResult(BuildRunStatus.Failed, $"Build failed at node: {_failedNode}");
        }

        _output?.Invoke("Build finished.");
        return new BuildRunResult(BuildRunStatus.Success);
    }

    /// <summary>
    /// Nodes are ordered by descending X position, so nodes at X=300, 100 and 200 build in the
    /// order 300, 200, 100. For macro assets, the export MacroPort nodes from the whole node map
    /// are appended after the ordered tree.
    /// </summary>
    private static Node[] GetBuildableNodes()
    {
        if (Prefs.CurrentAsset.Type != AssetType.Macro)
        {
            return Build.DependencyTree.OrderByDescending(x => x.Position.X).ToArray();
        }

        List<Node> nodes = Build.DependencyTree.OrderByDescending(x => x.Position.X).ToList();
        Node[] exportNodes = Build.Nodes.Values
            .Where(x => x is MacroPort { Direction: TransferDirection.Export })
            .ToArray();
        nodes.AddRange(exportNodes);
        return nodes.ToArray();
    }

    private static void ApplyBuildOverrides(Arguments args)
    {
        // The resolution is applied only when it parses as an integer that is a defined
        // BuildResolution value; any other string is ignored silently, and the project's own
        // resolution stays.
        if (!string.IsNullOrWhiteSpace(args.resolution) &&
            int.TryParse(args.resolution, out int resolution) &&
            Enum.IsDefined(typeof(BuildResolution), resolution))
        {
            Prefs.CurrentAsset.Sizing.Resolution = resolution;
        }

        if (!string.IsNullOrWhiteSpace(args.buildpath))
        {
            Prefs.CurrentAsset.Output.Destination = args.buildpath;
        }
    }

    /// <summary>
    /// Variable sources are tried in priority order: the -v name/value map, then the positional -va
    /// list, then the vars file. The first non-empty source wins and the rest are ignored.
    /// </summary>
    private static void ApplyVariables(Arguments args)
    {
        if (args.v is { Count: > 0 })
        {
            Log.Information("Parsing variables from -v.");
            foreach (KeyValuePair<string, string> variable in args.v)
            {
                SetVariable(variable.Key, variable.Value);
            }

            return;
        }

        if (args.va is { Length: > 0 })
        {
            // Positional values are matched to declared variables in the dictionary's enumeration
            // order, so the counts must match exactly; for example, three declared variables with
            // two -va values throws.
            if (args.va.Length != Build.Variables.Count)
            {
                throw new InvalidOperationException("Variables passed by -va must equal the number of variables declared in the terrain file.");
            }

            int index = 0;
            foreach (KeyValuePair<string, Variable> variable in Build.Variables)
            {
                SetVariable(variable.Key, args.va[index++]);
            }

            return;
        }

        // A missing path, or a path to a file that does not exist, is not an error; in that case
        // no variables are applied.
        if (string.IsNullOrWhiteSpace(args.vars) || !File.Exists(args.vars))
        {
            return;
        }

        Log.Information("Parsing variables from {VariableFile}", args.vars);
        string extension = Path.GetExtension(args.vars);
        // The extension match is case-insensitive, so .JSON and .Txt are accepted; any other
        // extension throws.
        Dictionary<string, string>? variables = extension.ToLowerInvariant() switch
        {
            ".json" => SerializationExtensions.FromJson<Dictionary<string, string>>(File.ReadAllText(args.vars)),
            ".txt" => SerializationExtensions.FromFile<Dictionary<string, string>>(args.vars),
            _ => throw new InvalidOperationException($"Unsupported variable file type: {extension}")
        };

        // A null deserialization result applies no variables.
        if (variables is null)
        {
            return;
        }

        foreach (KeyValuePair<string, string> variable in variables)
        {
            SetVariable(variable.Key, variable.Value);
        }
    }

    /// <summary>
    /// An unknown name throws instead of being ignored, so a misspelled variable fails the run
    /// before any node is built; variables set earlier from the same source keep their new values.
    /// </summary>
    private static void SetVariable(string name, string value)
    {
        if (!Build.Variables.TryGetValue(name, out Variable? variable))
        {
            throw new KeyNotFoundException($"Unknown terrain variable: {name}");
        }

        variable.Value = value;
    }

    private void SubscribeBuildEvents()
    {
        Progress.ProgressUpdated += Progress_ProgressUpdated;
        Build.BuildStarted += Build_BuildStarted;
        Build.BuildFinished += Build_BuildFinished;
        // BuildFinishedReferenceCounting shares the same handler, so a failure reported through
        // either event marks the run as failed.
        Build.BuildFinishedReferenceCounting += Build_BuildFinished;
    }

    private void UnsubscribeBuildEvents()
    {
        Progress.ProgressUpdated -= Progress_ProgressUpdated;
        Build.BuildStarted -= Build_BuildStarted;
        Build.BuildFinished -= Build_BuildFinished;
        Build.BuildFinishedReferenceCounting -= Build_BuildFinished;
    }

    private void Build_BuildStarted(Node node)
    {
        Log.Information("[{NodeId}] {NodeName} - Build Started", node.Id, node.Name);
        _output?.Invoke($"Building {GetBuildTotals()}");
    }

    /// <summary>
    /// Only the first failure's node name is kept; later failures are still logged but don't change
    /// the message. A successful finish reports the count of current nodes over the total.
    /// </summary>
    private void Build_BuildFinished(Node node, BuildResult result, BuildContext buildContext)
    {
        if (result == BuildResult.Failure)
        {
            _buildFailed = true;
            _failedNode ??= node.Name;
            Log.Error("[{NodeId}] {NodeName} - Build Failed", node.Id, node.Name);
            return;
        }

        Log.Information("[{NodeId}] {NodeName} - Build Finished", node.Id, node.Name);
        _output?.Invoke($"Built {GetBuildTotals()}");
    }

    private static void Progress_ProgressUpdated()
    {
    }

    /// <summary>
    /// Both counts are zero-padded to two digits, so 7 current nodes out of 42 gives 07/42; counts
    /// of 100 or more print in full.
    /// </summary>
    private static string GetBuildTotals() => $"{Build.Nodes.Values.Count(x => x.State == NodeState.Current):00}/{Build.Nodes.Count:00}";
}
