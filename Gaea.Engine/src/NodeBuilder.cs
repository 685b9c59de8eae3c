/*
 * Builds a node together with everything it depends on, always building inputs before the nodes
 * that consume them. BuildNode gets that order from CollectDependencies. For each node that is not
 * already Ready and has no user override, it validates the node, applies variable bindings, clears
 * cached results, then runs the node's build under a stopwatch. A single BuildResult variable
 * carries the latest outcome through the loop, and both the completion event and the caller
 * receive it. The stopwatch, currentNode and IsDirty are instance state reused for every node in
 * the loop.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;
using EngineSession = global::ProjectSession;

/// <summary>
///     Builds node chains asynchronously
/// </summary>
internal class NodeBuilder
{
    /// <summary>
    /// One stopwatch is restarted for each node, so its elapsed time only ever covers the node
    /// being built at that moment.
    /// </summary>
    private readonly Stopwatch stopwatch = new();

    /// <summary>
    /// Holds the node whose Build is running and is cleared in the finally block; UpdateBuildTime
    /// reads it, so it must be set before timing ends.
    /// </summary>
    internal Node? currentNode;

    /// <summary>
    ///     Build context.
    /// </summary>
    internal PortableBuildContext Context { get; set; } = new();

    /// <summary>
    /// Set to true while each node is being processed, and cleared once that node finishes and
    /// before any event handler runs.
    /// </summary>
    public bool IsDirty { get; set; }

    /// <summary>
    /// Depth-first post-order walk: a node is added only after all of its inputs, so the list is a
    /// valid build order ending with the root. For example, if A has inputs B and C and both read
    /// D, the result is D, B, C, A.
    /// </summary>
    internal List<Node> CollectDependencies(Node node)
    {
        var list = new List<Node>(8);
        var visited = new HashSet<Node>(8);
        Visit(node);
        return list;

        void Visit(Node n)
        {
            // The visited set keeps a shared input from appearing twice and stops the recursion
            // from going round a cycle again.
            if (!visited.Add(n))
                return;

            foreach (var input in NodeOps.GetInputNodes(n))
                Visit(input);

            list.Add(n);
        }
    }

    internal (BuildResult, Map?) BuildNode(Node node)
    {
        var nodes = CollectDependencies(node).Distinct().ToList();

        // An engine that is already aborted returns at once without changing any node state and
        // without firing any event.
        if (State.Engine == EngineState.Aborted)
        {
            IsDirty = false;
            return (BuildResult.Aborted, null);
        }

        State.Engine = EngineState.Building;
        // Starts as Failed, so a build where every node is already Ready and none has an override
        // returns Failed.
        var buildResult = BuildResult.Failed;

        foreach (var n in nodes)
        {
            IsDirty = true;
            // A bypassed or muted node, and a node that is already Ready, is not rebuilt and fires
            // no NodeProcessed event.
            if (!ApplyStateOverride(node, n, ref buildResult) && n.State != NodeState.Ready)
            {
                try
                {
                    n.LastError = string.Empty;
                    // Cancellation is checked both before and after validation, so an abort that
                    // arrives while validation runs still stops the build before it starts.
                    if (State.Engine == EngineState.Aborted || Cancellation.IsCancelled)
                        throw new OperationCanceledException("Build aborted");

                    var errors = ValidateNode(n);
                    // ValidateNode has already marked the node Invalid; the exception sends
                    // control to the validation handler below.
                    if (errors.Any())
                        throw new NodeValidationException(GeneralExtensions.JoinLines(errors) ?? "");

                    if (State.Engine == EngineState.Aborted || Cancellation.IsCancelled)
                        throw new OperationCanceledException("Build aborted");

                    OnNodeStarting(n);

                    // Bindings are applied only when IsTrialLicense returns false, which leaves
                    // the node's own property values in place.
                    if (!EngineSession.IsTrialLicense())
                        ApplyVariableBindings(n);

                    n.State = NodeState.Building;
                    // The pooled array for this thumbprint and the cached "result" entry are
                    // dropped before building, so the build cannot return stale output.
                    EngineSession.RemoveThumbprintBuffer(n.Thumbprint);

                    if (EngineSession.GetClusterDictionary(Context.Cluster).TryGetValue(n.Id, out var caches))
                        caches?.Remove("result");

                    n.Touch();

                    // BuildTime stays at -1 if Build throws, because the stopwatch is only read
                    // once Build has returned.
                    n.BuildTime = -1;

                    stopwatch.Restart();

                    currentNode = n;
                    n.StartJob();
                    n.Build();

                    stopwatch.Stop();
                    UpdateBuildTime();

                    n.State = NodeState.Ready;
                    buildResult = BuildResult.Success;

                    ProgressReporter.SetProgress(-1f);

                    // If the node is no longer in the graph, the method returns straight away: the
                    // finally block still runs, but the remaining nodes, the idle state and the
                    // completion event are skipped.
                    if (!GraphNodes.ById.ContainsKey(n.Id))
                        return (BuildResult.Failed, null);
                }
                catch (OperationCanceledException)
                {
                    Log.Debug("Node build aborted");
                    NodeOps.ReleaseInputs(n);
                    buildResult = BuildResult.Aborted;
                }
                catch (NodeValidationException ex)
                {
                    // Validation failures are logged at Debug level in the default build mode and
                    // at Warning level in every other mode.
                    if (EngineSession.CurrentBuildMode == default)
                        Log.Debug(ex.Message);
                    else
                        Log.Warning(ex.Message);

                    NodeOps.ReleaseInputs(n);
                    n.LastError = ex.Message;
                    n.State = NodeState.Invalid;
                    buildResult = BuildResult.Failed; //  Doesn't stop downstream node builds
                }
                catch (NodeFailedException ex)
                {
                    NodeOps.ReleaseInputs(n);
                    n.LastError = ex.Message;
                    Log.Warning($"{n.Id}({n.Name}): Unable to process. {ex.Message}");
                    n.State = NodeState.Invalid;
                    buildResult = BuildResult.Failed; //  Doesn't stop downstream node builds
                }
                catch (Exception ex)
                {
                    NodeOps.ReleaseInputs(n);

                    // Only an error that is not caused by cancellation is logged and marks the
                    // node Invalid; either way the build reports Failed.
                    if (!Cancellation.IsCancelled)
                    {
                        Log.Error($"{n.Id}({n.Name}): Execution error. {ex.Message}");
                        n.State = NodeState.Invalid;
                        buildResult = BuildResult.Failed;
                    }
                    else
                    {
                        buildResult = BuildResult.Failed;
                    }
                }
                finally
                {
                    currentNode = null;
                    // Reports the share of graph nodes that are neither muted nor bypassed. For
                    // example, with 10 nodes of which 2 are muted, the value is 8/10 = 0.8.
                    ProgressReporter.SetProgress(
                        (float)GraphNodes.All.Count(x => x.State is not (NodeState.Muted or NodeState.ReadyBypass)) /
                        GraphNodes.All.Length);
                    IsDirty = false;
                    n.LastUpdate = DateTime.Now;
                }

                // NodeProcessed fires only for dependencies; the root's outcome is reported
                // through BuildCompleted instead.
                if (n != node)
                {
                    IsDirty = false; //  Don't want to hold this up
                    OnNodeProcessed(n, buildResult, Context);
                }
            }
        }

        State.SetEngineIdle(true);

        IsDirty = false; //  Don't want to hold this up
        OnBuildCompleted(node, buildResult, Context);

        // The map comes from the context cache of the root node; it is null when no matching cache
        // entry exists.
        return (buildResult, Context.GetCache(node.Id, StringTable.Lookup(740))?.Data);
    }

    /// <summary>
    ///     Tells if the node has a user override in the root build and also protects against that override when it's not the
    ///     root build
    /// </summary>
    /// <param name="node">
    ///     The root node
    /// </param>
    /// <param name="n">
    ///     The node currently being processed
    /// </param>
    /// <param name="result">
    ///     The result of the build
    /// </param>
    /// <returns>
    ///     Whether or not the override is applicable
    /// </returns>
    private static bool ApplyStateOverride(Node node, Node n, ref BuildResult result)
    {
        // Sets the shared result and the state of the root node passed in, then returns true so
        // the caller skips building n.
        switch (n.StateOverride)
        {
            case StateOverride.Bypassed:
                result = BuildResult.Success; //  Stop building downstream nodes
                node.State = NodeState.ReadyBypass;
                return true;
            case StateOverride.UserMute:
                result = BuildResult.Aborted;
                node.State = NodeState.Muted;
                return true;
        }

        return false;
    }

    /// <summary>
    ///     Updates the elapsed build time
    /// </summary>
    private void UpdateBuildTime()
    {
        // Copies the elapsed milliseconds to whichever node is current; it does nothing when there
        // is no current node.
        if (currentNode != null)
            currentNode.BuildTime = stopwatch.ElapsedMilliseconds;
    }

    /// <summary>
    ///     Processes the validity of the node. Checks to ensure the proper inputs are present and connected.
    /// </summary>
    /// <param name="n">
    ///     The node to check validity for.
    /// </param>
    /// <returns>
    ///     A collection of errors, if any
    /// </returns>
    private string[] ValidateNode(Node n)
    {
        // An empty result returns early and leaves the node's state untouched.
        var errs = n.CheckValidity();
        if (!errs.Any())
            return errs;

        Log.Information("Node {NodeName}. Invalid node", n.Name);
        foreach (var text in errs)
            Log.Information($"{n}({{NodeName}}). {{Text}}.{text}", n.Name, text);

        n.State = NodeState.Invalid;
        n.LastUpdate = DateTime.Now;
        IsDirty = false;
        return errs;
    }

    /// <summary>
    ///     Processes variable bindings for node. If there are bindings for the node, their respective
    ///     variables are copied over to the property.
    /// </summary>
    /// <param name="node">
    ///     The node.
    /// </param>
    /// <remarks>
    ///     This method also determines which variables have no bindings and performs global
    ///     adjustments for those existing nodes. This ensures node default value changes don't throw off random node test
    ///     results.
    /// </remarks>
    public static void ApplyVariableBindings(Node node)
    {
        // Only bindings whose Node matches this node's Id are used; properties are matched by
        // exact name.
        var array = AssetAutomation.Bindings.Where(x => x.Node == node.Id).ToArray();
        var properties = NodeOps.GetProperties(node);

        if (array.Any())
        {
            // We have bindings for the node

            foreach (var binding in array)
            {
                var propertyInfo = properties.FirstOrDefault(a => a.Name == binding.Property);
                if (propertyInfo == null)
                {
                    Log.Error(
                        $"Unable to bind variable {binding.Variable} to node {node.Id}.{binding.Property}. Node property does not exist.");
                    continue;
                }

                try
                {
                    // A missing variable or a failed conversion throws, and the catch below logs
                    // it and goes on to the next binding.
                    var variable = AssetAutomation.Variables[binding.Variable];
                    if (propertyInfo.PropertyType == typeof(float))
                    {
                        // Special case for float, so it can look up its ranges
                        var num = Convert.ToSingle(variable.Value);
                        // Float values go through ResolveFloat under the key made of the node id,
                        // a dot and the property name, for example "12.Height".
                        num = AssetAutomation.ResolveFloat($"{node.Id}.{propertyInfo.Name}", num);
                        propertyInfo.SetValue(node, num);
                    }
                    else
                    {
                        // A Selection variable bound to a property that is not an int is converted
                        // with Enum.ToObject to the property's enum type; every other type goes
                        // through Convert.ChangeType.
                        if (variable.Type == VarType.Choice && propertyInfo.PropertyType != typeof(int))
                            propertyInfo.SetValue(node,
                                Enum.ToObject(propertyInfo.PropertyType, variable.Value));
                        else
                            propertyInfo.SetValue(node,
                                Convert.ChangeType(variable.Value, propertyInfo.PropertyType));
                    }
                }
                catch (Exception)
                {
                    Log.Error(
                        $"Unable to bind variable {binding.Variable} to node {node.Id}.{binding.Property}. Check node property type.");
                }
            }
        }
        else
        {
            /*
             * Node exists but it doesn't have bindings. If it's a float, check to see if we should change the value.
             * This is a minor dirty hack to provide an easier workflow but still prevent random test corruption.
             */
            foreach (var propertyInfo in properties)
            {
                var key = $"{node.Id}.{propertyInfo.Name}";
                // Only float properties that have an entry in Expressions are re-resolved; every
                // other property keeps its value.
                if (!AssetAutomation.Expressions.ContainsKey(key) || propertyInfo.PropertyType != typeof(float))
                    continue;

                var num = (float)propertyInfo.GetValue(node);
                num = AssetAutomation.ResolveFloat($"{node.Id}.{propertyInfo.Name}", num);
                propertyInfo.SetValue(node, num);
            }
        }
    }

    #region NodeStarting Event

    /// <summary>
    ///     Event that is called when a node job is about to start
    /// </summary>
    internal delegate void NodeStartingHandler(Node node);

