/*
 * Bakes a node and its ancestors at the project's bake resolution and turns the results into
 * preview caches, and can also undo a bake. Bake either copies existing preview caches into the
 * Bake cluster (when preview and bake resolutions match) or resets node state so the build runs
 * again. It then runs the build, marks each successful node as baked, offloads the bake caches and
 * calls FinishDebakedNodes to refresh previews. The debake paths reload bake data, rebuild
 * previews and clear the baked override. All of these methods share the Session cache clusters and
 * each node's State, StateOverride and CacheStatus fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using Transformer = DalsaTec.Gaea.Engine.Utilities.Transformer;
using Session = global::ProjectSession;
using Build = global::BuildOrchestrator;

namespace DalsaTec.Gaea.Engine.IO;

internal static class BakeService
{
    /// <summary>
    /// Built from the Bake cluster root, a hash of the project file's folder and the project id,
    /// and it ends with a trailing dash.
    /// </summary>
    internal static string BakeCachePath => $"{Session.GetCacheDirectoryRootPath(CacheClusters.Bake)}bake-{FileService.GetFolderHashPath(Session.ProjectFilePath)}-{Session.Project.Id}-";

    internal static string BakeProjectPath => $"{Session.BakedOutputDirectory}\\{Path.GetFileNameWithoutExtension(Session.ProjectFilePath)}";

    internal static void Bake(Node node)
    {
        try
        {
            // The context sends build output to the Bake cluster at the bake resolution instead of
            // the preview resolution.
            var context = new BuildContext() { Cluster = CacheClusters.Bake, Resolution = Session.ProjectSettings.BakeResolution.ToResolution() };

            Session.SetCacheCluster();
            // Only ancestors whose cache is not yet Complete are baked, so nodes baked earlier are
            // left alone.
            var nodesToBake = Build.FetchAncestors(node).Where(n => n.CacheStatus != NodeCacheStatus.Complete).ToList();
            Progress.Info($"Preparing to bake {nodesToBake.Count} Nodes to {context.Resolution}...");

            // When both resolutions match, preview data is already at bake size and can be copied
            // in; otherwise every node is reset to State None so the build produces it again.
            if (Session.ProjectSettings.PreviewResolution == Session.ProjectSettings.BakeResolution)
            {
                var previewCluster = Session.GetCacheCluster(CacheClusters.Preview);
                var bakeCluster = Session.GetCacheCluster();

                // Every clean node gets the Dirty status and the Baked override, even when no
                // preview cache was there to copy.
                nodesToBake.Where(n => n.State == NodeState.Clean).ToList().ForEach(n =>
                {
                    if (!bakeCluster.ContainsKey(n.Id))
                    {
                        if (previewCluster.ContainsKey(n.Id))
                        {
                            bakeCluster.Add(n.Id, new CacheCollection());
                            foreach (var kvp in previewCluster[n.Id])
                            {

                                var (pNm, p) = kvp;
                                // The data is copied so the bake entry and the preview entry do
                                // not share one map; the thumbprint is kept so the copy matches
                                // its source.
                                bakeCluster[n.Id].Add(pNm, new Cache() { Data = p.Data?.Copy(), Thumbprint = p.Thumbprint, Node = n.Id, Port = pNm, Cluster = CacheClusters.Bake});
                            }
                        }
                    }

                    n.CacheStatus = NodeCacheStatus.Dirty;
                    n.StateOverride = StateOverride.Baked;
                });
            }
            else
            {
                nodesToBake.ForEach(n => n.State = NodeState.None);
                node.State = NodeState.None;
            }

            // Removing the handler before adding it keeps a single subscription when Bake runs
            // more than once.
            Build.AncestorBuildFinished -= notBaking;
            Build.AncestorBuildFinished += notBaking;
            Build.BuildFinished -= notBaking;
            Build.BuildFinished += notBaking;

            Build.Begin(node, context);

            // A node that is still not clean and has no override was not built. The exception
            // thrown here is caught by this method's own catch, which only logs it, so callers of
            // Bake see no exception.
            if (nodesToBake.Any(n => n.State != NodeState.Clean && n.StateOverride == StateOverride.None))
            {
                Build.Cancel(node);

                Faults.Raise(node);
                throw new Exception("Node has failed to generate.");
            }

            Build.BuildFinished -= notBaking;
            Build.AncestorBuildFinished -= notBaking;

            Session.ClearCacheClusters(CacheClusters.Bake);

            // Each node's bake caches are offloaded and then both its preview and bake collections
            // are dropped; FinishDebakedNodes rebuilds the previews afterwards.
            foreach (var n in nodesToBake)
            {
                var caches = Session.GetCacheCluster(n.Id, CacheClusters.Bake).Values.ToList();
                caches.ForEach(cache => cache.Offload());

                Session.RemoveCacheCollection(n.Id, CacheClusters.Preview);
                Session.RemoveCacheCollection(n.Id, CacheClusters.Bake);
            }

            FinishDebakedNodes();
        }
        catch (Exception ex)
        {
            Log.Error("Baking failed.");
            Log.Error(FileHelper.CleanException(ex.ToString()));
            // The handlers are also detached on failure so a later build does not mark nodes as
            // baked.
            Build.BuildFinished -= notBaking;
            Build.AncestorBuildFinished -= notBaking;
        }

        // Called for each finished build. OK and Warning mark the node as baked; any other result
        // throws from inside the event callback.
        void notBaking(Node n, BuildResult result, BuildContext context)
        {
            switch (result)
            {
                case BuildResult.OK:
                case BuildResult.Warning:
                    n.StateOverride = StateOverride.Baked;
                    n.State = NodeState.Baked;
                    break;
                default:
                    throw new Exception("Unable to complete baking.");
            }
        }
    }

    internal static void Debake(Node node)
    {
        //get a reference to the bake cache and remove the node ID we're debaking
        var cache = Session.GetCacheCluster();
        // The target node is debaked first and is not counted in the progress total, so the
        // messages number only the ancestors, starting at 1.
        var nodes = Build.GetAncestors(node);

        DebakeNodeAndProcess(node, cache);
        var total = nodes.Count();
        var count = 1;
        foreach (var n in nodes)
        {
            Progress.Info($"Debaking node {count} of {total}");
            DebakeNodeAndProcess(n, cache);
            count += 1; //bump counter
        }
        FinishDebakedNodes();
    }

    internal static void UpdateAncestorPreviews(Node node)
    {
        var nodes = Build.GetAncestors(node);
        UpdatePreviews(node);
        foreach (var n in nodes)
        {
            // Ancestors are refreshed only if they carry the Baked override, while the node itself
            // is always refreshed.
            if (n.StateOverride == StateOverride.Baked)
            {
                UpdatePreviews(n);
            }
        }
    }

    private static void DebakeNodeAndProcess(Node node, Dictionary<int, CacheCollection> cache)
    {
        // A Complete node has its bake data reloaded and its preview rebuilt before its override
        // is cleared.
        if (node.CacheStatus == NodeCacheStatus.Complete)
        {
            DebakeNodeCacheAndDeleteData(node);
            PopulatePreviewCache(node);
        }

        node.State = NodeState.Clean;
        node.StateOverride = StateOverride.None;
        node.Touch();
        // Deletes offloaded data for each out port, skipping ports that have no cache.
        if (Session.GetCacheCluster().ContainsKey(node.Id))
        {
            //Turn dat cache off, deletes the cached portions
            foreach (var cache1 in node.Outs.Select(p => Session.GetCache(node.Id, p.Name)))
            {
                cache1?.DeleteOffloaded();
            }
        }
        // Also removes the node from the dictionary the caller passed in, which Debake and
        // DeBakeAllNodes take from the current cache cluster.
        cache.Remove(node.Id);
    }

    public static void DeBakeAllNodes()
    {
        var cache = Session.GetCacheCluster();
        // ToArray takes a snapshot first, because each DebakeNodeAndProcess call sets
        // StateOverride to None and would otherwise change the Where result during the loop.
        var nodes = Graph.Nodes.Where(n => n.StateOverride == StateOverride.Baked).ToArray();

        var total = nodes.Length;
        var count = 1;
        foreach (var n in nodes)
        {
            Progress.Info($"Debaking node {count} of {total}");
            DebakeNodeAndProcess(n, cache);
            count += 1; //bump counter
        }
    }

    internal static List<Node> BakedNodes()
    {
        // Uses Graph.AllNodes rather than Graph.Nodes and keeps each node for which
        // HaveInputsOrCacheBeenUpdated returns true.
        return Graph.AllNodes.Where(HaveInputsOrCacheBeenUpdated).ToList();
    }

    internal static void FinishDebakedNodes(bool skipStaleCheck = false)
    {
        Progress.Info("*Finalizing de-baking*");
        // Blocks the calling thread for 500 ms before the previews are refreshed.
        Task.Delay(500).Wait();

        Log.Information("Purging preview cache now...");

        // The total is counted separately from the loop; when it is zero the loop does not run, so
        // the percentage below never divides by zero.
        var total = Graph.Nodes.Count(n => n.StateOverride == StateOverride.Baked);
        var count = 0;
        foreach (var node in Graph.Nodes.Where(n => n.StateOverride == StateOverride.Baked))
        {
            count += 1;
            Progress.Info($"Loading previews for node {count} of {total}...");

            if (!skipStaleCheck)
            {
                // A node whose inputs and cache are unchanged is marked Complete and skipped, so
                // it gets no preview refresh and no percentage update.
                if (!HaveInputsOrCacheBeenUpdated(node))
                {
                    Log.Debug($"Marking node ID #{node.Id} {node.Name}");
                    node.CacheStatus = NodeCacheStatus.Complete;
                    node.StateOverride = StateOverride.Baked;
                    continue;
                }
            }

            Log.Debug($"Processing node ID #{node.Id} {node.Name}");

            UpdatePreviews(node);

            // For example, the 2nd node of 4 reports 2 / 4 * 100 = 50.
            Progress.Pct((float)count / (float)total * 100f);
        }

        Progress.Info("");
    }

    internal static void UpdatePreviews(Node node)
    {
        try
        {
            // Reloading the bake data first also sets CacheStatus to Dirty. Without that, the call
            // back from PopulatePreviewCache would recurse: with it, that call goes only one level
            // deep.
            DebakeNodeCacheAndDeleteData(node);

            // The reduced path is used only for an external inspection whose current build is
            // Local, Prime or LocalInspection.
            if (Session.CurrentBuildType == BuildType.ExternalInspection && (Session.CurrentBuildState.Type == BuildType.Local || Session.CurrentBuildState.Type == BuildType.Prime || Session.CurrentBuildState.Type == BuildType.LocalInspection))
            {
                PopulatePreviewCacheAndReduce(node);
            }
            else
            {
                PopulatePreviewCache(node);
            }
        }
        catch (Exception ex)
        {
            //if error, break cache so it's now considered errored
            var nodes = Graph.Nodes.Where(n => n.StateOverride == StateOverride.Baked);
            // On failure, every node with the Baked override, not just this one, loses its
            // override and state and has its bake collection removed. The new exception carries no
            // detail; the cause is only logged.
            foreach (var n in nodes)
            {
                n.StateOverride = StateOverride.None;
                n.State = NodeState.None;

                Session.RemoveCacheCollection(n.Id, CacheClusters.Bake);
                Log.Information($"Marking node ID #{n.Id} {n.Name} as erroneous");
            }
            Log.Error("Failed to build preview cache.");
            Log.Error(FileHelper.CleanException(ex.ToString()));
            throw new Exception("Failed to build preview cache.");
        }
    }

    private static void DebakeNodeCacheAndDeleteData(Node node)
    {
        try
        {
            foreach (var port in node.Outs)
            {
                //we need the bake source here, not the preview source
                var cache = Session.SetCache(node.Id, port.Name, new Map(8.ToResolution(), 1), CacheClusters.Bake);
                cache.Reload(true);

                var data = cache.Data;
                if (data != null && data.Resolution.X > 8)
                {
                    node.State = NodeState.Clean;
                }
                else
                {
                    cache.IsStale = true;
                }
            }
            node.CacheStatus = NodeCacheStatus.Dirty;
        }
        catch (Exception ex)
        {
            node.StateOverride = StateOverride.None;
            node.State = NodeState.None;
            Session.RemoveCacheCollection(node.Id, CacheClusters.Bake);
            // The node is reset before this is thrown, so callers see a node with no override and
            // no bake cache.
            throw new Exception($"bad");
        }
    }

    private static void PopulatePreviewCacheAndReduce(Node node)
    {
        try
        {
            foreach (var port in node.Outs)
            {
                // The data is read from whichever cluster is current.
                var data = Session.GetCache(node.Id, port.Name).Data;

                switch (Session.CurrentBuildState.Type)
                {
                    case BuildType.Local:
                    case BuildType.Prime:
                        // The "as" cast gives null if the current portion is not a Bucket.
                        data = TileHelper.CropFromTileToFile(data, Build.CurrentPortion as Bucket);
                        break;
                    case BuildType.LocalInspection:
                        data = TileHelper.CropToRegion(data, (Region)Build.CurrentPortion);
                        // The cropped inspection region is scaled to the viewport tile resolution.
                        data = Transformer.Resize(data, Viewport.TileResolution, Transformer.ResizeMethod.Hermite);
                        break;
                    default:
                        // Any other build type returns without writing a preview and leaves the
                        // bake collection in place.
                        return;
                }

                Session.SetCache(node.Id, port.Name, data, CacheClusters.Preview);
            }
            Session.RemoveCacheCollection(node.Id, CacheClusters.Bake);
        }
        catch (Exception)
        {
            // Failures here are swallowed: the node is reset and its bake collection is removed,
            // but nothing is thrown.
            node.StateOverride = StateOverride.None;
            node.State = NodeState.None;
            Session.RemoveCacheCollection(node.Id, CacheClusters.Bake);
        }
    }

    internal static bool HaveInputsOrCacheBeenUpdated(Node node)
    {
        var upToDate = false;

        // True when any node that is not baked matches this node through the upstream evaluation;
        // baked nodes are skipped.
        foreach (var n in Graph.Nodes)
        {
            if (n.StateOverride == StateOverride.Baked)
            {
                continue;
            }

            if (NodeHelper.EvaluateUpstreamForMatch(n, node))
            {
                upToDate = true;
                break;
            }
        }

        // These early returns are checked after the loop, but each one still wins over its result.
        if (Session.CurrentBuildType == BuildType.ExternalInspection && node.SaveDefinition != null)
        {
            return true;
        }

        // A node with no connected outputs, or with no outputs at all, also counts as updated.
        if (node.Outs.All(p => !p.IsConnected))
        {
            return true;
        }

        return upToDate;
    }

    internal static void RecoverLostBakes()
    {
        // Finds nodes that still carry the Baked override but whose cache is not Complete, and
        // rebuilds their previews.
        var lost = Graph.Nodes.Where(n => n.StateOverride == StateOverride.Baked && n.CacheStatus != NodeCacheStatus.Complete);
        foreach (var node in lost)
        {
            PopulatePreviewCache(node);
        }
    } 

    internal static void PopulatePreviewCache(Node node)
    {
        var resolution = Session.ProjectSettings.PreviewResolution.ToResolution();

        // A Complete node goes through UpdatePreviews first; that sets it to Dirty before it calls
        // back into this method.
        if (node.CacheStatus == NodeCacheStatus.Complete)
        {
            UpdatePreviews(node);
        }
        foreach (var port in node.Outs)
        {
            var cache = Session.GetCache(node.Id, port.Name);
            // A cache in the NoCache state is not reloaded, but its data is still copied if
            // present.
            if (cache != null && cache.State != CacheState.NoCache)
            {
                cache.Reload(true);
            }
            // Copying keeps the crop and resize below from changing the source cache's map.
            var data = cache?.Data?.Copy();
            if (data != null)
            {
                var mapInfo = data.Info;
                var resizeMethod = Transformer.ResizeMethod.Hermite;
                // FasterResize chooses Hermite; otherwise Average is used.
                if (!Session.FasterResize)
                {
                    resizeMethod = Transformer.ResizeMethod.Average;
                }

                switch (Session.CurrentPortion)
                {
                    case CurrentPortion.Bucket:
                        // Bucket and Region crops are scaled to Session.PreviewResolution, while
                        // the whole map is scaled to the resolution from the project settings.
                        data = data.CropToBucket(Build.CurrentPortion, Session.CurrentBuildState.EdgeBlending);
                        if (data.Resolution != Session.PreviewResolution)
                        {
                            data = data.Resize(Session.PreviewResolution, resizeMethod);
                        }
                        break;
                    case CurrentPortion.Region:
                        data = data.CropToRegion((Region)Build.CurrentPortion);
                        if (data.Resolution != Session.PreviewResolution)
                        {
                            data = data.Resize(Session.PreviewResolution, resizeMethod);
                        }
                        break;
                    case CurrentPortion.Whole:
                    default:
                        if (data.Resolution != resolution)
                        {
                            data = data.Resize(resolution, resizeMethod);
                        }
                        break;
                }

                //restore info
                data.Info = mapInfo;

                // Info was taken before cropping and resizing, so the stored preview carries the
                // source map's info.
                Session.SetCache(node.Id, port.Name, data, CacheClusters.Preview);

                // The build for this node is cancelled once for each port that had data.
                Build.Cancel(node);
            }
        }
        node.Touch();
    }

    public static (int nodeCount, long estimatedMem) CheckProjectUsage(Node node, Resolution resolution)
    {
        //fetch ancestors
        var nodes = Build.FetchAncestors(node);

        // The memory sum is divided by 1024 twice with integer division, which truncates. For
        // example, 3,145,728 gives 3 and 1,048,575 gives 0.
        var mem = nodes.Sum(n => n.GetMemoryUsage(resolution, false)) / 1024 / 1024;

        return (nodes.Count, mem);
    }
}
