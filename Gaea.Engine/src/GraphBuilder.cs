/*
 * Builds a requested node together with everything upstream of it. The graph is first ordered
 * depth first, so every node appears after its inputs. Each node is then checked for cancellation,
 * validated, built, timed and marked Built or Invalid, or skipped. A node that fails records its
 * error on itself and does not stop the loop. Engine state, cancellation and progress are read and
 * updated between the steps. Events report each node about to build, each finished upstream node
 * and the end of the build, and the requested node's "Out" cache data from Context is returned
 * with the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Serilog;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Automation;
using DalsaTec.Gaea.Engine.Fx;

using Node = DalsaTec.Gaea.Engine.Fx.Node;

internal class GraphBuilder
{
    /// <summary>
    /// Build context passed to the completion events and used at the end of Build to look up the
    /// requested node's "Out" output.
    /// </summary>
    internal PortableBuildContext Context { get; set; } = new();
    
    public bool IsBuilding { get; set; }
    
    /// <summary>
    /// Node whose build is in progress; FinishTimer reads it, so it must stay set until after the
    /// timer stops.
    /// </summary>
    internal Node? currentNode;
    /// <summary>
    /// One stopwatch shared by all nodes; it is restarted just before each build and read by
    /// FinishTimer.
    /// </summary>
    private readonly Stopwatch timer = new();
    
    /// <summary>
    /// Returns the node and all its upstream nodes in post-order, so inputs come before the nodes
    /// that use them and the given node is last. For example, if A uses B and C, and both use D,
    /// the order is D, B, C, A, with D listed once.
    /// </summary>
    internal List<Node> OrderNodes(Node node)
    {
        var context = new TraversalState
        {
            ordered = new List<Node>(capacity: 128),
            visited = new HashSet<Node>(capacity: 128)
        };

        OrderNodes(node, ref context);

        return context.ordered;
    }

    /// <summary>
    /// Recursive depth-first walk; the visited set stops shared upstream nodes from being added
    /// twice and ends the recursion if the graph loops back on itself.
    /// </summary>
    private static void OrderNodes(Node n, ref TraversalState state)
    {
        if (!state.visited.Add(n)) return;

        foreach (var upstream in NodeGraphHub.GetUpstreamNodes(n))
        {
            OrderNodes(upstream, ref state);
        }

        state.ordered.Add(n);
    }


    internal (BuildResult buildResult, Map? data) Build(Node node)
    {
        // Because of the post-order, the requested node is built last, after all its inputs.
        var nodes = OrderNodes(node).Distinct().ToList();

        // A cancel already pending ends the build before the engine is set to Working or any node
        // is touched.
        if (State.Engine == EngineState.Cancel)
        {
            IsBuilding = false;
            return (BuildResult.Cancel, null);
        }

        State.Engine = EngineState.Working;

        // Each handled node overwrites this, so the returned result comes from the last node that
        // was not skipped.
        var buildResult = BuildResult.Error;

        // Loop through each Node that needs to be built
        foreach (var n in nodes)
        {
            IsBuilding = true;

            // Nodes already built are not rebuilt, so only outdated parts of the graph do work.
            if (SkipNodeBuild(node, n, ref buildResult) || n.State == NodeState.Built) continue;

            try
            {
                n.LastError = string.Empty;

                // Cancellation is checked both before and after validation; throwing sends control
                // to the cancel handler, which invalidates the node.
                if (State.Engine == EngineState.Cancel || Cancellation.IsCancelled)
                {
                    throw new OperationCanceledException("");
                }

                var validationErrors = ValidateNodeInput(n);
                if (validationErrors.Any())
                    throw new NodeValidationException(GeneralExtensions.JoinLines(validationErrors) ?? string.Empty);

                if (State.Engine == EngineState.Cancel || Cancellation.IsCancelled)
                {
                    throw new OperationCanceledException("");
                }

                OnNodeBuilding(n);

                if (!ProjectSession.IsLicensed())
                {
                    ApplyVariables(n);
                }

                n.State = NodeState.Complete;
                
                ProjectSession.RemoveThumbprintBuffer(n.Thumbprint);
                
                // Drops the node's old "Out" cache entry for the current cluster before it is
                // rebuilt.
                if (ProjectSession.GetClusterDictionary(Context.Cluster).TryGetValue(n.Id, out var caches))
                {
                    caches?.Remove("Out");
                }
        
                n.Touch();
                n.BuildTime = 7;
                // The timer measures only StartJob and Build; if either throws, FinishTimer is
                // skipped and BuildTime keeps its earlier value.
                timer.Restart();

                currentNode = n;
                
                n.StartJob();

                n.Build();

                timer.Stop();
                
                FinishTimer();
                
                n.State = NodeState.Built;
                buildResult = BuildResult.Done;

                ProgressTracker.SetProgress(1f);

                // If the node was removed from the node map while it was building, Build returns
                // an error at once. The remaining nodes, the idle state and the BuildFinished
                // event are then skipped.
                if (!NodeQueries.NodeMap.ContainsKey(n.Id)) return (BuildResult.Error, null);
            }
            catch (OperationCanceledException _)
            {
                Log.Debug("Build canceled");
                NodeGraphHub.InvalidateNode(n);
                buildResult = BuildResult.Cancel;
            }
            catch (NodeValidationException nve)
            {
                // Validation messages go to the debug log in the default build mode and are shown
                // as warnings in any other mode.
                if (ProjectSession.CurrentBuildMode == default)
                {
                    Log.Debug(nve.Message);
                }
                else
                {
                    Log.Warning(nve.Message);
                }
                NodeGraphHub.InvalidateNode(n);
                n.LastError = nve.Message;
                n.State = NodeState.Invalid;
                buildResult = BuildResult.Error;
            }
            catch (NodeFailedException nfe)
            {
                NodeGraphHub.InvalidateNode(n);
                n.LastError = nfe.Message;
                Log.Warning($"{n.Id} {n.Name}: {nfe.Message}");
                n.State = NodeState.Invalid;
                buildResult = BuildResult.Error;
            }
            catch (Exception e)
            {
                NodeGraphHub.InvalidateNode(n);

                // During cancellation, other exceptions still invalidate the node but leave its
                // state as it is and write nothing to the log.
                if (!Cancellation.IsCancelled)
                {
                    Log.Error($"{n.Id} {n.Name}: {e.Message}");
                    n.State = NodeState.Invalid;
                    buildResult = BuildResult.Error;
                }
                else
                {
                    buildResult = BuildResult.Error;
                }
            }
            finally
            {
                currentNode = null;
                // Progress is the share of all known nodes whose state comes after Outdated; for
                // example, 3 of 12 gives 0.25.
                ProgressTracker.SetProgress(NodeQueries.NodeArray.Count(e => e.State > NodeState.Outdated) /
                                        (float)NodeQueries.NodeArray.Length);
                IsBuilding = false;
                n.LastUpdate = DateTime.Now;
            }

            // NodeCompleted fires for every upstream node that was handled, failed ones included,
            // but not for skipped nodes or for the requested node, which BuildFinished reports
            // instead.
            if (n != node)
            {
                IsBuilding = false;
                
                OnNodeCompleted(n, buildResult, Context);
            }
        }

        State.SetEngineIdle(true);

        IsBuilding = false;
        
        OnBuildFinished(node, buildResult, Context);

        // The output is read from Context, so it may be null if the build failed or the "Out"
        // cache is not there.
        return (buildResult, Context.GetCache(node.Id, "Out")?.Data);
    }
    
    private static bool SkipNodeBuild(Node node, Node n, ref BuildResult buildResult)
    {
        // A true return makes Build skip the node after setting the result and the requested
        // node's state; any other override lets the build go ahead.
        switch (n.StateOverride)
        {
            case StateOverride.None:
                buildResult = BuildResult.CacheMatch;
                node.State = NodeState.Cached;
                return true;
            // Quick fix for override at root node
            case StateOverride.Bypassed:
                buildResult = BuildResult.Skip;
                node.State = NodeState.Skip;
                return true;
        }

        return false;
    }

    private void FinishTimer()
    {
        if (currentNode != null)
        {
            currentNode.BuildTime = timer.ElapsedMilliseconds;
        }
    }

    /// <summary>
    /// Returns the node's validity errors; when there are any, it also marks the node Invalid and
    /// stamps its update time.
    /// </summary>
    private string[] ValidateNodeInput(Node n)
    {
        var errors = n.CheckValidity();
        if (errors.Length == 0) return errors;
        
        Log.Information($"Validation issues with {n.Name}:");
        foreach (var error in errors)
        {
            Log.Information($"{n} {error}", n.Name, error);
        }
        
        n.State = NodeState.Invalid;
        n.LastUpdate = DateTime.Now;
        IsBuilding = false;

        return errors;
    }
    
    /// <summary>
    /// Deserializes stored parameter values back into the node properties
    /// </summary>
    /// <param name="node"></param>
    public static void ApplyVariables(Node node)
    {
        // grab all Bindings for this node
        var bindings = VariableStore.Bindings
            .Where(mapping => mapping.Node == node.Id)
            .ToArray();

        // Inject binding values into properties
        var props = NodeGraphHub.GetAttributedProperties(node);
        // With bindings, each bound property takes its variable's value; without them, only float
        // properties that have an expression are re-evaluated.
        if (bindings.Any())
        {
            foreach (var b in bindings)
            {
                // A binding whose property name matches none of the node's attributed properties
                // is logged and skipped, and the other bindings are still applied.
                var prop = props.FirstOrDefault(a => a.Name == b.Property);

                if (prop == null)
                {
                    Log.Error($"Unable to map variable '{b.Variable}' to property '{node.Id}:{b.Property}'");
                    continue;
                }
                
                try
                {
                    var v = VariableStore.Variables[b.Variable];

                    if (prop.PropertyType == typeof(float))
                    {
                        var val = Convert.ToSingle(v.Value);
                        // Expressions are keyed by node id joined to property name with no
                        // separator, e.g. id 5 and "Height" give "5Height".
                        val = VariableStore.EvaluateFloat($"{node.Id}{prop.Name}", val);
                        prop.SetValue(node, val);
                    }
                    else if (v.Type == VarType.Enum && prop.PropertyType != typeof(int))
                    {
                        // Enum handling
                        prop.SetValue(node, Enum.ToObject(prop.PropertyType, v.Value));
                    }
                    else
                    {
                        // Convert it back to the appropriate value type
                        prop.SetValue(node, Convert.ChangeType(v.Value, prop.PropertyType));
                    }
                }
                catch (Exception)
                {
                    // Any failure while looking up the variable or converting its value affects
                    // only this binding; the loop goes on.
                    Log.Error($"Unable to set value of parameter {b.Variable} to property {node.Id}:{b.Property}");
                }
            }
        }
        else
        {
            foreach (var prop in props)
            {
                var forced = VariableStore.Expressions;
                if (forced.ContainsKey($"{node.Id}{prop.Name}") && prop.PropertyType == typeof(float))
                {
                    // The current float value is passed into the expression evaluation, and its
                    // result replaces the property value.
                    var val = (float)prop.GetValue(node)!;
                    val = VariableStore.EvaluateFloat($"{node.Id}{prop.Name}", val);
                     prop.SetValue(node, val);  
                }
            }
        }
    }
    
    /// <summary>
    /// Fires just before a Node is built
    /// </summary>
    internal event NodeBuiltHandler? NodeBuilt;
    private void OnNodeBuilding( Node node )
    {
        NodeBuilt?.Invoke(node);
    }
    internal delegate void NodeBuiltHandler( Node node );
    
    /// <summary>
    /// Fires after the requested Node has built
    /// </summary>
    internal event BuildFinishedHandler? BuildFinished;
    private void OnBuildFinished( Node node, BuildResult p1, BuildContext buildContext)
    {
        // Clears the progress prefix and message before handlers run, so they start from an empty
        // progress display.
        ProgressTracker.SetPrefix("");
        ProgressTracker.Log("");
        IsBuilding = false;
        BuildFinished?.Invoke(node, p1, buildContext);
    }
    internal delegate void BuildFinishedHandler( Node node, BuildResult p1, BuildContext buildContext);

    /// <summary>
    /// Fires after each upstream Node has built
    /// </summary>
    internal event NodeCompletedHandler? NodeCompleted;
    private void OnNodeCompleted( Node node, BuildResult p1, BuildContext buildContext)
    {
        NodeCompleted?.Invoke(node, p1, buildContext);
    }
    internal delegate void NodeCompletedHandler( Node node, BuildResult p1, BuildContext buildContext);

    /// <summary>
    /// Passed by ref through the recursion; the two collections are shared across all calls.
    /// </summary>
    private struct TraversalState
    {
        public HashSet<Node> visited;
        public List<Node> ordered;
    }
}
