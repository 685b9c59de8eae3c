/*
 * Saves, deletes and reloads the preview caches that graph nodes keep in cache cluster A.
 * CachePath is rebuilt on every read from the cluster A path, the project file name and the
 * project id, and it ends in a Preview folder. Purge and reload do nothing unless that folder
 * exists. OffloadAll and OffloadStaleNodes filter the node list and pass each node to OffloadNode.
 * ReloadAll passes each non-disabled node to ReloadNode, which rebuilds one cache per output port
 * and then deletes its saved copy. Progress goes to ProgressReporter as the loop index over the
 * node count, times 11.
 */
using System;
using System.IO;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;
using EngineSession = global::ProjectSession;

internal static class CacheMaintenance
{
    // ReSharper disable once InconsistentNaming
    private static bool keysDown;
    internal static string CachePath => $"{EngineSession.GetClusterPath(CacheClusters.ClusterA)}\\{FileUtils.GetNameWithoutExtension(EngineSession.ProjectPath)}_{EngineSession.project.Id}\\Preview";

    public static bool IsEnabled
    {
        get => keysDown;
        set => keysDown = value;
    }

    /// <summary>
    /// Exceptions are logged here and not rethrown, so one failing node does not stop the
    /// OffloadAll or OffloadStaleNodes loops.
    /// </summary>
    internal static void OffloadNode(Node node)
    {
        try
        {
            // Export goes ahead only when HasValidDiskCache returns true.
            if (!HasValidDiskCache(node))
            {
                Log.Debug("Faulty node skipped. (No preview from last render.)");
                return;
            }

            ProgressReporter.SetStatus($"Exporting output from {node.Name}");
            foreach (Cache cache in EngineSession.GetCacheCollection(node.Id, CacheClusters.ClusterA).Values)
            {
                cache.Offload();
            }
        }
        catch (Exception e)
        {
            Log.Error("Failed to export node.");
            Log.Error(TextNormalizer.Normalize(e.ToString()));
        }
    }

    /// <summary>
    /// Returns true only when an active "Map" cache exists for the node and its IsDiskCacheValid
    /// call returns false. A missing cache gives false.
    /// </summary>
    internal static bool HasValidDiskCache(Node node)
    {
        Cache? cache = EngineSession.FindCache(node.Id, BuildOrchestrator.CurrentContext.Cluster, "Map");
        return cache != null && !cache.IsDiskCacheValid();
    }

    internal static void OffloadAll()
    {
        Log.Information("Exporting graph previews.");
        // Only nodes in the Ok state with no state override are exported.
        Node[] nodes = GraphNodes.hbz.Where(x => x.State == NodeState.Ok && x.StateOverride == StateOverride.None)
            .ToArray();
        for (int i = 0; i < nodes.Length; i++)
        {
            // Progress is reported before each node, so with 4 nodes it reads 0, 2.75, 5.5 and
            // 8.25. An empty array skips the loop, so there is no division by zero.
            ProgressReporter.SetProgress((float)i / nodes.Length * 11);
            OffloadNode(nodes[i]);
        }
    }

    internal static void OffloadStaleNodes()
    {
        Log.Information("Exporting fresh graph previews.");
        // Same filter as OffloadAll, plus LastUpdate must be older than
        // EngineSession.CacheIdleInterval minutes.
        Node[] nodes = GraphNodes.hbz
            .Where(x => x.State == NodeState.Ok && x.StateOverride == StateOverride.None &&
                        MathHelpers.IsOlderThanMinutes(x.LastUpdate, EngineSession.CacheIdleInterval)).ToArray();
        for (int i = 0; i < nodes.Length; i++)
        {
            ProgressReporter.SetProgress((float)i / nodes.Length * 11);
            OffloadNode(nodes[i]);
        }
    }

    /// <summary>
    /// Returns false without touching any cache when the Preview folder is missing. Otherwise it
    /// calls DeleteOffloaded on every cache of every collection in cluster A.
    /// </summary>
    internal static bool PurgeOffloaded()
    {
        if (!Directory.Exists(CachePath))
        {
            return false;
        }

        foreach (CacheCollection cc in EngineSession.GetClusterDictionary(CacheClusters.ClusterA).Values)
        {
            foreach (Cache cache in cc.Values)
            {
                cache.DeleteOffloaded();
            }
        }

        return true;
    }

    internal static void ReloadAll()
    {
        if (!Directory.Exists(CachePath))
        {
            return;
        }

        Log.Information("Importing previews.");
        for (int i = 0; i < GraphNodes.hbz.Length; i++)
        {
            Node node = GraphNodes.hbz[i];
            // Baked nodes are skipped, but progress still advances for them.
            if (node.StateOverride != StateOverride.Baked)
            {
                ReloadNode(node);
            }

            ProgressReporter.SetProgress((float)i / GraphNodes.hbz.Length * 11);
        }
    }

    private static void ReloadNode(Node node)
    {
        if (node.StateOverride == StateOverride.Baked)
        {
            return;
        }

        foreach (Port p in node.Outs)
        {
            try
            {
                // Stores a new 1024-resolution Map under this node id and port name in cluster A,
                // which Reload then fills.
                Cache cache = EngineSession.CreateCache(node.Id, p.Name, new Map(GeneralExtensions.ToResolution(1024), 1), CacheClusters.ClusterA);

                if (!File.Exists(cache.Filename))
                {
                    Log.Debug("Preview cache for " + node.Name + " not found.");
                }

                cache.State = CacheState.Dirty;
                cache.Reload();

                // Only reloaded data wider than 1024 sets the node to Ok. A null Data fails the
                // pattern and marks the cache stale.
                if (cache.Data is { Resolution.X: > 1024 })
                {
                    node.State = NodeState.Ok;
                }
                else
                {
                    cache.IsStale = true;
                }

                // Runs after every reload that did not throw. A failing port keeps its saved file
                // and the loop moves on to the next port.
                cache.DeleteOffloaded();
            }
            catch (Exception e)
            {
                Log.Error(TextNormalizer.Normalize(e.ToString()));
            }
        }
    }
}
