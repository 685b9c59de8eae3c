/*
 * Bakes a node and everything upstream of it at bake resolution, moves the results out of memory,
 * and brings them back through the bake queue. Unbaking reverses this. BakeNode works out the
 * build order, reuses completed preview maps when preview and bake resolution match, and runs a
 * build with OnBakeNodeBuilt marking each built node as baked. RunBakeQueue passes every
 * baked-override node to BakeNodeSafely. That method reloads the stored maps and then either crops
 * them for a tiled or region build or resizes them for preview. All methods share state through
 * node flags (State, StateOverride, CacheStatus) and the session's per-cluster cache dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using Serilog;
using Region = DalsaTec.Gaea.Engine.Fx.Region;
using EngineSession = global::ProjectSession;

internal static class CacheBaker
{
    /// <summary>
    /// Built fresh on each read from the baked cluster path, the project file name without
    /// extension and the current project id, joined by lookup strings.
    /// </summary>
    internal static string CacheDescription =>
        $"{EngineSession.GetClusterPath(CacheClusters.Baked)}{StringTable.Lookup(21562)}{FileUtils.GetNameWithoutExtension(EngineSession.ProjectPath)}{StringTable.Lookup(21914)}{EngineSession.project.Id}{StringTable.Lookup(21562)}";

    /// <summary>
    /// Bakes the node and every node in its build order that is not already baked. A failure that
    /// reaches this method is logged and swallowed, and both handlers are detached so later builds
    /// do not mark nodes as baked.
    /// </summary>
    internal static void BakeNode(Node node)
    {
        try
        {
            if (node.Metadata.Name == StringTable.Lookup(22302))
                return;

            var context = new BuildContext
            {
                Cluster = CacheClusters.Baked,
                Resolution = GeneralExtensions.ToResolution(EngineSession.CurrentTerrainState.BakeResolution)
            };

            EngineSession.ClearPoolArrays();

            var buildOrder = BuildOrchestrator.GetBuildOrder(node);
            // Nodes that are already baked are left out, so the status count and the offload loop
            // cover only nodes this call handles. For example, a build order of five with two
            // baked gives three targets.
            var targets = buildOrder.Where(x => x.CacheStatus != NodeCacheStatus.Baked).ToList();

            ProgressReporter.SetStatus($"{StringTable.Lookup(22285)}{targets.Count}{StringTable.Lookup(22367)}{context.Resolution}{StringTable.Lookup(22845)}");

            // When the two resolutions are equal, a completed node's preview maps already are the
            // baked result, so they are copied instead of rebuilt. Otherwise every target is reset
            // to idle so the build recomputes it at bake resolution.
            if (EngineSession.CurrentTerrainState.PreviewResolution == EngineSession.CurrentTerrainState.BakeResolution)
            {
                var previewCaches = EngineSession.GetClusterDictionary(CacheClusters.Preview);
                var bakedCaches = EngineSession.GetClusterDictionary(CacheClusters.Baked);

                targets.Where(x => x.State == NodeState.Completed).ToList().ForEach(n =>
                {
                    // Only nodes that have preview maps and no baked entry are copied, so an
                    // existing baked entry is never overwritten and Add never meets a duplicate
                    // key.
                    if (!bakedCaches.ContainsKey(n.Id) && previewCaches.ContainsKey(n.Id))
                    {
                        bakedCaches.Add(n.Id, new CacheCollection());

                        foreach (var (port, cache) in previewCaches[n.Id])
                        {
                            // Each new cache goes through Copy and is tagged with the baked
                            // cluster, keeping it apart from the preview entry that is cleared
                            // after the build.
                            bakedCaches[n.Id].Add(port, new Cache
                            {
                                Data = cache.Data?.Copy(),
                                Thumbprint = cache.Thumbprint,
                                Node = n.Id,
                                Port = port,
                                Cluster = CacheClusters.Baked
                            });
                        }
                    }

                    // Every completed target gets the baked override here, including ones skipped
                    // because a baked entry existed. This keeps them out of the incomplete-build
                    // check below.
                    n.CacheStatus = NodeCacheStatus.Loaded;
                    n.StateOverride = StateOverride.Baked;
                });
            }
            else
            {
                targets.ForEach(x => x.State = NodeState.Idle);
                node.State = NodeState.Idle;
            }

            // Removing the handler before adding it leaves exactly one subscription per event,
            // even if an earlier failed call left it attached.
            BuildOrchestrator.NodeCompleted -= OnBakeNodeBuilt;
            BuildOrchestrator.NodeCompleted += OnBakeNodeBuilt;
            BuildOrchestrator.NodeFinished -= OnBakeNodeBuilt;
            BuildOrchestrator.NodeFinished += OnBakeNodeBuilt;

            BuildOrchestrator.RunBuild(node, context);

            // A target fails this check if it did not complete and has no override. The
            // dependencies are rebuilt, and the throw sends control to the catch block, which
            // detaches the handlers.
            if (targets.Any(x => x.State != NodeState.Completed && x.StateOverride == StateOverride.None))
            {
                BuildOrchestrator.BuildDependencies(node);
                node.InvalidateNode();
                throw new Exception(StringTable.Lookup(22830));
            }

            BuildOrchestrator.NodeFinished -= OnBakeNodeBuilt;
            BuildOrchestrator.NodeCompleted -= OnBakeNodeBuilt;

            EngineSession.ResetPurgeFlags(CacheClusters.Baked);

            // Each target's baked maps are offloaded, then its preview and baked entries are
            // dropped. RunBakeQueue then reloads every baked node from what was offloaded.
            foreach (var target in targets)
            {
                EngineSession.GetCacheCollection(target.Id, CacheClusters.Baked).Values.ToList().ForEach(x => x.Offload());
                EngineSession.ClearNodeCaches(target.Id, CacheClusters.Preview);
                EngineSession.ClearNodeCaches(target.Id, CacheClusters.Baked);
            }

            RunBakeQueue(false);
        }
        catch (Exception ex)
        {
            Log.Error(StringTable.Lookup(8415));
            Log.Error(TextNormalizer.Normalize(ex.ToString()));

            BuildOrchestrator.NodeFinished -= OnBakeNodeBuilt;
            BuildOrchestrator.NodeCompleted -= OnBakeNodeBuilt;
        }
    }

    /// <summary>
    /// Handles both completion events. Success or Skipped marks the node baked, and any other
    /// result throws.
    /// </summary>
    private static void OnBakeNodeBuilt(Node node, BuildResult result, BuildContext buildContext)
    {
        if (result == BuildResult.Success || result == BuildResult.Skipped)
        {
            node.StateOverride = StateOverride.Baked;
            node.State = NodeState.Baked;
            return;
        }

        throw new Exception(StringTable.Lookup(8476));
    }

    /// <summary>
    /// Unbakes the node, then each of its dependencies, with a one-based counter. With three
    /// dependencies the status runs from 1 of 3 to 3 of 3. The bake queue then reprocesses whatever
    /// is still marked baked.
    /// </summary>
    internal static void PrepareNodeCache(Node node)
    {
        var bakedCaches = EngineSession.GetClusterDictionary(CacheClusters.Baked);
        var dependencies = BuildOrchestrator.GetDependencyNodes(node);

        UnbakeNode(node, bakedCaches);

        int total = dependencies.Count();
        int current = 1;

        foreach (var dependency in dependencies)
        {
            ProgressReporter.SetStatus($"{StringTable.Lookup(10807)}{current}{StringTable.Lookup(10824)}{total}");
            UnbakeNode(dependency, bakedCaches);
            current++;
        }

        RunBakeQueue(false);
    }

    /// <summary>
    /// Reloads the baked maps of the node and of each dependency still overridden as baked, without
    /// changing bake flags. BakeNodeSafely throws if any reload fails.
    /// </summary>
    internal static void ReleaseNodeCache(Node node)
    {
        var dependencies = BuildOrchestrator.GetDependencyNodes(node);

        BakeNodeSafely(node);

        foreach (var dependency in dependencies)
        {
            if (dependency.StateOverride == StateOverride.Baked)
                BakeNodeSafely(dependency);
        }
    }

    /// <summary>
    /// Turns a baked node back into a completed node. A node whose maps are offloaded (CacheStatus
    /// Baked) is reloaded and resized first, so it still has preview data after the override is
    /// cleared.
    /// </summary>
    private static void UnbakeNode(Node node, Dictionary<int, CacheCollection> bakedCaches)
    {
        if (node.CacheStatus == NodeCacheStatus.Baked)
        {
            LoadBakedCaches(node);
            ApplyPreviewResize(node);
        }

        node.State = NodeState.Completed;
        node.StateOverride = StateOverride.None;
        node.Touch();

        // Offloaded copies are deleted only while the session still holds a baked entry for the
        // node. Ports without a primary cache are skipped by the null-conditional call.
        if (EngineSession.GetClusterDictionary(CacheClusters.Baked).ContainsKey(node.Id))
        {
            foreach (var cache in node.Outs.Select(port => EngineSession.FindPrimaryCache(node.Id, port.Name)))
            {
                cache?.DeleteOffloaded();
            }
        }

        // Both shown callers pass the session's baked cluster dictionary, so this drops the
        // in-memory baked entry after the offloaded data is deleted.
        bakedCaches.Remove(node.Id);
    }

    /// <summary>
    /// Unbakes every node that has the baked override. The array snapshot is taken first because
    /// UnbakeNode clears the override while the loop runs.
    /// </summary>
    public static void BakeAllNodes()
    {
        var bakedCaches = EngineSession.GetClusterDictionary(CacheClusters.Baked);
        var bakedNodes = GraphNodes.hbz.Where(x => x.StateOverride == StateOverride.Baked).ToArray();

        int total = bakedNodes.Length;
        int current = 1;

        foreach (var bakedNode in bakedNodes)
        {
            ProgressReporter.SetStatus($"{StringTable.Lookup(11196)}{current}{StringTable.Lookup(11224)}{total}");
            UnbakeNode(bakedNode, bakedCaches);
            current++;
        }
    }

    internal static List<Node> GetUnbakedNodes()
    {
        return GraphNodes.hcb.Where(IsNodeBakeable).ToList();
    }

    /// <summary>
    /// Unless bakeAll is set, a node that fails IsNodeBakeable is only flagged baked again and
    /// stays offloaded. The rest are reloaded by BakeNodeSafely, and progress is current over total
    /// times a constant, so 2 of 4 reports half that constant.
    /// </summary>
    internal static void RunBakeQueue(bool bakeAll = false)
    {
        ProgressReporter.SetStatus(StringTable.Lookup(11392));
        Task.Delay(NumericConstants.gnd(8)).Wait();
        Log.Information(StringTable.Lookup(11464));

        // The total is counted up front so the status shows a fixed total. current is incremented
        // before use, so it reads 1 to total.
        int total = GraphNodes.hbz.Count(x => x.StateOverride == StateOverride.Baked);
        int current = 0;

        foreach (var node in GraphNodes.hbz)
        {
            if (node.StateOverride == StateOverride.Baked)
            {
                current++;

                ProgressReporter.SetStatus($"{StringTable.Lookup(11509)}{current}{StringTable.Lookup(11492)}{total}{StringTable.Lookup(12236)}");

                if (!bakeAll && !IsNodeBakeable(node))
                {
                    Log.Debug($"{StringTable.Lookup(12226)}{node.Id}{StringTable.Lookup(12258)}{node.Name}");
                    node.CacheStatus = NodeCacheStatus.Baked;
                    node.StateOverride = StateOverride.Baked;
                    continue;
                }

                Log.Debug($"{StringTable.Lookup(12550)}{node.Id}{StringTable.Lookup(12258)}{node.Name}");
                BakeNodeSafely(node);
                ProgressReporter.SetProgress((float)current / total * NumericConstants.hqi(11));
            }
        }

        // This is reached only if no BakeNodeSafely call throws. If one does, the last status
        // stays in place.
        ProgressReporter.SetStatus("");
    }

    /// <summary>
    /// On any failure, every baked-override node, not just this one, is reset to idle and its baked
    /// caches are cleared. The error is then logged and a new exception is thrown.
    /// </summary>
    internal static void BakeNodeSafely(Node node)
    {
        try
        {
            LoadBakedCaches(node);

            // Cropping applies only during a build whose definition is tiled or region. Every
            // other case takes the preview resize.
            bool crop = EngineSession.CurrentBuildMode == BuildMode.Build;

            if (crop)
            {
                var type = EngineSession.CurrentBuildDefinition.Mode.Type;
                crop = type == BuildType.Tiled || type == BuildType.Region;
            }

            if (crop)
                CropBakedCaches(node);
            else
                ApplyPreviewResize(node);
        }
        catch (Exception ex)
        {
            foreach (var bakedNode in GraphNodes.hbz.Where(x => x.StateOverride == StateOverride.Baked))
            {
                bakedNode.StateOverride = StateOverride.None;
                bakedNode.State = NodeState.Idle;
                EngineSession.ClearNodeCaches(bakedNode.Id, CacheClusters.Baked);

                Log.Information($"{StringTable.Lookup(13309)}{node.Id}{StringTable.Lookup(13064)}{node.Name}{StringTable.Lookup(13679)}");
            }

            Log.Error(StringTable.Lookup(13969));
            Log.Error(TextNormalizer.Normalize(ex.ToString()));
            throw new Exception(StringTable.Lookup(13958));
        }
    }

    /// <summary>
    /// For each output port, a placeholder map is stored in the baked cluster and Reload is called
    /// on it. A reloaded width above the placeholder constant marks the node completed, and
    /// anything else marks the cache stale. With no output ports, the node is only flagged loaded.
    /// Any exception resets the node and is rethrown with an empty message.
    /// </summary>
    private static void LoadBakedCaches(Node node)
    {
        try
        {
            foreach (var port in node.Outs)
            {
                var cache = EngineSession.CreateCache(node.Id, port.Name, new Map(GeneralExtensions.ToResolution(NumericConstants.gnd(29)), 1), CacheClusters.Baked);
                cache.Reload();

                var data = cache.Data;

                if (data != null && data.Resolution.X > NumericConstants.gnd(29))
                    node.State = NodeState.Completed;
                else
                    cache.IsStale = true;
            }

            node.CacheStatus = NodeCacheStatus.Loaded;
        }
        catch (Exception)
        {
            node.StateOverride = StateOverride.None;
            node.State = NodeState.Idle;
            EngineSession.ClearNodeCaches(node.Id, CacheClusters.Baked);
            throw new Exception("");
        }
    }

    /// <summary>
    /// Cuts each port's baked map to the current bucket for tiled builds. For region builds it
    /// crops to the current region and resizes bicubically to the secondary preset. The result is
    /// stored in the preview cluster and the baked entry is cleared. Failures reset the node to
    /// idle and are not rethrown.
    /// </summary>
    private static void CropBakedCaches(Node node)
    {
        try
        {
            foreach (var port in node.Outs)
            {
                var map = EngineSession.FindPrimaryCache(node.Id, port.Name).Data;
                var type = EngineSession.CurrentBuildDefinition.Mode.Type;

                if (type == BuildType.Tiled)
                {
                    map = TilingHelpers.PrepareBucketMap(map, BuildOrchestrator.currentBucket as Bucket);
                }
                else if (type == BuildType.Region)
                {
                    var region = (Region)BuildOrchestrator.currentBucket;
                    map = TilingHelpers.CropRegionMap(map, region);
                    map = Transformer.Resize(map, ResolutionPresets.SecondaryResolution, Transformer.ResizeMethod.HighQuality);
                }
                else
                {
                    // Any other build type leaves at the first port, before anything is stored or
                    // the baked entry is cleared.
                    return;
                }

                EngineSession.CreateCache(node.Id, port.Name, map, CacheClusters.Preview);
            }

            EngineSession.ClearNodeCaches(node.Id, CacheClusters.Baked);
        }
        catch (Exception)
        {
            node.StateOverride = StateOverride.None;
            node.State = NodeState.Idle;
            EngineSession.ClearNodeCaches(node.Id, CacheClusters.Baked);
        }
    }

    /// <summary>
    /// Returns true during a build when the node has a save definition, or when none of its outputs
    /// are connected. Otherwise it returns true only if IsConnectedTo holds for some node without
    /// the baked override. Outside a build, a node with connected outputs where only baked nodes
    /// satisfy IsConnectedTo returns false.
    /// </summary>
    internal static bool IsNodeBakeable(Node bakedNode)
    {
        bool bakeable = false;

        foreach (var node in GraphNodes.hbz)
        {
            if (node.StateOverride != StateOverride.Baked && NodeExtensions.HasConnectionTo(node, bakedNode))
            {
                bakeable = true;
                break;
            }
        }

        if (EngineSession.CurrentBuildMode == BuildMode.Build && bakedNode.SaveDefinition != null)
            return true;

        if (bakedNode.Outs.All(x => !x.IsConnected))
            return true;

        return bakeable;
    }

    /// <summary>
    /// Resizes baked-override nodes whose maps are still in memory (CacheStatus not Baked) to the
    /// current preview settings. It then offloads all baked maps unless ch.gwb is set.
    /// </summary>
    internal static void RefreshNodeCaches()
    {
        foreach (var node in GraphNodes.hbz)
        {
            if (node.StateOverride == StateOverride.Baked && node.CacheStatus != NodeCacheStatus.Baked)
                ApplyPreviewResize(node);
        }

        if (!ch.gwb)
            OffloadAllCaches();
    }

    /// <summary>
    /// FastOffload runs on every cache of every node in the baked cluster, and the entries stay in
    /// the dictionary.
    /// </summary>
    internal static void OffloadAllCaches()
    {
        var bakedCaches = EngineSession.GetClusterDictionary(CacheClusters.Baked);

        foreach (var entry in bakedCaches.SelectMany(x => x.Value))
        {
            entry.Value.FastOffload();
        }
    }

    /// <summary>
    /// Builds a preview map for each output port from its baked map. An offloaded node is reloaded
    /// through BakeNodeSafely first. The map is cut to the active bucket (with edge blending) or
    /// region, or kept whole, and resized only when its resolution differs from the preview size.
    /// Bicubic is used unless the app mode is default.
    /// </summary>
    internal static void ApplyPreviewResize(Node node)
    {
        var previewResolution = GeneralExtensions.ToResolution(EngineSession.CurrentTerrainState.PreviewResolution);

        if (node.CacheStatus == NodeCacheStatus.Baked)
            BakeNodeSafely(node);

        foreach (var port in node.Outs)
        {
            var cache = EngineSession.FindPrimaryCache(node.Id, port.Name);

            if (cache != null && cache.State != default)
                cache.Reload();

            // The copy is what gets cut and resized, so the cached baked map itself is not
            // reassigned here.
            var map = cache?.Data?.Copy();

            if (map != null)
            {
                var info = map.Info;
                var method = Transformer.ResizeMethod.HighQuality;

                if (EngineSession.AppMode == default)
                    method = Transformer.ResizeMethod.LinearFast;

                switch (EngineSession.ActivePortion)
                {
                    case CurrentPortion.Bucket:
                        map = TilingHelpers.CopyPortionParallel(map, BuildOrchestrator.currentBucket, EngineSession.CurrentBuildDefinition.Sizing.EdgeBlending);
                        if (map.Resolution != EngineSession.PreviewResolution)
                            map = Transformer.Resize(map, EngineSession.PreviewResolution, method);
                        break;

                    case CurrentPortion.Region:
                        map = TilingHelpers.CropRegionMap(map, (Region)BuildOrchestrator.currentBucket);
                        if (map.Resolution != EngineSession.PreviewResolution)
                            map = Transformer.Resize(map, EngineSession.PreviewResolution, method);
                        break;

                    case CurrentPortion.Whole:
                    default:
                        if (map.Resolution != EngineSession.PreviewResolution)
                            map = Transformer.Resize(map, previewResolution, method);
                        break;
                }

                // The baked map's Info is put back on the result, whatever the crop and resize
                // produced.
                map.Info = info;
                EngineSession.CreateCache(node.Id, port.Name, map, CacheClusters.Preview);
                // This runs once per port that has data, so a node with two outputs triggers it
                // twice.
                BuildOrchestrator.BuildDependencies(node);
            }
        }

        node.Touch();
    }

    /// <summary>
    /// Returns the build-order length and the summed render cost at the given resolution, divided
    /// twice by the same constant. Integer division truncates at each step, so a small total can
    /// come out as zero.
    /// </summary>
    public static (int, long) MeasureBakeCost(Node node, Resolution resolution)
    {
        var buildOrder = BuildOrchestrator.GetBuildOrder(node);
        long cost = buildOrder.Sum(x => NodeExtensions.EstimateRenderCost(x, resolution, false)) / NumericConstants.gnd(50) / NumericConstants.gnd(50);
        return (buildOrder.Count, cost);
    }
}