#pragma warning restore CS1591

    /// <summary>
    ///     Occurs when the start of a node job has been triggered
    /// </summary>
    internal event NodeStartingHandler? NodeStarting;

    /// <summary>
    ///     Execute the NodeStarting event
    /// </summary>
    /// <param name="node">
    ///     The node that is about to be built
    /// </param>
    private void OnNodeStarting(Node node)
    {
        // Fires after validation succeeds and before bindings are applied or the node's state
        // changes to Building.
        NodeStarting?.Invoke(node);
    }

    #endregion

    #region BuildCompleted Event

    /// <summary>
    ///     Event that is called when a node graph build completes
    /// </summary>
    internal delegate void BuildCompletedHandler(Node node, BuildResult p1, BuildContext buildContext);

    /// <summary>
    ///     Occurs when node graph build has completed
    /// </summary>
    internal event BuildCompletedHandler? BuildCompleted;

    /// <summary>
    ///     Execute the BuildCompleted event.
    /// </summary>
    /// <param name="node">
    ///     The root node
    /// </param>
    /// <param name="a">
    ///     The type of build
    /// </param>
    /// <param name="buildContext">
    ///     The build context
    /// </param>
    private void OnBuildCompleted(Node node, BuildResult a, BuildContext buildContext)
    {
        // The progress prefix and status are cleared before handlers run, so handlers may set new
        // ones.
        ProgressReporter.SetPrefix("");
        ProgressReporter.SetStatus("");
        IsDirty = false;
        BuildCompleted?.Invoke(node, a, buildContext);
    }

    #endregion

    #region NodeProcessed Event

    /// <summary>
    ///     Event that is called when a dependency node has been processed
    /// </summary>
    internal delegate void NodeProcessedHandler(Node node, BuildResult p1, BuildContext buildContext);

    /// <summary>
    ///     Occurs when a dependency node has been processed
    /// </summary>
    internal event NodeProcessedHandler? NodeProcessed;

    /// <summary>
    ///     Execute the NodeProcessed event.
    /// </summary>
    /// <param name="node">
    ///     The processed node
    /// </param>
    /// <param name="a">
    ///     The type of build
    /// </param>
    /// <param name="buildContext">
    ///     The build context
    /// </param>
    private void OnNodeProcessed(Node node, BuildResult a, BuildContext buildContext)
    {
        NodeProcessed?.Invoke(node, a, buildContext);
    }

    #endregion
}
