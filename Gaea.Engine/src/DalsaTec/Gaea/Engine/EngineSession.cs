/*
 * Holds the state of one open terrain project in static members. These include the project itself,
 * node selection and locking, resolutions, run context and five per-node cache dictionaries keyed
 * by node id. Caches are created by StoreCache, marked stale, offloaded when idle, purged,
 * disposed or cleared, and each path except the disposal loops ends in a garbage collection that
 * CollectGarbage throttles. Opening a project deserializes it, fills missing collections, checks
 * macros, swaps CurrentProject and then runs RebuildNodes. Listeners learn of these changes
 * through session events. License queries and three log/notify events are passed straight through
 * to LicenseService.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using Babel.Licensing;
using Humanizer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.IO;
using Serilog;

namespace DalsaTec.Gaea.Engine;

internal static class EngineSession
{
    /// <summary>
    /// Pooled byte arrays keyed by Guid. Callers shown here key them by node thumbprint, which is
    /// how OffloadIdleCaches and PrunePoolArrays find entries to drop.
    /// </summary>
    private static Dictionary<Guid, PoolArray<byte>> _memoryCacheRegistry = new Dictionary<Guid, PoolArray<byte>>();
    /// <summary>
    /// Each cluster dictionary maps a node id to that node's caches, which are keyed by port name.
    /// GetClusterCache and GetCacheDictionaries are the only routes to these fields.
    /// </summary>
    private static Dictionary<int, Fx.CacheCollection> _primaryClusters = new Dictionary<int, Fx.CacheCollection>();
    private static Dictionary<int, Fx.CacheCollection> _bakeClusters = new Dictionary<int, Fx.CacheCollection>();
    private static Dictionary<int, Fx.CacheCollection> _mixedClusters = new Dictionary<int, Fx.CacheCollection>();
    private static Dictionary<int, Fx.CacheCollection> _tempClusters = new Dictionary<int, Fx.CacheCollection>();
    private static Dictionary<int, Fx.CacheCollection> _hdClusters = new Dictionary<int, Fx.CacheCollection>();
    /// <summary>
    /// Time of the last forced full collection. CollectGarbage compares against it to throttle
    /// heavy collections.
    /// </summary>
    private static DateTime LastDisposal = DateTime.Now;

    public static ApplicationMode AppMode { get; set; } = ApplicationMode.Runtime;
    internal static int ProcessId = Process.GetCurrentProcess().Id;
    internal static Fx.Project CurrentProject = new Fx.Project();

    internal static bool IsBusy { get; set; }

    internal static Fx.Terrain? Terrain => CurrentProject?.CurrentAsset?.Terrain;
    /// <summary>
    /// When no current terrain or state exists, a new throwaway TerrainState is returned, so writes
    /// made through it are not kept.
    /// </summary>
    internal static Fx.TerrainState CurrentTerrainState => CurrentProject?.CurrentTerrain?.State ?? new Fx.TerrainState();
    internal static Fx.Viewport CurrentViewport => CurrentProject?.CurrentTerrain?.State?.Viewport ?? new Fx.Viewport();
    internal static List<Fx.Region>? Regions => Terrain?.Regions;
    internal static CurrentPortion ActivePortion { get; set; } = CurrentPortion.Entire;
    internal static bool IsPortionLocked { get; set; } = false;

    internal static Fx.BuildDefinition? CurrentBuildDefinition => CurrentProject?.CurrentTerrain?.BuildDefinition;
    internal static Fx.Node? SelectedNode { get; set; } = null;
    internal static Fx.Node? FocusedNode { get; set; } = null;
    internal static int LockedNodeId { get; set; } = 0;
    /// <summary>
    /// A LockedNodeId of 0 means nothing is locked, and the property then falls back to the
    /// selected node. A non-zero id must exist in GraphNodes.hby, or the indexer throws.
    /// </summary>
    internal static Fx.Node? LockedNode => LockedNodeId != 0 ? GraphNodes.hby[LockedNodeId] : SelectedNode;

    internal static int CurrentNodeId { get; set; } = 0;
    internal static ExecutionContext RunContext { get; set; } = ExecutionContext.Preview;
    internal static bool IsOffline { get; set; } = false;

    internal static int WorkerCount { get; set; } = 12;

    /// <summary>
    /// Integer division, so a NodeIdleThreshold of 300 gives 10, and any threshold under 30 gives
    /// 0.
    /// </summary>
    internal static int IdleCheckInterval => PluginRegistry.Preferences.Cache.NodeIdleThreshold / 30;

    internal static Resolution DefaultResolution = new Resolution(NumericConstants.gnd(68));

    internal static Resolution PreviewSize => GeneralExtensions.ToResolution(CurrentTerrainState.PreviewResolution);
    internal static Resolution OutputSize => GeneralExtensions.ToResolution(CurrentBuildDefinition.Sizing.Resolution);

    /// <summary>
    /// Sums every node's BuildTime as milliseconds and formats it. For example, 3,723,045 ms gives
    /// "01:02:03:045". The hh field holds only the hours component, so whole days are not shown.
    /// </summary>
    internal static string TotalBuildTime =>
        TimeSpan.FromMilliseconds(GraphNodes.hbz.Sum(x => x.BuildTime))
            .ToString("hh\\:mm\\:ss\\:fff");

    internal static float ZoomFactor { get; set; }

    internal static double LastDuration { get; set; }

    internal static double MaxDuration { get; set; } = NumericConstants.hqj(6);

    internal static bool IsHeadless { get; set; } = true;

    public static Dictionary<string, object> UserData { get; set; } = new Dictionary<string, object>();

    public static Dictionary<string, bool> FeatureFlags { get; set; } = new Dictionary<string, bool>();

    public static int RandomSeed { get; set; } = Global.GetRandomSeed();

    #region Caches

    /// <summary>
    /// Joins the Primary cluster path, the project file name without its extension and the project
    /// id into one path. OffloadIdleCaches measures the size of that directory.
    /// </summary>
    internal static string BuildCacheFileName()
    {
        return $"{GetClusterPath(Fx.CacheClusters.Primary)}{StringTable.Lookup(25662)}{FileUtils.GetNameWithoutExtension(ProjectPath)}{StringTable.Lookup(25671)}{CurrentProject.Id}{StringTable.Lookup(25662)}";
    }

    internal static string? GetClusterPath(Fx.CacheClusters cluster)
    {
        // Farm mode sends every cluster to the network jobs location and ignores which cluster was
        // asked for.
        if (AppMode == ApplicationMode.Farm)
        {
            return Paths.NetworkJobs + StringTable.Lookup(25976);
        }

        string central = PluginRegistry.Preferences.Locations.Cache + StringTable.Lookup(26301);

        // Primary, Bakes and HQ live under the project's directory unless the matching centralize
        // preference is on, in which case all three share one central cache location. Temporary
        // and Mixed have no disk path and get null.
        switch (cluster)
        {
            case Fx.CacheClusters.Primary:
                return !PluginRegistry.Preferences.Locations.CentralizeCacheFreeze
                    ? $"{ProjectDirectory}{StringTable.Lookup(26361)}{cluster}"
                    : central;
            case Fx.CacheClusters.Bakes:
                return !PluginRegistry.Preferences.Locations.CentralizeCacheBake
                    ? $"{ProjectDirectory}{StringTable.Lookup(26361)}{cluster}"
                    : central;
            case Fx.CacheClusters.HQ:
                return !PluginRegistry.Preferences.Locations.CentralizeCacheHD
                    ? $"{ProjectDirectory}{StringTable.Lookup(26361)}{cluster}"
                    : central;
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns null without touching the caches when the node id is unknown. Otherwise it creates
    /// the node's collection and port entry on first use and reuses the existing Cache object
    /// afterwards, so holders of that object see the new data.
    /// </summary>
    internal static Fx.Cache? StoreCache(int nodeId, string port, Map data, Fx.CacheClusters cluster)
    {
        GraphNodes.hby.TryGetValue(nodeId, out Fx.Node? node);
        if (node == null)
        {
            return null;
        }

        Dictionary<int, Fx.CacheCollection> clusters = GetClusterCache(cluster);
        if (!clusters.ContainsKey(nodeId))
        {
            clusters.Add(nodeId, new Fx.CacheCollection());
        }

        if (!clusters[nodeId].ContainsKey(port))
        {
            clusters[nodeId].Add(port, new Fx.Cache());
        }

        Fx.Cache cache = clusters[nodeId][port];
        // The node's current thumbprint is copied so that MarkAllCachesStale can later tell
        // whether the node has changed since this data was stored.
        cache.Thumbprint = node.Thumbprint;
        cache.Data = data;
        cache.Cluster = cluster;
        cache.IsStale = false;
        cache.Node = nodeId;
        cache.Port = port;
        return cache;
    }

    /// <summary>
    /// Estimates in-memory size as area × channels × 4 bytes per cache. Offloaded caches and caches
    /// without data are skipped. For example, an area of 1,048,576 with 3 channels counts
    /// 12,582,912 bytes. An unknown node gives 0.
    /// </summary>
    internal static long EstimateCacheBytes(int nodeId, Fx.CacheClusters cluster = Fx.CacheClusters.Primary)
    {
        if (!GetClusterCache(cluster).TryGetValue(nodeId, out Fx.CacheCollection? collection))
        {
            return 0;
        }

        long total = 0;
        foreach (Fx.Cache cache in collection.Values)
        {
            if (cache?.State != CacheState.Offloaded)
            {
                Map? data = cache?.Data;
                if (data != null)
                {
                    // The multiplication is done in long so large resolutions with many channels
                    // don't overflow int.
                    total += (long)data.Resolution.Area * (long)data.NumberOfChannels * 4;
                }
            }
        }

        return total;
    }

    internal static Fx.Cache? FindCache(int nodeId, Fx.CacheClusters cluster, string port = "Out")
    {
        Dictionary<int, Fx.CacheCollection> clusters = GetClusterCache(cluster);
        if (clusters.ContainsKey(nodeId) && clusters[nodeId].ContainsKey(port))
        {
            return clusters[nodeId][port];
        }

        return null;
    }

    /// <summary>
    /// Same lookup as FindCache, but the cluster comes from BuildOrchestrator's current context
    /// rather than from the caller.
    /// </summary>
    internal static Fx.Cache? FindActiveCache(int nodeId, string port = "Out")
    {
        Dictionary<int, Fx.CacheCollection> clusters = GetClusterCache(BuildOrchestrator.CurrentContext.Cluster);
        if (clusters.ContainsKey(nodeId) && clusters[nodeId].ContainsKey(port))
        {
            return clusters[nodeId][port];
        }

        return null;
    }

    internal static Fx.CacheCollection? GetCacheCollection(int nodeId, Fx.CacheClusters cluster)
    {
        Dictionary<int, Fx.CacheCollection> clusters = GetClusterCache(cluster);
        if (!clusters.ContainsKey(nodeId))
        {
            return null;
        }

        return clusters[nodeId];
    }

    /// <summary>
    /// This lookup reads the Bakes cluster dictionary.
    /// </summary>
    internal static Fx.Cache? FindPrimaryCache(int nodeId, string port = "Out")
    {
        Dictionary<int, Fx.CacheCollection> clusters = GetClusterCache(Fx.CacheClusters.Bakes);
        if (clusters.ContainsKey(nodeId) && clusters[nodeId].ContainsKey(port))
        {
            return clusters[nodeId][port];
        }

        return null;
    }

    /// <summary>
    /// Leaves a node whose override is ExecuteOnBuild in its current state. Any other node is set
    /// to Dirty. Then every cache of that node is marked stale in all five clusters. An unknown
    /// node id changes nothing.
    /// </summary>
    internal static void MarkNodeCachesStale(int nodeId)
    {
        Dictionary<int, Fx.CacheCollection>[] dictionaries = GetCacheDictionaries();
        if (dictionaries == null)
        {
            return;
        }

        if (!GraphNodes.hby.ContainsKey(nodeId))
        {
            return;
        }

        Fx.Node node = GraphNodes.hby[nodeId];
        if (node.StateOverride != Fx.StateOverride.ExecuteOnBuild)
        {
            node.State = Fx.NodeState.Dirty;
        }

        foreach (Dictionary<int, Fx.CacheCollection> clusters in dictionaries)
        {
            if (clusters.Count != 0 && clusters.ContainsKey(nodeId))
            {
                foreach (KeyValuePair<string, Fx.Cache> entry in clusters[nodeId])
                {
                    entry.Value?.MarkStale(true);
                }
            }
        }
    }

    /// <summary>
    /// Empties the node's port-to-cache map and resets its cache id, but keeps the node's entry in
    /// the cluster. Cached map data is not disposed here, unlike in RemoveNodeCache.
    /// </summary>
    internal static void ClearNodeCaches(int nodeId, Fx.CacheClusters cluster)
    {
        Dictionary<int, Fx.CacheCollection> clusters = GetClusterCache(cluster);
        if (!clusters.ContainsKey(nodeId))
        {
            return;
        }

        Fx.CacheCollection collection = clusters[nodeId];
        ResetCacheId(collection);
        collection.Clear();
    }

    internal static void ResetCacheId(this Fx.CacheCollection collection)
    {
        collection.CacheId = Guid.Empty;
    }

    /// <summary>
    /// Checks run in order and return true at the first match: export enabled, not cooked, purge
    /// set to Never or prevented by metadata, an accumulation type while any node uses
    /// accumulation, being the node now running, or feeding a dirty node. PurgeUnusedNodes drops
    /// caches only when none of these hold.
    /// </summary>
    internal static bool IsPurgeable(this Fx.Node node, Fx.Node[]? nodes = null)
    {
        if (node.ExportState == ExportState.Enabled)
        {
            return true;
        }

        if (node.State != Fx.NodeState.Cooked)
        {
            return true;
        }

        if (node.Purge == Purge.Never || node.Metadata.PreventPurge)
        {
            return true;
        }

        // Callers looping over every node pass the array in once so it isn't fetched again for
        // each node.
        nodes ??= GraphNodes.hbz;

        if (node.Metadata.AccumulationType.HasValue && nodes.Any(x => x.Metadata.UsesAccumulation))
        {
            return true;
        }

        if (CurrentNodeId == node.Id)
        {
            return true;
        }

        // Finds nodes with an input port that NodeOps.azp resolves to this node, then checks
        // whether any of those nodes is dirty.
        if (nodes.Where(other => other.Ins.Any(port => NodeOps.azp(port)?.Id == node.Id))
                 .Any(x => x.State == Fx.NodeState.Dirty))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Does nothing while a build is pending, including the final collection. Each idle cache is
    /// offloaded inside its own try block, so one failure is logged and the rest still run. The
    /// forced collection at the end runs even when nothing was idle.
    /// </summary>
    internal static void OffloadIdleCaches(Fx.CacheClusters cluster = Fx.CacheClusters.Primary)
    {
        if (BuildOrchestrator.IsBuildPending)
        {
            return;
        }

        try
        {
            Fx.Cache[] idleCaches = GetIdleCaches(cluster);
            if (idleCaches != null && idleCaches.Length > 0)
            {
                Log.Information($"{StringTable.Lookup(26439)}{idleCaches.Length}{StringTable.Lookup(26783)}");

                foreach (Fx.Cache cache in idleCaches)
                {
                    try
                    {
                        cache.Offload();
                        // Also drops the pooled array keyed by the owning node's thumbprint, so it
                        // doesn't outlive the offloaded data.
                        RemovePoolArray(GraphNodes.hby[cache.Node].Thumbprint);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"{StringTable.Lookup(28160)}{cache.Node}");
                        Log.Warning(TextNormalizer.Normalize(ex.ToString()));
                    }
                }

                long size = FileUtils.GetDirectorySize(BuildCacheFileName());
                Log.Verbose(StringTable.Lookup(28237) + size.Bytes().Humanize((string)null));
            }
        }
        catch (Exception ex)
        {
            Log.Warning(StringTable.Lookup(28279));
            Log.Warning(TextNormalizer.Normalize(ex.ToString()));
        }

        CollectGarbage(true);
    }

    /// <summary>
    /// A node's collection counts as idle only if every one of its caches qualifies. A cache
    /// qualifies when its node has no state override, it isn't offloaded already and it was last
    /// accessed at or before now minus NodeIdleThreshold seconds. With a threshold of 300, a cache
    /// touched 301 seconds ago qualifies and one touched 299 seconds ago does not.
    /// </summary>
    internal static Fx.Cache[] GetIdleCaches(Fx.CacheClusters cluster = Fx.CacheClusters.Primary)
    {
        Dictionary<int, Fx.CacheCollection> clusters = GetClusterCache(cluster);
        DateTime cutoff = DateTime.Now.AddSeconds(-PluginRegistry.Preferences.Cache.NodeIdleThreshold);
        List<Fx.Cache> idleCaches = new List<Fx.Cache>();

        foreach (Fx.CacheCollection collection in clusters.Values)
        {
            bool allIdle = true;
            foreach (Fx.Cache cache in collection.Values)
            {
                // The node lookup uses the indexer, so a cache whose node id is missing from
                // GraphNodes.hby throws here.
                if (GraphNodes.hby[cache.Node].StateOverride == Fx.StateOverride.None
                    && cache.State != CacheState.Offloaded
                    && cache.LastAccess <= cutoff)
                {
                    continue;
                }

                allIdle = false;
                break;
            }

            if (allIdle)
            {
                idleCaches.AddRange(collection.Values);
            }
        }

        return idleCaches.ToArray();
    }

    /// <summary>
    /// Reloads offloaded caches only. The State check guards against reloading a cache that is
    /// already in memory.
    /// </summary>
    internal static void ReloadCaches()
    {
        foreach (Fx.Cache cache in GetAllCaches(Fx.CacheClusters.Primary))
        {
            if (cache.State == CacheState.Offloaded)
            {
                cache.Reload();
            }
        }
    }

    internal static Fx.Cache[] GetAllCaches(Fx.CacheClusters cluster = Fx.CacheClusters.Primary)
    {
        Dictionary<int, Fx.CacheCollection> clusters = GetClusterCache(cluster);
        List<Fx.Cache> caches = new List<Fx.Cache>();

        // Picks only collections in which every cache is offloaded. An empty collection passes
        // All, but it adds no caches.
        foreach (Fx.CacheCollection collection in clusters.Values.Where(cc => cc.Values.All(x => x.State == CacheState.Offloaded)))
        {
            caches.AddRange(collection.Values);
        }

        return caches.ToArray();
    }

    internal static void ResetPurgeFlags(Fx.CacheClusters cluster = Fx.CacheClusters.Primary)
    {
        foreach (Fx.Node node in GraphNodes.hbz)
        {
            if (node.Purge == Purge.Purged)
            {
                node.Purge = Purge.Auto;
            }
        }
    }

    /// <summary>
    /// Drops caches in the given cluster for every node that IsPurgeable returns false for, and
    /// flags each such node as Purged. ResetPurgeFlags later turns that flag back into Auto.
    /// </summary>
    internal static void PurgeUnusedNodes(Fx.CacheClusters cluster = Fx.CacheClusters.Primary)
    {
        Fx.Node[] nodes = GraphNodes.hbz;
        foreach (Fx.Node node in nodes)
        {
            if (!IsPurgeable(node, nodes))
            {
                RemoveNodeCache(node.Id, GetClusterCache(cluster));
                Log.Debug($"{StringTable.Lookup(29785)}{node.Id}{StringTable.Lookup(30620)}{node.Name}{StringTable.Lookup(30601)}");
                node.Purge = Purge.Purged;
            }
        }
    }

    /// <summary>
    /// Disposes each cache's map data, then empties and removes the node's entry. Disposal errors
    /// are swallowed per cache so one bad map doesn't stop the others. The collection afterwards is
    /// not forced, so CollectGarbage may only do a light pass.
    /// </summary>
    internal static void RemoveNodeCache(int nodeId, Dictionary<int, Fx.CacheCollection> clusters)
    {
        try
        {
            if (clusters.ContainsKey(nodeId))
            {
                foreach (Fx.Cache cache in clusters[nodeId].Values)
                {
                    try
                    {
                        cache.Data?.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }

                clusters[nodeId].Clear();
                clusters.Remove(nodeId);
            }
        }
        catch (Exception)
        {
        }

        CollectGarbage(false);
    }

    /// <summary>
    /// A heavy pass runs only when force is set, or when the last heavy pass was longer ago than
    /// the configured interval and no build is pending. It compacts the large object heap once,
    /// does a blocking full collection and restamps LastDisposal. Otherwise only a trim and a
    /// default collection run, and the timestamp is left alone.
    /// </summary>
    internal static void CollectGarbage(bool force = false)
    {
        if (!force && (DateTime.Now - LastDisposal <= TimeSpan.FromSeconds(NumericConstants.gnd(59)) || BuildOrchestrator.IsBuildPending))
        {
            CacheMonitor.TrimAll(ue.Idle);
            GC.Collect();
            return;
        }

        CacheMonitor.TrimAll(ue.Idle);
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
        LastDisposal = DateTime.Now;
    }

    /// <summary>
    /// Disposes the node's map data in all five clusters and empties the node's entries, which stay
    /// in place. The cache values are copied to an array before disposal begins.
    /// </summary>
    internal static void DisposeNodeMaps(int nodeId)
    {
        Dictionary<int, Fx.CacheCollection>[] dictionaries = GetCacheDictionaries();
        try
        {
            foreach (Dictionary<int, Fx.CacheCollection> clusters in dictionaries)
            {
                if (clusters.ContainsKey(nodeId))
                {
                    foreach (Fx.Cache cache in clusters[nodeId].Values.ToArray())
                    {
                        try
                        {
                            cache.Data?.Dispose();
                        }
                        catch (Exception)
                        {
                        }
                    }

                    clusters[nodeId].Clear();
                }
            }
        }
        catch (Exception)
        {
        }

        CollectGarbage(false);
    }

    /// <summary>
    /// Passing no dictionaries means all five clusters. Each dictionary is emptied after its maps
    /// are disposed. Only NullReferenceException is swallowed, so any other disposal error escapes,
    /// and the final GC.Collect does not run.
    /// </summary>
    internal static void DisposeAllMaps(params Dictionary<int, Fx.CacheCollection>[] dictionaries)
    {
        try
        {
            Dictionary<int, Fx.CacheCollection>[] targets = dictionaries != null && dictionaries.Any()
                ? dictionaries
                : GetCacheDictionaries();

            foreach (Dictionary<int, Fx.CacheCollection> clusters in targets)
            {
                foreach (KeyValuePair<int, Fx.CacheCollection> entry in clusters)
                {
                    try
                    {
                        foreach (KeyValuePair<string, Fx.Cache> cache in entry.Value)
                        {
                            cache.Value?.Data?.Dispose();
                        }
                    }
                    catch (NullReferenceException)
                    {
                    }
                }

                clusters.Clear();
            }
        }
        catch (NullReferenceException)
        {
        }

        GC.Collect();
    }

    /// <summary>
    /// Empties the cluster dictionaries without disposing their map data, so memory is released
    /// only when nothing else references those maps. Passing no dictionaries means all five. The
    /// collection afterwards covers generations 0 and 1 only.
    /// </summary>
    internal static void ClearCacheCollections(params Dictionary<int, Fx.CacheCollection>[] dictionaries)
    {
        try
        {
            Dictionary<int, Fx.CacheCollection>[] targets = dictionaries != null && dictionaries.Any()
                ? dictionaries
                : GetCacheDictionaries();

            foreach (Dictionary<int, Fx.CacheCollection> clusters in targets)
            {
                clusters.Clear();
            }
        }
        catch (Exception ex)
        {
            MathHelpers.LogError(ex, StringTable.Lookup(30499));
        }

        CacheMonitor.TrimAll(ue.All);
        GC.Collect(1);
    }

    /// <summary>
    /// Only nodes without a state override are checked. The port cache from NodeOps.ayo is marked
    /// stale when its stored thumbprint differs from the node's. A match instead sets the node back
    /// to Cooked, so unchanged nodes skip rebuilding.
    /// </summary>
    internal static void MarkAllCachesStale()
    {
        foreach (Fx.Node node in GraphNodes.hby.Values)
        {
            if (node.StateOverride == Fx.StateOverride.None)
            {
                Fx.Cache? cache = NodeOps.ayo(node, StringTable.Lookup(30818));
                if (cache != null)
                {
                    if (cache.Thumbprint != node.Thumbprint)
                    {
                        cache.MarkStale(true);
                    }
                    else
                    {
                        node.State = Fx.NodeState.Cooked;
                    }
                }
            }
        }

        CollectGarbage(false);
    }

    /// <summary>
    /// Returns a fresh array each call in a fixed order: primary, bakes, HQ, mixed, temporary.
    /// Callers iterate it, so the order decides which cluster is processed first.
    /// </summary>
    internal static Dictionary<int, Fx.CacheCollection>[] GetCacheDictionaries()
    {
        Dictionary<int, Fx.CacheCollection>[] dictionaries = new Dictionary<int, Fx.CacheCollection>[5];
        dictionaries[0] = _primaryClusters;
        dictionaries[1] = _bakeClusters;
        dictionaries[2] = _hdClusters;
        dictionaries[3] = _mixedClusters;
        dictionaries[4] = _tempClusters;
        return dictionaries;
    }

    internal static Dictionary<int, Fx.CacheCollection> GetClusterCache(Fx.CacheClusters cluster = Fx.CacheClusters.Primary)
    {
        switch (cluster)
        {
            case Fx.CacheClusters.Primary:
                return _primaryClusters;
            case Fx.CacheClusters.Bakes:
                return _bakeClusters;
            case Fx.CacheClusters.HQ:
                return _hdClusters;
            case Fx.CacheClusters.Temporary:
                return _tempClusters;
            case Fx.CacheClusters.Mixed:
                return _mixedClusters;
            default:
                // Thrown for any cluster value outside the five handled above, so callers passing
                // an unlisted cluster get an exception rather than an empty dictionary.
                throw new ArgumentOutOfRangeException(StringTable.Lookup(31078), cluster, null);
        }
    }

    /// <summary>
    /// Adds or replaces, so the last array stored under a key wins. The array this replaces is
    /// dropped from the registry without being returned or disposed here.
    /// </summary>
    internal static void StorePoolArray(Guid key, PoolArray<byte> array)
    {
        if (!_memoryCacheRegistry.TryAdd(key, array))
        {
            _memoryCacheRegistry[key] = array;
        }
    }

    internal static PoolArray<byte>? GetPoolArray(Guid key)
    {
        return _memoryCacheRegistry.GetValueOrDefault(key);
    }

    internal static void RemovePoolArray(Guid key)
    {
        if (_memoryCacheRegistry.ContainsKey(key))
        {
            _memoryCacheRegistry.Remove(key);
        }
    }

    internal static void ClearPoolArrays()
    {
        _memoryCacheRegistry.Clear();
    }

    /// <summary>
    /// Keeps only entries whose key matches a thumbprint of a node now in the graph. Keys are
    /// copied first because removing while enumerating the dictionary itself would throw. Each
    /// lookup scans the thumbprint array linearly.
    /// </summary>
    internal static void PrunePoolArrays()
    {
        Guid[] thumbprints = GraphNodes.hby.Values.Select(x => x.Thumbprint).ToArray();
        Guid[] keys = _memoryCacheRegistry.Keys.ToArray();
        foreach (Guid key in keys)
        {
            if (!thumbprints.Contains(key))
            {
                _memoryCacheRegistry.Remove(key);
            }
        }
    }

    #endregion Caches

    internal static void SetRunContext(ExecutionContext context)
    {
        RunContext = context;
    }

    internal static void ResetRunContext()
    {
        RunContext = ExecutionContext.Preview;
    }

    /// <summary>
    /// Sets the preview resolution.
    /// </summary>
    /// <param name="resolution">The resolution as an integer value.</param>
    internal static void SetPreviewResolution(int resolution)
    {
        // With no current terrain this writes to a throwaway state, though the event is still
        // raised.
        CurrentTerrainState.PreviewResolution = resolution;
        RaisePreviewResolutionChanged(resolution);
    }

    /// <summary>
    /// Sets the build resolution, limited to the licensed maximum.
    /// </summary>
    /// <param name="resolution">The resolution as an integer value.</param>
    internal static void SetOutputResolution(int resolution)
    {
        // The stored value is capped at GetMaxResolution. For example, a request of 8192 against a
        // cap of 4096 stores 4096. The event receives the stored value.
        CurrentBuildDefinition.Sizing.Resolution = Math.Min(resolution, GetMaxResolution());
        RaiseOutputResolutionChanged(CurrentBuildDefinition.Sizing.Resolution);
    }

    internal static bool IsLocalBuild()
    {
        Fx.BuildType buildMode = CurrentBuildDefinition.Mode.Type;
        // Every build type except Backdrop and Shaded counts as local.
        return buildMode != Fx.BuildType.Backdrop && buildMode != Fx.BuildType.Shaded;
    }

    public static void RequestRefresh()
    {
        RaiseRefreshRequested();
    }

    public static void RequestReload()
    {
        RaiseReloadRequested();
    }

    /// <summary>
    /// Retrieves the value of the specified key from the metadata.
    /// </summary>
    /// <param name="key">The key to retrieve the value for.</param>
    /// <param name="defaultValue">The default value to return if the key is not found.</param>
    /// <returns>The value associated with the specified key, or the default value if the key is not found.</returns>
    public static string GetMetadataValue(string key, string defaultValue = "")
    {
        // Returns the default when the current project's metadata lacks the key, so callers never
        // see a missing-key exception.
        if (!CurrentProject.Metadata.ContainsKey(key))
        {
            return defaultValue;
        }

        return CurrentProject.Metadata[key];
    }

    #region Events

    public static event FlagChangedHandler? IdleChanged2;

    /// <summary>
    /// Each raiser copies the event delegate into a local before testing for null, so a handler
    /// that unsubscribes between the test and the call can't cause a null invocation. This one
    /// reports the current IsReloading flag.
    /// </summary>
    private static void RaiseIdleChanged()
    {
        FlagChangedHandler? eventHandler = IdleChanged2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler(IsReloading);
    }

    internal static event ProjectEventHandler? SaveCompleted2;

    private static void RaiseSaveCompleted(ProjectEvent projectEvent, string location = "", string blueprint = "")
    {
        ProjectEventHandler? eventHandler = SaveCompleted2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler(projectEvent, location, blueprint);
    }

    internal static event ProjectEventRaisedHandler? ProjectEventRaised2;

    private static void RaiseProjectEventRaised(ProjectEvent projectEvent)
    {
        ProjectEventRaisedHandler? eventHandler = ProjectEventRaised2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler(projectEvent);
    }

    internal static event PathHandler? ProjectOpening2;

    private static void RaiseProjectOpening(string location)
    {
        PathHandler? eventHandler = ProjectOpening2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler(location);
    }

    internal static event ProjectPathHandler? ProjectOpened2;

    private static void RaiseProjectOpened(string location)
    {
        ProjectPathHandler? eventHandler = ProjectOpened2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler(location);
    }

    internal static event LoadErrorHandler? PathChangedNotifier;

    /// <summary>
    /// This raiser is reached from OpenProject on every load failure, with the path and a short
    /// error code or exception message.
    /// </summary>
    internal static void RaiseLoadError(string location, string message)
    {
        LoadErrorHandler? eventHandler = PathChangedNotifier;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler(location, message);
    }

    internal static event ResetHandler? ClosingRequested2;

    private static void RaiseClosingRequested()
    {
        ResetHandler? eventHandler = ClosingRequested2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler(null);
    }

    internal static event CleanupHandler? Started2;

    private static void RaiseStarted()
    {
        CleanupHandler? eventHandler = Started2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler(null);
    }

    internal static event ResolutionHandler? PreviewResolutionChanged2;

    internal static event ResolutionHandler? OutputResolutionChanged2;

    internal static void RaisePreviewResolutionChanged(int resolution)
    {
        ResolutionHandler? eventHandler = PreviewResolutionChanged2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler(resolution);
    }

    internal static void RaiseOutputResolutionChanged(int resolution)
    {
        ResolutionHandler? eventHandler = OutputResolutionChanged2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler(resolution);
    }

    /// <summary>
    /// Subscribing attaches the handler to LicenseService.ErrorOccurred through its Invoke method.
    /// To unsubscribe, pass the same handler instance, because the removal matches on that
    /// instance. Null handlers are ignored both ways.
    /// </summary>
    internal static event LogMessageHandler InfoLogged
    {
        add
        {
            if (value != null)
            {
                LicenseService.ErrorOccurred += value.Invoke;
            }
        }
        remove
        {
            if (value != null)
            {
                LicenseService.ErrorOccurred -= value.Invoke;
            }
        }
    }

    /// <summary>
    /// Forwards subscriptions to LicenseService.StatusChanged in the same way, so license status
    /// messages reach the handler directly.
    /// </summary>
    public static event TextLogHandler DebugLogged
    {
        add
        {
            if (value != null)
            {
                LicenseService.StatusChanged += value.Invoke;
            }
        }
        remove
        {
            if (value != null)
            {
                LicenseService.StatusChanged -= value.Invoke;
            }
        }
    }

    /// <summary>
    /// Forwards subscriptions to LicenseService.LicenseChanged.
    /// </summary>
    internal static event NotifyHandler Heartbeat
    {
        add
        {
            if (value != null)
            {
                LicenseService.LicenseChanged += value.Invoke;
            }
        }
        remove
        {
            if (value != null)
            {
                LicenseService.LicenseChanged -= value.Invoke;
            }
        }
    }

    /// <summary>
    /// Represents the build mode used during execution.
    /// </summary>
    public static BuildMode CurrentBuildMode { get; set; } = BuildMode.Production;

    public static event RefreshHandler? RefreshRequested2;

    private static void RaiseRefreshRequested()
    {
        RefreshHandler? eventHandler = RefreshRequested2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler();
    }

    public static event ReloadHandler? ReloadRequested2;

    private static void RaiseReloadRequested()
    {
        ReloadHandler? eventHandler = ReloadRequested2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler();
    }

    public static event SessionEndedHandler? SessionEnded2;

    public static void RaiseSessionEnded()
    {
        SessionEndedHandler? eventHandler = SessionEnded2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler();
    }

    public static event NodeHandler? NodeSelected2;

    public static void RaiseNodeSelected(Fx.Node node)
    {
        NodeHandler? eventHandler = NodeSelected2;
        if (eventHandler == null)
        {
            return;
        }

        eventHandler(node);
    }

    #endregion Events

    internal static string? ProjectPath { get; set; }

    /// <summary>
    /// Retrieves the project directory path.
    /// </summary>
    internal static string ProjectDirectory
    {
        // Derived from ProjectPath each time, so it follows any change to the path. It is null
        // when ProjectPath is null.
        get => Path.GetDirectoryName(ProjectPath);
    }

    /// <summary>
    /// Emptied when project state is reset.
    /// </summary>
    internal static Dictionary<string, string> pathAliases = new Dictionary<string, string>();

    internal static bool IsReloading { get; set; }

    internal static DateTime CreatedAt { get; set; } = DateTime.Now;
    internal static DateTime ModifiedAt { get; set; } = DateTime.MinValue;

    internal static bool migrating = false;

    internal static LoadingMechanism loadingMechanism = LoadingMechanism.FullyComplete;

    public static bool IsReadOnly { get; set; } = false;

    public static MigrationReport? LastMigration { get; set; } = null;

    /// <summary>
    /// Begin and End toggle IsReloading and notify IdleChanged2 listeners with the new value, so
    /// they must be called in pairs.
    /// </summary>
    public static void BeginReload()
    {
        IsReloading = true;
        RaiseIdleChanged();
    }

    public static void EndReload()
    {
        IsReloading = false;
        RaiseIdleChanged();
    }

    /// <summary>
    /// Replaces the current project with a new, empty one.
    /// </summary>
    internal static void StartNewProject()
    {
        // Listeners asked to close are notified before the current project is replaced, and
        // Started2 fires only after the reset has finished.
        Log.Information("NewProject");
        RaiseClosingRequested();
        CurrentProject = new Fx.Project();

        ResetProjectState();

        RaiseStarted();
    }

    /// <summary>
    /// Resets the project to its initial state.
    /// </summary>
    internal static void ResetProjectState()
    {
        // The terrain state is replaced on the project in place before CurrentProject itself is
        // swapped for a new one below.
        CurrentProject.CurrentTerrain.State = new Fx.TerrainState();

        CreatedAt = DateTime.Now;
        ModifiedAt = DateTime.MinValue;

        pathAliases.Clear();
        LastMigration = null;

        FeatureFlags.Clear();
        UserData.Clear();

        SelectedNode = null;
        FocusedNode = null;
        U.UndoList.Clear();
        NodeOps.arx(null);

        ProjectPath = StringTable.Lookup(32716);

        CurrentProject = new Fx.Project();

        LockedNodeId = 0;
        CurrentNodeId = 0;
        BuildOrchestrator.currentBucket = null;

        // An empty array makes ClearCacheCollections clear all five clusters.
        ClearCacheCollections(Array.Empty<Dictionary<int, Fx.CacheCollection>>());

        ClearPoolArrays();

        IsReloading = false;
        _bakeClusters.Clear();
    }

    /// <summary>
    /// Loads a project file from the specified location.
    /// </summary>
    /// <param name="location">The path to the project file.</param>
    /// <param name="fromJson">If true, treats the location parameter as JSON content directly.</param>
    internal static void OpenProject(string? location, bool fromJson = false)
    {
        // The newline test keeps the message from firing when location holds JSON text rather than
        // a path.
        if (location != null && !location.Contains(Environment.NewLine))
            if (!location.Contains(".terrain"))
                Log.Information("Cannot find: " + MathHelpers.Truncate(location, NumericConstants.gnd(66)));

        try
        {
            // This runs against the project that is still loaded, before the new file has been
            // read.
            Terrain.GraphTabs.Clear();
            BuildOrchestrator.currentBucket = null;
            ActivePortion = CurrentPortion.Entire;

            // Read-only mode skips the opening event, the file existence check and the update of
            // ProjectPath, so the session keeps its earlier path.
            if (!IsReadOnly) RaiseProjectOpening(location);

            if (string.IsNullOrEmpty(location))
            {
                RaiseLoadError(location, "Error");
                return;
            }

            if (!IsReadOnly && !fromJson)
            {
                if (!File.Exists(location))
                {
                    RaiseLoadError(location, "ProjectNotFound");
                    return;
                }
            }

            // With fromJson set, location is parsed as the JSON itself. A deserialization that
            // yields null is reported as NotATerrain.
            Fx.Project? loadedProject = FileUtils.DeserializeJsonOrDefault<Fx.Project>(NormalizeJson(fromJson
                ? location
                : File.ReadAllText(location)), null);

            if (loadedProject == null)
            {
                RaiseLoadError(location, "NotATerrain");
                return;
            }

            // The version check is wrapped so that missing version metadata, where StartsWith is
            // called on null, is logged and doesn't stop the load.
            try
            {
                loadedProject.Metadata.TryGetValue(StringTable.Lookup(17980), out string? currentEngineVersion);
                if (loadedProject.Metadata.ContainsKey(StringTable.Lookup(19147)))
                    currentEngineVersion = loadedProject.Metadata[StringTable.Lookup(19147)];

                if (currentEngineVersion.StartsWith(StringTable.Lookup(19184)))
                    Log.Information(StringTable.Lookup(19181) + currentEngineVersion + StringTable.Lookup(19004));
            }
            catch (Exception ex)
            {
                MathHelpers.LogError(ex, StringTable.Lookup(18977));
            }

            loadedProject.CurrentAsset = loadedProject.CurrentTerrain;

            loadedProject.Macros ??= new List<string>();

            // Older project files may lack these collections, so empty ones are supplied before
            // any code reads them.
            if (loadedProject.CurrentTerrain.Terrain.Notes == null)
                loadedProject.CurrentTerrain.Terrain.Notes = new Dictionary<int, Fx.Note>();
            if (loadedProject.CurrentTerrain.Terrain.Groups == null)
                loadedProject.CurrentTerrain.Terrain.Groups = new Dictionary<int, Fx.Group>();
            if (loadedProject.CurrentTerrain.Automation.Variables == null)
                loadedProject.CurrentTerrain.Automation.Variables = new Dictionary<string, Fx.Variable>();
            if (loadedProject.CurrentTerrain.BuildProfiles == null)
                loadedProject.CurrentTerrain.BuildProfiles = new Dictionary<string, Fx.BuildDefinition>();
            if (loadedProject.CurrentTerrain.Annotations == null)
                loadedProject.CurrentTerrain.Annotations = new Fx.AnnotationData();

            // Every macro must already be registered. The first missing one aborts the load before
            // CurrentProject is replaced, so the previous project stays current.
            foreach (string macro in loadedProject.Macros)
            {
                if (!PluginRegistry.Macros.ContainsKey(macro))
                {
                    RaiseLoadError(location, $@"FileNotInMacroDirectory|{macro}|
In order to properly load your project please add the macro '{macro}' into your macro folder.");
                    return;
                }
            }

            CurrentProject = loadedProject;

            if (!IsReadOnly && !fromJson) { ProjectPath = location; }

            if (loadedProject.CurrentTerrain.Automation.Expressions == null)
                loadedProject.CurrentTerrain.Automation.Expressions = new Dictionary<string, string>();

            // Force re-casting of all variables to ensure Value and TypedValue are synchronized
            var variablesToCast = AssetAutomation.Variables.Values.ToList();
            // Runs after CurrentProject is assigned, because AssetAutomation reads the variables
            // from the current project.
            variablesToCast.ForEach(v => v.RecastToType());

            // Rebuilding nodes comes last before the opened event, so listeners see reconstructed
            // nodes with their connections restored.
            RebuildNodes();

            RaiseProjectOpened(location);
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as a load error with the exception's message, not
            // rethrown.
            Log.Fatal("Cannot Load");
            Log.Fatal(TextNormalizer.Normalize(ex.ToString()));

            RaiseLoadError(location, ex.Message);
        }
    }

    internal static Version ParseVersion(string version)
    {
        try
        {
            var versionRecord = (JToken)JsonConvert.DeserializeObject<object>(version);

            return Version.Parse((string)versionRecord[StringTable.Lookup(8987)][StringTable.Lookup(9020)][0][StringTable.Lookup(9185)][StringTable.Lookup(24569)][StringTable.Lookup(24485)]);
        }
        catch (Exception)
        {
            return new Version(2, 0, 0, 0);
        }
    }

    internal static string? NormalizeJson(string? json)
    {
        // Returns its input unchanged.
        return json;
    }

    /// <summary>
    /// Upgrades and reconstructs every node, applies state overrides, restores port connections
    /// and re-locks the locked node.
    /// </summary>
    internal static void RebuildNodes()
    {
        foreach (var node in GraphNodes.hbz)
        {
            // Upgrading comes before Reconstruct so that reconstruction works on migrated data.
            UpgradeNode(node);
            node.Reconstruct();

            // ExecuteOnBuild nodes start as Unbaked and Baked nodes as Frozen. Nodes with any
            // other override keep the state they were loaded with.
            node.State = node.StateOverride switch
            {
                Fx.StateOverride.ExecuteOnBuild => Fx.NodeState.Unbaked,
                Fx.StateOverride.Baked => Fx.NodeState.Frozen,
                _ => node.State
            };

            foreach (var inPort in node.Ins)
            {
                // Ports with no saved record or an invalid one are left unconnected.
                if (inPort.Record is null)
                    continue;
                if (!inPort.Record.IsValid)
                    continue;
                inPort.Connection = NodeOps.ayj(inPort.Record);
            }
        }

        // A stored locked node of 0 means none. Otherwise the id is restored and NodeOps.aqt is
        // applied to that node, which must be present in GraphNodes.hby.
        if (CurrentProject.CurrentTerrain.State.LockedNode != 0)
        {
            LockedNodeId = CurrentProject.CurrentTerrain.State.LockedNode;
            NodeOps.aqt(GraphNodes.hby[LockedNodeId], true);
        }
    }

    /// <summary>
    /// Processes the specified node by updating its version, invoking node migrations, and migrating save definitions.
    /// </summary>
    /// <param name="node">The node to process.</param>
    internal static void UpgradeNode(Fx.Node node)
    {
        // A node saved with an older version than its metadata instance is migrated generically,
        // then stamped with the current version so the migration doesn't run again on the next
        // load.
        if (node.Version < node.Metadata.Instance.Version)
        {
            Log.Warning(node.Name + " is missing a migration - auto migrating");
            node.Migrate();
            node.Version = node.Metadata.Instance.Version;
        }

        var legacyDefinitions = node.SaveDefinitions;
        // A legacy list of save definitions collapses to its first entry, any others are discarded
        // and the list is set to null.
        if (legacyDefinitions is not null && legacyDefinitions.Count > 0)
        {
            node.SaveDefinition = node.SaveDefinitions[0];
            node.SaveDefinitions = null;
        }
    }

    /// <summary>
    /// Stamps ModifiedAt between the two events. SaveCompleted2 listeners receive empty location
    /// and blueprint.
    /// </summary>
    internal static void MarkSaved(string? location)
    {
        Log.Information("Save Project " + location);

        RaiseProjectEventRaised(ProjectEvent.None);

        ModifiedAt = DateTime.Now;

        RaiseSaveCompleted(ProjectEvent.None, "", "");
    }

    /// <summary>
    /// Saves the current project to an autosave file, with an optional blueprint beside it.
    /// </summary>
    /// <param name="blueprint">The optional blueprint string to save.</param>
    /// <param name="location">The optional location where the project should be saved.</param>
    internal static void SaveProject(string? blueprint = "", string? location = null)
    {
        Log.Information("Autosaving to " + location);

        RaiseProjectEventRaised(ProjectEvent.Opened);

        try
        {
            // When no location is given, the file goes to the autosave folder and is named from
            // the project file and a timestamp on a 24-hour clock. For example, 15:05 appears as
            // "15 05".
            if (string.IsNullOrEmpty(location))
                location = Paths.Autosaves + "/" + Path.GetFileNameWithoutExtension(ProjectPath) + "_" +
                           DateTime.Now.ToString("yyy_MM_dd HH mm") + ".json";

            // Any existing file at the target is deleted first, then the project is written
            // atomically as JSON.
            FileUtils.DeleteFileIfExists(location);

            FileUtils.SaveJsonAtomic(location, CurrentProject);

            if (!string.IsNullOrEmpty(blueprint))
            {
                // The blueprint goes in its own file beside the project, with ".blupr" added to
                // the full file name.
                File.WriteAllText(location + ".blupr", blueprint);
            }

            // A successful autosave restamps CreatedAt, and SaveCompleted2 fires only on success.
            // A failure is logged at error level, with its stack trace at debug level, and not
            // rethrown.
            CreatedAt = DateTime.Now;

            RaiseSaveCompleted(ProjectEvent.Opened, location, blueprint);
        }
        catch (Exception ex)
        {
            Log.Error("Autosave failed: " + ex.Message);
            Log.Debug(TextNormalizer.Normalize(ex.StackTrace));
        }
    }

#region Utility

    /// <summary>
    /// Resolved through ReflectionInvoker each time it is read, and the result is cast to ILicense.
    /// </summary>
    internal static ILicense License
    {
        get => (ILicense)ReflectionInvoker.Invoke2(1738637, null, null, null);
    }

    internal static string LicenseId => LicenseService.LicenseMessage;

    /// <summary>
    /// Only a current license kind of FloatingEngine gives Engine. Every other kind, including
    /// none, gives Studio.
    /// </summary>
    internal static FloatingLicense FloatingSeat => LicenseService.CurrentLicenseKind != LicenseKind.FloatingEngine
        ? FloatingLicense.Studio
        : FloatingLicense.Engine;

    internal static Task ValidateLicenseAsync()
    {
        return LicenseService.StartLicenseCheckAsync();
    }

    internal static Task<string> ExchangeTokenAsync(string key)
    {
        return LicenseService.ActivateKeyAsync(key);
    }

    internal static Task<string> FetchLicenseInfoAsync(string email = "")
    {
        return LicenseService.RequestLicenseAsync(email);
    }

    /// <summary>
    /// Calls LicenseService.ReleaseLicenseAsync without passing updateFloatingState on.
    /// </summary>
    internal static Task SyncLicenseAsync(bool updateFloatingState = true)
    {
        return LicenseService.ReleaseLicenseAsync();
    }

    internal static string GetLicenseStatus()
    {
        return LicenseService.GetUserKeyPath();
    }

    internal static string GetMachineId()
    {
        return LicenseService.GetCachePath();
    }

    internal static string GetLicenseField(string field)
    {
        return LicenseService.GetProductValue(field);
    }

    /// <summary>
    /// SetOutputResolution uses this value as its upper bound.
    /// </summary>
    internal static int GetMaxResolution()
    {
        return LicenseService.GetLicenseCount();
    }

    public static bool IsFloatingLicense()
    {
        return LicenseService.IsFloatingLicense();
    }

    public static bool IsTrialLicense()
    {
        return LicenseService.HasActiveLicense();
    }

    internal static bool IsOfflineAllowed()
    {
        return LicenseService.IsTrialLicense();
    }

    internal static bool IsExpired()
    {
        return LicenseService.IsLicenseExpired();
    }

#endregion Utility

    public delegate void FlagChangedHandler(bool value);

    /// <summary>
    /// Matches RaiseSaveCompleted, which passes the event kind, the saved path and the blueprint
    /// text, the last two empty after MarkSaved.
    /// </summary>
    internal delegate void ProjectEventHandler(ProjectEvent projectEvent, string location = "", string blueprint = "");

    internal delegate void ProjectEventRaisedHandler(ProjectEvent projectEvent);

    internal delegate void PathHandler(string path);

    internal delegate void ProjectPathHandler(string path);

    internal delegate void LoadErrorHandler(string path, string message);

    internal delegate void ResetHandler(object? sender);

    internal delegate void CleanupHandler(object? sender);

    internal delegate void ResolutionHandler(int resolution);

    internal delegate void LogMessageHandler(string message);

    public delegate void TextLogHandler(string message);

    internal delegate void NotifyHandler();

    public delegate void RefreshHandler();

    public delegate void ReloadHandler();

    public delegate void SessionEndedHandler();

    public delegate void NodeHandler(Fx.Node node);

    /// <summary>
    /// SaveProject raises Opened and MarkSaved raises None through ProjectEventRaised2 and
    /// SaveCompleted2.
    /// </summary>
    internal enum ProjectEvent
    {
        None = 0,
        Opened = 1,
        Saved = 2,
        Closed = 3,
    }
}
