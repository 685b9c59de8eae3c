/*
 * Keeps process-wide session state in one static class: the loaded project, its file path, the
 * node selection, zoom and progress, and the node output caches. Caches sit in per-cluster
 * dictionaries keyed by node id and then by port, plus a separate byte store keyed by thumbprint.
 * The purge, offload, stale-marking and dispose methods all walk these same dictionaries and then
 * call a throttled garbage collection. Opening a file rewrites legacy text, deserializes it, fills
 * missing collections, rebuilds nodes and reports the outcome through events, and saves raise
 * saving and saved events. Licensing picks a path from which files exist under the data folder
 * (signed license file, floating key or server connection, or online activation), stores the
 * result in CurrentLicense and LicenseMode, and reports it through the license events.
 */
using System.Diagnostics;
using System.Runtime;
using Babel.Licensing;
using Grpc.Core;
using Humanizer;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.IO;
using DalsaTec.Gaea.Engine.Managers;
using Serilog;

namespace DalsaTec.Gaea.Engine;

internal static partial class Session
{
    /// <summary>
    /// Receivers get the save kind plus an optional path and name, both empty unless supplied;
    /// Autosave passes the written path and the backup text in these two slots, while OnSaved
    /// passes neither.
    /// </summary>
    internal delegate void FileSavedHandler(SaveType type, string path = "", string name = "");

    internal delegate void FileSavingHandler(SaveType type);

    internal delegate void FileOpeningHandler(string path);

    internal delegate void FileOpenedHandler(string path);

    internal delegate void FileOpenFailedHandler(string path, string message);

    /// <summary>
    /// Both the initializing and the initialized event receive null from their raise helpers in
    /// this class.
    /// </summary>
    internal delegate void FileNewIntitializingHandler(object? param);

    internal delegate void FileNewInitializedHandler(object? param);

    internal delegate void ResolutionChangedHandler(int resolution);

    public delegate void LicenseStatusUpdatedHandler(string message);

    internal delegate void RaiseLicenseLostHandler(string message);

    internal delegate void RaiseLicenseAcquiredHandler();

    public delegate void SuspendRendererHandler();

    public delegate void ResumeRendererHandler();

    internal enum SaveType
    {
        /// <summary>
        /// PROJECT FILE SAVED BY USER VIA SAVE OR SAVE AS COMMANDS
        /// </summary>
        Normal,

        /// <summary>
        /// PROJECT AUTOMATICALLY SAVED BY INTERNAL MECHANISM
        /// </summary>
        Autosave,

        /// <summary>
        /// UNSAVED FILE PERIODICALLY SAVED TO A BACKUP FILE (PROJECT FILE)
        /// </summary>
        Backup,

        /// <summary>
        /// SESSION LOADING PERIODICALLY SAVED TO A BACKUP FILE (PROJECT FILE)
        /// </summary>
        Recovery
    }

    /// <summary>
    /// Caches for the Primary cluster, keyed by node id and then by port name within each
    /// CacheCollection; GetCaches(Primary) returns this instance.
    /// </summary>
    private static Dictionary<int, CacheCollection> Caches = new();
    /// <summary>
    /// Byte arrays keyed by node thumbprint, kept apart from the cluster dictionaries; Prune2DCache
    /// drops entries matching no current thumbprint, and OffloadIdleCaches removes the entry of
    /// each offloaded node.
    /// </summary>
    private static Dictionary<Guid, byte[]> Cache2D = new();
    /// <summary>
    /// Baked cluster caches, with the same node-then-port layout as Caches.
    /// </summary>
    private static Dictionary<int, CacheCollection> Bakes = new();
    /// <summary>
    /// Reached only through GetAllCaches in this class, so it is cleared, disposed and marked stale
    /// along with the other two dictionaries but cannot be selected through GetCaches.
    /// </summary>
    private static Dictionary<int, CacheCollection> Temporary = new();

    internal static byte[] LastRender;

    /// <summary>
    /// Time of the last full collection; CollectGarbage reads it to throttle forced compacting
    /// collections and updates it only on that path.
    /// </summary>
    private static DateTime LastGC = DateTime.Now;

    private static ApplicationMode _appMode = ApplicationMode.Desktop;
    /// <summary>
    /// Process id of the running engine, read once when the class initializes.
    /// </summary>
    internal static int SessionID = Process.GetCurrentProcess().Id;

    /// <summary>
    /// Replaced as a whole by NewSession, ResetSession and a successful OpenFile; Terrain,
    /// CurrentState, CurrentViewport and CurrentBuildDefinition all read through its CurrentAsset.
    /// </summary>
    internal static Project Project = new();

    private static bool _isActive;
    private static CurrentPortion _portion = CurrentPortion.None;
    private static Node? _primaryNode = null;

    private static Node? _secondaryNode = null;

    /// <summary>
    /// Node id; zero means no node is locked, which is why ReconstructNodes copies only a non-zero
    /// saved value.
    /// </summary>
    private static int _lockedNode = 0;

    /// <summary>
    /// Node id of the selected node; IsRetained keeps this node's caches from being purged.
    /// </summary>
    private static int _selectedNode = 0;

    private static int _steps = 20;

    internal static Resolution ProgressiveResolution = new(71);

    private static float _progress;

    private static double _previousZoom;

    private static double _zoom = Defaults.PrimaryZoom;

    private static bool _enabled = true;

    private static Dictionary<string, object> _items = new();

    private static int _counter = 0;

    /// <summary>
    /// Includes a trailing separator. The path is the Primary cache location, then the
    /// FileService.crv result for FilePath, then Project.Id, each followed by a separator.
    /// OffloadIdleCaches passes it to FileService.crp for its logged total.
    /// </summary>
    internal static string GetProjectCachePath()
    {
        return
            $"{GetCacheLocation(CacheClusters.Primary)}{Path.DirectorySeparatorChar}{FileService.crv(FilePath)}{Path.DirectorySeparatorChar}{Project.Id}{Path.DirectorySeparatorChar}";
    }

    /// <summary>
    /// In NetworkJob mode every cluster resolves to the network jobs folder. Otherwise Primary,
    /// Baked and HighResolution each follow their own centralize option. When the option is off,
    /// the folder is the project directory plus the cluster name with no trailing separator:
    /// FilePath "D:\maps\a.terrain" with Primary gives "D:\maps\Primary". When it is on, the shared
    /// cache location with a trailing separator is returned. Any other cluster value yields null.
    /// </summary>
    internal static string GetCacheLocation(CacheClusters type)
    {
        if (AppMode == ApplicationMode.NetworkJob)
            return Paths.NetworkJobs + Path.DirectorySeparatorChar;

        var location = $"{Q.Options.Locations.Cache}{Path.DirectorySeparatorChar}";
        string output;
        switch (type)
        {
            case CacheClusters.Primary:
                output = !Q.Options.Locations.CentralizeCacheFreeze
                    ? $"{FileDirectory}{Path.DirectorySeparatorChar}{type}"
                    : location;
                break;
            case CacheClusters.Baked:
                output = !Q.Options.Locations.CentralizeCacheBake
                    ? $"{FileDirectory}{Path.DirectorySeparatorChar}{type}"
                    : location;
                break;
            case CacheClusters.HighResolution:
                output = !Q.Options.Locations.CentralizeCacheHD
                    ? $"{FileDirectory}{Path.DirectorySeparatorChar}{type}"
                    : location;
                break;
            default:
                output = null;
                break;
        }

        return output;
    }

    /// <summary>
    /// Creates missing node and port entries but reuses an existing Cache object and overwrites it
    /// in place, so references held elsewhere see the new data. The thumbprint is copied from the
    /// node's entry in T.ego, so the node must be present there. IsStale is cleared on every store.
    /// Only Primary and Baked are accepted, because GetCaches throws for other clusters.
    /// </summary>
    internal static Cache StoreCache(int node, string port, Map cached, CacheClusters cluster)
    {
        var caches = GetCaches(cluster);

        if (!caches.ContainsKey(node))
            caches.Add(node, new CacheCollection());

        if (!caches[node].ContainsKey(port)) caches[node].Add(port, new Cache());

        var cache = caches[node][port];

        cache.Thumbprint = T.ego[node].Thumbprint;
        cache.Data = cached;
        cache.Cluster = cluster;
        cache.IsStale = false;
        cache.Node = node;
        cache.Port = port;

        return cache;
    }

    /// <summary>
    /// Sums channels times area over the node's caches that are not offloaded and multiplies the
    /// sum by four; a node with no entry gives 0. For example, one single-channel 1024×1024 cache
    /// totals 1,048,576 and is returned as 4,194,304.
    /// </summary>
    internal static long GetCacheSize(int id, CacheClusters type = CacheClusters.Primary)
    {
        var caches = GetCaches(type);
        if (caches.ContainsKey(id))
        {
            var total = 0L;
            foreach (var cache in caches[id].Values)
                if (cache.State != CacheState.Offloaded)
                    total = AddCacheSize(total, cache);

            return total * 4;
        }

        return 0;
    }

    /// <summary>
    /// A null cache or null data adds 0 through the null-conditional chain. The cast to long makes
    /// the product a 64-bit multiplication. Any exception leaves the running total unchanged.
    /// </summary>
    private static long AddCacheSize(long startingValue, Cache cache)
    {
        try
        {
            var numberOfChannels = cache?.Data?.NumberOfChannels ?? 0;
            var area = cache?.Data?.Resolution.Area ?? 0;

            return startingValue + (long)numberOfChannels * area;
        }
        catch
        {
            return startingValue;
        }
    }

    /// <summary>
    /// Returns null when either the node or the port is missing; the port defaults to "Out".
    /// </summary>
    internal static Cache? GetCache(int node, CacheClusters type, string port = "Out")
    {
        var caches = GetCaches(type);
        if (caches.ContainsKey(node))
            if (caches[node].ContainsKey(port))
                return caches[node][port];
        return null;
    }

    /// <summary>
    /// Same lookup as GetCache, but the cluster is read from Build.edl.Cluster at call time; it
    /// must be Primary or Baked, or GetCaches throws.
    /// </summary>
    internal static Cache? GetBuildCache(int node, string port = "Out")
    {
        var caches = GetCaches(Build.edl.Cluster);
        if (caches.ContainsKey(node))
            if (caches[node].ContainsKey(port))
                return caches[node][port];
        return null;
    }

    /// <summary>
    /// Returns null, not an empty collection, when the node has no entry.
    /// </summary>
    internal static CacheCollection GetCacheCollection(int node, CacheClusters type)
    {
        var caches = GetCaches(type);
        if (!caches.ContainsKey(node)) return null;
        return caches[node];
    }

    internal static Cache? GetBakedCache(int node, string port = "Out")
    {
        var caches = GetCaches(CacheClusters.Baked);
        if (caches.ContainsKey(node))
            if (caches[node].ContainsKey(port))
                return caches[node][port];
        return null;
    }

    /// <summary>
    /// Nothing changes if the node is absent from T.ego. The node's own state becomes Stale unless
    /// it carries a Baked override, yet its caches are marked stale in every dictionary from
    /// GetAllCaches, baked ones included. Null cache entries are skipped.
    /// </summary>
    internal static void MarkStale(int node)
    {
        var dictionaries = GetAllCaches();
        if (dictionaries == null)
            return;

        if (!T.ego.ContainsKey(node))
            return;
        var n = T.ego[node];
        if (n.StateOverride != StateOverride.Baked)
            n.State = NodeState.Stale;

        foreach (var s in dictionaries)
        {
            if (s.Count == 0)
                continue;

            if (s.ContainsKey(node))
                foreach (var cache in s[node])
                {
                    if (cache.Value == null)
                        continue;
                    cache.Value.MarkStale(true);
                }
        }
    }

    /// <summary>
    /// Resets the collection's CacheId before emptying it; the node key stays in the dictionary,
    /// holding an empty collection.
    /// </summary>
    internal static void ClearCache(int node, CacheClusters type)
    {
        var dictionary = GetCaches(type);
        if (!dictionary.ContainsKey(node))
            return;

        var collection = dictionary[node];
        ResetCacheId(collection);
        collection.Clear();
    }

    /// <summary>
    /// Written as an extension so any CacheCollection can have its id reset without being cleared.
    /// </summary>
    internal static void ResetCacheId(this CacheCollection collection)
    {
        collection.CacheId = Guid.Empty;
    }

    /// <summary>
    /// Decides whether a node's caches must survive a purge; the first matching rule returns true,
    /// and false comes back only when none match. A node is kept if it has export state Preserve, a
    /// state other than Ready, Purge.Never or PreventPurge, an accumulation type while any node
    /// uses accumulation, or is the selected node. It is also kept if it feeds, through G.akn on an
    /// input, any node that is Stale. Callers may pass a node array so repeated checks share one
    /// snapshot; otherwise T.egp is read.
    /// </summary>
    internal static bool IsRetained(this Node node, Node[]? nodes = null)
    {
        if (node.ExportState == ExportState.Preserve)
            return true;
        if (node.State != NodeState.Ready)
            return true;
        if (node.Purge == Purge.Never || node.Metadata.PreventPurge) return true;

        nodes ??= T.egp;

        if (node.Metadata.AccumulationType != null && nodes.Any(a => a.Metadata.UsesAccumulation))
            return true;

        if (SelectedNode == node.Id)
            return true;

        if (nodes.Where(a =>
            a.Ins.Any(aa => G.akn(aa)?.Id == node.Id)).Any(a => a.State == NodeState.Stale
            ))
            return true;

        return false;
    }

    /// <summary>
    /// Skipped entirely while Build.edk is true. A failure on one cache is logged and the loop
    /// moves on, so that node rebuilds when next selected; any other failure is logged as a purge
    /// warning. CollectGarbage(true) runs whenever the first check passes, even if nothing was
    /// offloaded.
    /// </summary>
    internal static void OffloadIdleCaches(CacheClusters type = CacheClusters.Primary)
    {
        if (Build.edk)
            return;

        try
        {
            var cache = GetIdleCaches(type);
            if (cache != null && cache.Length > 0)
            {
                Serilog.Log.Information($"Purging {cache.Length} caches for unused nodes.");

                foreach (var c in cache)
                    try
                    {
                        c.Offload();
                        Remove2DCache(T.ego[c.Node].Thumbprint);
                    }
                    catch (Exception e)
                    {
                        Serilog.Log.Warning($"Node {c.Node} will need to build again when selected.");
                        Serilog.Log.Warning(FileHelper.bfw(e.ToString()));
                    }

                // The total is logged in human-readable byte units through Humanizer.
                var total = FileService.crp(GetProjectCachePath());

                Serilog.Log.Verbose($"{Constants.CACHEPURGETOTAL}{total.Bytes().Humanize()}");
            }
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(Constants.CACHEPURGEWARNING);
            Serilog.Log.Warning(FileHelper.bfw(e.ToString()));
        }

        CollectGarbage(true);
    }

    /// <summary>
    /// A node's caches are returned only when every port cache is idle. For each cache, the node
    /// must have no state override, the cache must not already be offloaded, and its LastAccess
    /// must be at or before now minus NodeIdleThreshold seconds. One failing cache excludes the
    /// whole node: with a threshold of 300, a port read 10 s ago keeps the node out even if another
    /// port was read 20 minutes ago. An empty collection qualifies but adds nothing.
    /// </summary>
    internal static Cache[] GetIdleCaches(CacheClusters type = CacheClusters.Primary)
    {
        var cache = GetCaches(type);
        var point = DateTime.Now.AddSeconds(-Q.Options.Cache.NodeIdleThreshold);

        var nodes = new List<Cache>(13);
        foreach (var kvp in cache.Values)
        {
            var outsideThreshold = true;
            foreach (var c in kvp.Values)
            {
                if (T.ego[c.Node].StateOverride == StateOverride.None && c.State != CacheState.Offloaded &&
                    c.LastAccess <= point)
                    continue;

                outsideThreshold = false;
                break;
            }

            if (outsideThreshold)
                nodes.AddRange(kvp.Values);
        }

        return nodes.ToArray();
    }

    /// <summary>
    /// Calls Reload(true) on each Primary cache that GetOffloadedCaches returns and that is still
    /// in the Offloaded state.
    /// </summary>
    internal static void ReloadOffloadedCaches()
    {
        var list = GetOffloadedCaches();
        foreach (var cache in list)
            if (cache.State == CacheState.Offloaded)
                cache.Reload(true);
    }

    /// <summary>
    /// Gathers only collections whose caches are all offloaded, so a node with one cache still
    /// loaded contributes none; this matches how GetIdleCaches offloads whole nodes. An empty
    /// collection passes All but adds nothing.
    /// </summary>
    internal static Cache[] GetOffloadedCaches(CacheClusters type = CacheClusters.Primary)
    {
        var c = GetCaches(type);
        var list = new List<Cache>(16);

        foreach (var collection in c.Values.Where(a => a.Values.All(aa => aa.State == CacheState.Offloaded)))
            list.AddRange(collection.Values);

        return list.ToArray();
    }

    /// <summary>
    /// Lets nodes purged earlier by PurgeUnusedCaches be considered again; only Done is reset to
    /// None, and other purge values are left alone.
    /// </summary>
    internal static void ResetPurgeState(CacheClusters type = CacheClusters.Primary)
    {
        foreach (var node in T.egp)
            if (node.Purge == Purge.Done)
                node.Purge = Purge.None;
    }

    /// <summary>
    /// For each node IsRetained does not protect, the chosen cluster's caches are freed, the node
    /// key is removed, and the node is tagged Purge.Done. The same node array goes to every
    /// IsRetained call, so all checks see one snapshot.
    /// </summary>
    internal static void PurgeUnusedCaches(CacheClusters type = CacheClusters.Primary)
    {
        var n = T.egp;
        foreach (var node in n)
            if (!node.IsRetained(n))
            {
                FreeNodeCache(node.Id, GetCaches(type));
                Serilog.Log.Debug($"Node {node.Id} ({node.Name}) has been removed from the cache.");
                node.Purge = Purge.Done;
            }
    }

    /// <summary>
    /// Disposes each cached map, then clears the node's entry and removes it from the given
    /// dictionary. Dispose failures on single items, and any other failure, are swallowed;
    /// CollectGarbage runs afterwards either way.
    /// </summary>
    internal static void FreeNodeCache(int node, Dictionary<int, CacheCollection> cache)
    {
        try
        {
            if (cache.ContainsKey(node))
            {
                foreach (var item in cache[node].Values)
                    try
                    {
                        item.Data?.Dispose();
                    }
                    catch
                    {
                    }
                cache[node].Clear();
                cache.Remove(node);
            }
        }
        catch
        {
        }

        CollectGarbage();
    }

    /// <summary>
    /// Unless forced, a call within 15 s of the last full collection, or while Build.edk is true,
    /// only trims the pool at Normal level and runs a default GC.Collect, leaving LastGC unchanged.
    /// Otherwise it trims, requests one large-object-heap compaction, runs a blocking, forced,
    /// compacting collection of all generations, and records the time. Example: force false, last
    /// full run 20 s ago, edk false gives the full path.
    /// </summary>
    internal static void CollectGarbage(bool force = false)
    {
        if (!force && (DateTime.Now - LastGC <= TimeSpan.FromSeconds(15) || Build.edk))
        {
            SpawningPool.dmn(ArrayPoolTrimLevel.Normal);
            GC.Collect();
            return;
        }

        SpawningPool.dmn(ArrayPoolTrimLevel.Normal);
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
        LastGC = DateTime.Now;
    }

    /// <summary>
    /// Unlike FreeNodeCache, walks all three dictionaries and empties the node's collection in
    /// each, keeping the key. Values are copied to an array before the dispose loop. Per-item and
    /// outer failures are swallowed.
    /// </summary>
    internal static void FreeNode(int node)
    {
        var lists = GetAllCaches();
        try
        {
            foreach (var list in lists)
                if (list.ContainsKey(node))
                {
                    foreach (var item in list[node].Values.ToArray())
                        try
                        {
                            item.Data?.Dispose();
                        }
                        catch
                        {
                        }

                    list[node].Clear();
                }
        }
        catch
        {
        }

        CollectGarbage();
    }

    /// <summary>
    /// With no arguments or a null array, all three dictionaries from GetAllCaches are disposed;
    /// otherwise only those passed. Each stored map is disposed before its dictionary is cleared.
    /// Null references are ignored per node and for the whole loop, and a plain GC.Collect follows.
    /// </summary>
    internal static void DisposeCaches(params Dictionary<int, CacheCollection>[] caches)
    {
        try
        {
            var d = caches == null || !caches.Any() ? GetAllCaches() : caches;
            for (var i = 0; i < d.Length; i++)
            {
                var cache = d[i];
                foreach (KeyValuePair<int, CacheCollection> item in cache)
                    try
                    {
                        foreach (var element in item.Value)
                            element.Value?.Data?.Dispose();
                    }
                    catch (NullReferenceException)
                    {
                    }

                cache.Clear();
            }
        }
        catch (NullReferenceException)
        {
        }

        GC.Collect();
    }

    /// <summary>
    /// Empties the dictionaries (all three when none are passed) without disposing the stored maps,
    /// then trims the pool at High level and collects generation 1. Failures are passed to
    /// Utils.bgz with a message.
    /// </summary>
    internal static void ClearCaches(params Dictionary<int, CacheCollection>[] caches)
    {
        try
        {
            var d = caches == null || !caches.Any() ? GetAllCaches() : caches;
            for (var i = 0; i < d.Length; i++) d[i].Clear();
        }
        catch (Exception e)
        {
            Utils.bgz(e, "Caches failed to free.");
        }

        SpawningPool.dmn(ArrayPoolTrimLevel.High);
        GC.Collect(1);
    }

    /// <summary>
    /// Checks each node without a state override against the cache G.ajq returns for it. A
    /// thumbprint mismatch marks that cache stale, a match sets the node Ready, and no cache leaves
    /// the node as it was.
    /// </summary>
    internal static void ValidateCaches()
    {
        foreach (var node in T.ego.Values)
            if (node.StateOverride == StateOverride.None)
            {
                var cache = G.ajq(node, Constants.METHODVALIDATELASTRENDER);
                if (cache != null)
                    if (cache.Thumbprint != node.Thumbprint)
                        cache.MarkStale(true);
                    else
                        node.State = NodeState.Ready;
            }

        CollectGarbage();
    }

    /// <summary>
    /// Builds a new array on each call, holding the three live dictionaries, so clearing through it
    /// empties the session's own caches.
    /// </summary>
    internal static Dictionary<int, CacheCollection>[] GetAllCaches()
    {
        return new[]
        {
            Bakes,
            Caches,
            Temporary
        };
    }

    /// <summary>
    /// Maps only Primary and Baked; HighResolution or any other value throws
    /// ArgumentOutOfRangeException, which StoreCache, GetCache and the other lookups pass on.
    /// </summary>
    internal static Dictionary<int, CacheCollection> GetCaches(CacheClusters cluster = CacheClusters.Primary)
    {
        return cluster switch
        {
            CacheClusters.Primary => Caches,
            CacheClusters.Baked => Bakes,
            _ => throw new ArgumentOutOfRangeException(nameof(cluster), cluster, null)
        };
    }

    /// <summary>
    /// Adds or overwrites, so a later store for the same id replaces the earlier bytes.
    /// </summary>
    internal static void Store2DCache(Guid id, byte[] data)
    {
        if (!Cache2D.TryAdd(id, data)) Cache2D[id] = data;
    }

    /// <summary>
    /// Returns null when the id is unknown.
    /// </summary>
    internal static byte[]? Get2DCache(Guid id)
    {
        return Cache2D.GetValueOrDefault(id);
    }

    internal static void Remove2DCache(Guid id)
    {
        if (Cache2D.ContainsKey(id)) Cache2D.Remove(id);
    }

    internal static void Clear2DCache()
    {
        Cache2D.Clear();
    }

    /// <summary>
    /// Keys are copied to an array first so entries can be removed inside the loop without
    /// invalidating the dictionary enumerator. Thumbprints come from every node in T.ego at the
    /// time of the call.
    /// </summary>
    internal static void Prune2DCache()
    {
        var tps = T.ego.Values.Select(a => a.Thumbprint).ToArray();
        var cache = Cache2D.Keys.ToArray();

        for (var i = 0; i < cache.Length; i++)
        {
            var thumb = cache[i];
            if (!tps.Contains(thumb)) Cache2D.Remove(thumb);
        }
    }

    #region Properties

    public static ApplicationMode AppMode
    {
        get => _appMode;
        set => _appMode = value;
    }

    internal static bool IsActive
    {
        get => _isActive;
        set => _isActive = value;
    }

    /// <summary>
    /// Null when there is no project or current asset, through the null-conditional chain.
    /// </summary>
    internal static Terrain? Terrain => Project?.CurrentAsset?.Terrain;

    internal static TerrainState? CurrentState => Project?.CurrentAsset?.State;

    internal static Viewport? CurrentViewport => Project?.CurrentAsset?.State?.Viewport;

    internal static List<Region>? Regions => Terrain?.Regions;

    internal static CurrentPortion Portion
    {
        get => _portion;
        set => _portion = value;
    }

    internal static BuildDefinition? CurrentBuildDefinition => Project?.CurrentAsset?.BuildDefinition;

    internal static Node? PrimaryNode
    {
        get => _primaryNode;
        set => _primaryNode = value;
    }

    internal static Node? SecondaryNode
    {
        get => _secondaryNode;
        set => _secondaryNode = value;
    }

    internal static int LockedNode
    {
        get => _lockedNode;
        set => _lockedNode = value;
    }

    internal static int SelectedNode
    {
        get => _selectedNode;
        set => _selectedNode = value;
    }

    /// <summary>
    /// Integer division, so any remainder is dropped.
    /// </summary>
    internal static int IdleThreshold => Q.Options.Cache.NodeIdleThreshold / Constants.SECONDS;

    #endregion Properties

    /// <summary>
    /// Reads through CurrentState without a null check, so a current asset state must exist.
    /// </summary>
    internal static Resolution PreviewResolution => CurrentState.PreviewResolution.nj();

    internal static Resolution BuildResolution => CurrentBuildDefinition.Resolution.nj();

    /// <summary>
    /// Sums each node's BuildTime as milliseconds; node times of 1500 and 2500 give a span of 4
    /// seconds, formatted with Constants.TIMESPANFORMAT.
    /// </summary>
    internal static string TotalBuildTime => TimeSpan.FromMilliseconds(T.egp.Sum(a => a.BuildTime))
        .ToString(Constants.TIMESPANFORMAT);

    internal static float Progress
    {
        get => _progress;
        set => _progress = value;
    }

    internal static double PreviousZoom
    {
        get => _previousZoom;
        set => _previousZoom = value;
    }

    internal static double Zoom
    {
        get => _zoom;
        set => _zoom = value;
    }

    internal static bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    /// <summary>
    ///     Collection of miscellanious items often used to store arbitrary information in a session that may be needed across
    ///     referenced Gaea.NET API
    /// </summary>
    public static Dictionary<string, object> Items
    {
        get => _items;
        set => _items = value;
    }

    public static int Counter
    {
        get => _counter;
        set => _counter = value;
    }

    /// <summary>
    /// Stores the value on the current terrain state, then passes the same value to
    /// PreviewResolutionChanged subscribers.
    /// </summary>
    internal static void SetPreviewResolution(int value)
    {
        CurrentState.PreviewResolution = value;
        RaisePreviewResolutionChanged(value);
    }

    /// <summary>
    /// The stored value is capped by GetMaxResolution, while BuildResolutionChanged receives the
    /// value as passed in.
    /// </summary>
    internal static void SetBuildResolution(int value)
    {
        CurrentBuildDefinition.Resolution = Math.Min(value, GetMaxResolution());
        RaiseBuildResolutionChanged(value);
    }

    /// <summary>
    /// Starts the configured program through the shell with FilePath wrapped in the configured
    /// prefix and suffix; the program name and arguments are logged first.
    /// </summary>
    internal static void RevealFile()
    {
        var psi = new ProcessStartInfo(Constants.SHOWFILEPROGRAM,
            $"{Constants.SHOWFILEPREFIX}{FilePath}{Constants.SHOWFILESUFFIX}")
        {
            UseShellExecute = true
        };
        Serilog.Log.Information(psi.FileName);
        Serilog.Log.Information(psi.Arguments);
        Process.Start(psi);
    }

    /// <summary>
    /// Area and Selection builds count as partial; every other build type does not.
    /// </summary>
    internal static bool IsPartialBuild()
    {
        return CurrentBuildDefinition.Type == BuildType.Area || CurrentBuildDefinition.Type == BuildType.Selection;
    }

    /// <summary>
    ///     Request a pause in the progressive renderer.  Use in conjuction with ResumeRenderer to suspend normal rendering
    ///     when executing a non-render operation.
    /// </summary>
    public static void SuspendRendering()
    {
        RaiseSuspendRenderer();
    }

    /// <summary>
    ///     Request progressive render to resume.  Use this method in conjuction with SuspendRenderer to suspend normal
    ///     rendering when executing a non-render operation.
    /// </summary>
    public static void ResumeRendering()
    {
        RaiseResumeRenderer();
    }

    /// <summary>
    /// A missing key returns defaultValue, which is an empty string unless one is given.
    /// </summary>
    public static string GetMetadata(string key, string defaultValue = "")
    {
        return Project.Metadata.ContainsKey(key) ? Project.Metadata[key] : defaultValue;
    }

    #region Events

    internal static event FileSavedHandler FileSaved;

    /// <summary>
    /// Each raise helper below uses ?.Invoke, so with no subscribers the call does nothing.
    /// </summary>
    private static void RaiseFileSaved(SaveType saveType, string path = "", string title = "")
    {
        FileSaved?.Invoke(saveType, path, title);
    }

    internal static event FileSavingHandler FileSaving;

    private static void RaiseFileSaving(SaveType saveType)
    {
        FileSaving?.Invoke(saveType);
    }

    internal static event FileOpeningHandler FileOpening;

    private static void RaiseFileOpening(string path)
    {
        FileOpening?.Invoke(path);
    }

    internal static event FileOpenedHandler FileOpened;

    private static void RaiseFileOpened(string path)
    {
        FileOpened?.Invoke(path);
    }

    internal static event FileOpenFailedHandler FileOpenFailed;

    internal static void RaiseFileOpenFailed(string path, string message)
    {
        FileOpenFailed?.Invoke(path, message);
    }

    internal static event FileNewIntitializingHandler FileNewIntitializing;

    private static void RaiseFileNewIntitializing()
    {
        FileNewIntitializing?.Invoke(null);
    }

    internal static event FileNewInitializedHandler FileNewInitialized;

    private static void RaiseFileNewInitialized()
    {
        FileNewInitialized?.Invoke(null);
    }

    internal static event ResolutionChangedHandler PreviewResolutionChanged;

    internal static event ResolutionChangedHandler BuildResolutionChanged;

    internal static void RaisePreviewResolutionChanged(int resolution)
    {
        PreviewResolutionChanged?.Invoke(resolution);
    }

    internal static void RaiseBuildResolutionChanged(int resolution)
    {
        BuildResolutionChanged?.Invoke(resolution);
    }

    internal static event RaiseLicenseLostHandler LicenseLost;

    private static void RaiseLicenseLost(string message)
    {
        LicenseLost?.Invoke(message);
    }

    public static event LicenseStatusUpdatedHandler LicenseStatusUpdated;

    internal static void RaiseLicenseStatusUpdated(string message)
    {
        LicenseStatusUpdated?.Invoke(message);
    }

    internal static event RaiseLicenseAcquiredHandler LicenseAcquired;

    private static void RaiseLicenseAcquired()
    {
        LicenseAcquired?.Invoke();
    }

    /// <summary>
    /// Backed by _buildMode, which starts as Serial.
    /// </summary>
    public static BuildMode ActiveBuildMode
    {
        get => _buildMode;
        set => _buildMode = value;
    }

    public static event SuspendRendererHandler SuspendRenderer;

    private static void RaiseSuspendRenderer()
    {
        SuspendRenderer?.Invoke();
    }

    public static event ResumeRendererHandler ResumeRenderer;

    private static void RaiseResumeRenderer()
    {
        ResumeRenderer?.Invoke();
    }

    #endregion Events

    private static BuildMode _buildMode = BuildMode.Serial;

    /// <summary>
    /// Counts ActivateLicense calls in this process; the retry limit after an AlreadyExists reply
    /// reads it, and the method only ever increments it.
    /// </summary>
    private static int aCount;

    private static string _filePath;

    /// <summary>
    /// ResetSession sets this to "Untitled.terrain", and OpenFile replaces it only when not
    /// embedded; FileDirectory and the cache locations are derived from it.
    /// </summary>
    internal static string FilePath
    {
        get => _filePath;
        set => _filePath = value;
    }

    /// <summary>
    /// Directory part of FilePath via Path.GetDirectoryName; GetCacheLocation builds the
    /// non-central cache folders from it.
    /// </summary>
    internal static string FileDirectory => Path.GetDirectoryName(FilePath);

    private static bool _isNewFile;

    internal static bool IsNewFile
    {
        get => _isNewFile;
        set => _isNewFile = value;
    }

    /// <summary>
    /// Starts at class initialization and is reset by ResetSession and by each successful Autosave.
    /// </summary>
    private static DateTime _lastAutosave = DateTime.Now;

    /// <summary>
    /// MinValue marks a session that has not been saved yet; ResetSession restores it and OnSaved
    /// replaces it.
    /// </summary>
    private static DateTime _lastSaved = DateTime.MinValue;

    /// <summary>
    /// Cleared by ResetSession.
    /// </summary>
    internal static Dictionary<string, string> Autosaves = [];

    internal static bool LoadingExample;

    internal static LoadingMechanism LoadingMechanism = LoadingMechanism.User;

    internal static DateTime LastAutosave
    {
        get => _lastAutosave;
        set => _lastAutosave = value;
    }

    internal static DateTime LastSaved
    {
        get => _lastSaved;
        set => _lastSaved = value;
    }

    private static bool _isEmbedded = false;

    public static bool IsEmbedded
    {
        get => _isEmbedded;
        set => _isEmbedded = value;
    }

    /// <summary>
    /// The initializing event fires before the project is replaced and the initialized event after
    /// ResetSession, so subscribers see the old session first and the fresh one second.
    /// </summary>
    internal static void NewSession()
    {
        Serilog.Log.Information("Initializing new session");
        RaiseFileNewIntitializing();
        Project = new Project();
        ResetSession();
        RaiseFileNewInitialized();
    }

    /// <summary>
    /// Returns the session to a blank state: timestamps, autosave list, items, node references,
    /// undo list, file path, locked and selected node, build portion, all cluster caches and the 2D
    /// cache. IsNewFile ends true. ClearCaches is called with no arguments, so all three
    /// dictionaries are emptied without disposing their maps.
    /// </summary>
    internal static void ResetSession()
    {
        Project.CurrentAsset.State = new TerrainState();
        LastAutosave = DateTime.Now;
        LastSaved = DateTime.MinValue;
        Autosaves.Clear();
        Items.Clear();
        PrimaryNode = null;
        SecondaryNode = null;
        U.UndoList.Clear();
        G.agx(null);
        FilePath = "Untitled.terrain";
        Project = new Project();
        LockedNode = 0;
        SelectedNode = 0;
        Build.CurrentPortion = null;
        ClearCaches();
        Clear2DCache();
        IsNewFile = true;
        Bakes.Clear();
    }

    private static FloatingLicense _licenseMode = FloatingLicense.None;

    internal static FloatingLicense LicenseMode
    {
        get => _licenseMode;
        set => _licenseMode = value;
    }

    /// <summary>
    /// When force is true, path is treated as the project text itself instead of a file name.
    /// Embedded mode skips the FileOpening event, the existence check and the FilePath update.
    /// Every failure, including any exception, is reported through FileOpenFailed. The previous
    /// Project stays in place unless the failure comes after the assignment below.
    /// </summary>
    internal static void OpenFile(string path, bool force = false)
    {
        Serilog.Log.Information($"Opening {path}");
        try
        {
            // Clears the tabs of the terrain still loaded, before the new file is read.
            Terrain.GraphTabs.Clear();

            Build.CurrentPortion = null;
            Portion = CurrentPortion.None;

            // FileOpening fires before the path checks, so subscribers may receive it for a path
            // that then fails.
            if (!IsEmbedded)
                RaiseFileOpening(path);
            if (string.IsNullOrEmpty(path))
            {
                RaiseFileOpenFailed(path, "No file selected");
                return;
            }

            if (!IsEmbedded && !File.Exists(path))
            {
                RaiseFileOpenFailed(path, "File does not exist");
                return;
            }

            // Legacy identifiers are rewritten on the raw text, before deserialization.
            var text = MigrateLegacyText(force ? path : File.ReadAllText(path));
            var project = FileService.csd<Project>(text, null) as Project;

            // A null or non-Project result from FileService.csd is reported as an unreadable
            // version.
            if (project == null)
            {
                RaiseFileOpenFailed(path, "Gaea can't read version");
                return;
            }

            // Only the first asset becomes current. Any notes, groups, variables or expressions
            // dictionary missing from the file is created empty before use.
            project.CurrentAsset = project.Assets[0];
            var terrain = project.CurrentAsset.Terrain;
            terrain.Notes ??= new Dictionary<int, Note>();
            terrain = project.CurrentAsset.Terrain;
            terrain.Groups ??= new Dictionary<int, Group>();
            var automation = project.CurrentAsset.Automation;
            automation.Variables ??= new Dictionary<string, Variable>();

            // The project is swapped in before nodes are rebuilt, because ReconstructNodes reads
            // Project.CurrentAsset.State.
            Project = project;
            if (!IsEmbedded)
                FilePath = path;

            automation = project.CurrentAsset.Automation;
            automation.Expressions ??= new Dictionary<string, string>();
            // RecastToType is called on each value from A.edh before node reconstruction.
            A.edh.Values.ToList().ForEach(a => a.RecastToType());
            ReconstructNodes();
            RaiseFileOpened(path);
        }
        catch (Exception e)
        {
            Serilog.Log.Fatal(Constants.FILELOADERROR);
            Serilog.Log.Fatal(FileHelper.bfw(e.ToString()));
            RaiseFileOpenFailed(path, e.Message);
        }
    }

    /// <summary>
    /// Reads the first asset's terrain version from raw JSON through a dynamic object; any failure,
    /// such as missing fields or an unparsable string, yields 2.0.0.0.
    /// </summary>
    internal static Version GetFileVersion(string text)
    {
        try
        {
            dynamic version = JsonConvert.DeserializeObject<object>(text);
            return Version.Parse((string)version.Assets[Constants.ASSETVALUES][0].Terrain.Version);
        }
        catch (Exception)
        {
            return new Version(2, 0, 0, 0);
        }
    }

    /// <summary>
    /// Applies fixed legacy-to-new replacements as plain text across the whole document, property
    /// values included. They run in the listed order, each on the output of the previous one.
    /// </summary>
    internal static string MigrateLegacyText(string a)
    {
        a = a.Replace(Constants.LEGACYINP, Constants.NEWINP);
        a = a.Replace(Constants.LEGACYMASK, Constants.NEWMASK);
        a = a.Replace(Constants.LEGACYSEED, Constants.NEWSEED);
        a = a.Replace(Constants.LEGACYTERRAIN, Constants.NEWTERRAIN);
        a = a.Replace(Constants.LEGACYSBUILDER, Constants.NEWSBUILDER);
        a = a.Replace(Constants.LEGACYPBUILDER, Constants.NEWPBUILDER);
        a = a.Replace(Constants.LEGACYADV, Constants.NEWADV);
        a = a.Replace(Constants.LEGACYESIM, Constants.NEWESIM);
        a = a.Replace(Constants.LEGACYDET, Constants.NEWDET);
        a = a.Replace(Constants.LEGACYRIVER, Constants.NEWCHANNEL);
        a = a.Replace(Constants.LEGACYFLUVIAL, Constants.NEWFLUVIAL);
        a = a.Replace(Constants.LEGACYCANYON, Constants.NEWCANYON);
        a = a.Replace(Constants.LEGACYBURN, Constants.NEWBURN);
        a = a.Replace(Constants.LEGACYBLOBS, Constants.NEWBLOBS);
        a = a.Replace(Constants.LEGACYSLOPES, Constants.NEWSLOPES);
        a = a.Replace(Constants.LEGACYDERAIN, Constants.NEWDERAIN);
        a = a.Replace(Constants.LEGACYSPIN, Constants.NEWSPIN);
        a = a.Replace(Constants.LEGACYGRADIENT, Constants.NEWGRADIENT);
        a = a.Replace(Constants.LEGACYANNOTATION, Constants.NEWANNOTATION);
        a = a.Replace(Constants.LEGACYLABEL, Constants.NEWLABEL);
        return a;
    }

    /// <summary>
    /// For each node, migrates, reconstructs, settles the state from the override, then rebuilds
    /// input connections from saved records. An input whose record is null or invalid gets no new
    /// connection. Afterwards the saved locked node is restored only when non-zero; a zero leaves
    /// LockedNode unchanged.
    /// </summary>
    internal static void ReconstructNodes()
    {
        var nodes = T.egp;
        for (var i = 0; i < nodes.Length; i++)
        {
            var node = nodes[i];
            MigrateNode(node);
            node.Reconstruct();
            // Baked and bypassed overrides decide the loaded state. Otherwise the node keeps
            // its saved state.
            node.State = node.StateOverride switch
            {
                StateOverride.Baked => NodeState.Frozen,
                StateOverride.Bypassed => NodeState.Passthrough,
                _ => node.State
            };

            var ports = node.Ins;
            for (var j = 0; j < ports.Length; j++)
            {
                var port = ports[j];

                if (port.Record != null)
                    if (port.Record.IsValid)
                        port.Connection = G.ajm(port.Record);
            }
        }

        if (Project.CurrentAsset.State.LockedNode != 0)
            LockedNode = Project.CurrentAsset.State.LockedNode;
    }

    /// <summary>
    /// When the saved node version is older than its metadata instance version, Migrate runs once
    /// and the instance version is stamped: saved 1 with instance 3 gives one Migrate call and
    /// version 3. A non-empty SaveDefinitions list is reduced to its first entry, then set to null;
    /// an empty list is kept.
    /// </summary>
    internal static void MigrateNode(Node node)
    {
        if (node.Version < node.Metadata.Instance.Version)
        {
            Serilog.Log.Warning($"{node.Name}: migrating");
            node.Migrate();
            node.Version = node.Metadata.Instance.Version;
        }

        var defs = node.SaveDefinitions;
        if (defs != null)
            if (defs.Count > 0)
            {
                node.SaveDefinition = node.SaveDefinitions[0];
                node.SaveDefinitions = null;
            }
    }

    /// <summary>
    /// Logs the path, then raises FileSaving and FileSaved back to back with LastSaved updated
    /// between them; FileSaved gets an empty path and name.
    /// </summary>
    internal static void OnSaved(string path)
    {
        Serilog.Log.Information($"Session saved to {path}");

        RaiseFileSaving(SaveType.Normal);
        LastSaved = DateTime.Now;
        RaiseFileSaved(SaveType.Normal);
    }

    /// <summary>
    /// FileSaving fires before anything else. FileSaved, carrying the final path and the backup
    /// text in its name slot, fires only on success, and so does the LastAutosave update. Failures
    /// are logged and swallowed. The log line shows savePath as passed, before any default is
    /// built.
    /// </summary>
    internal static void Autosave(string backup = "", string? savePath = null)
    {
        Serilog.Log.Information($"Triggered backup to {savePath}");
        RaiseFileSaving(SaveType.Autosave);
        try
        {
            // The default name is the autosave folder, the current file name without extension, a
            // separator, the current time stamp and the project extension.
            if (string.IsNullOrEmpty(savePath))
                savePath =
                    $"{Paths.Autosaves}{Path.DirectorySeparatorChar}{Path.GetFileNameWithoutExtension(FilePath)}{Constants.AUTOSAVESEPARATOR}{DateTime.Now.ToString(Constants.DATETIMESTAMP)}{Constants.PROJECTEXTENSION}";
            // When the file already exists, a new path from FileService.crb is used instead of the
            // same name.
            if (File.Exists(savePath))
                savePath = FileService.crb(savePath, true);

            FileService.crx(savePath, Project);

            // Non-empty backup text is written beside the autosave, with the backup extension
            // appended.
            if (!string.IsNullOrEmpty(backup))
                File.WriteAllText(savePath + Constants.BACKUPEXTENSION, backup);

            LastAutosave = DateTime.Now;
            RaiseFileSaved(SaveType.Autosave, savePath, backup);
        }
        catch (Exception e)
        {
            Serilog.Log.Error($"Autosave failed: {e.Message}");
            Serilog.Log.Debug(FileHelper.bfw(e.StackTrace));
        }
    }

    private static string FloatingToken { get; set; }

    internal static string LicenseKey { get; set; }

    internal static ILicense? CurrentLicense { get; set; }

    private static BabelLicensing? LicensingService { get; set; } = null;

    /// <summary>
    /// License-related file paths under the data folder; InitializeLicense chooses its path by
    /// which of these exist.
    /// </summary>
    internal static string _activationFile = Paths.Data + Constants.ACTIVATIONFILE;

    internal static string _licenseFile = Paths.Data + Constants.LICENSEFILE;

    internal static string _floatingFile = Paths.Data + Constants.FLOATINGLICENSEFILE;

    internal static string _token = Paths.Data + Constants.TOKENFILE;

    /// <summary>
    /// Created once by ConnectLicenseServer and stopped when the server yields no license.
    /// </summary>
    private static System.Timers.Timer? heartbeat;

    /// <summary>
    /// Server connection created once in ConnectLicenseServer and reused; ReleaseFloatingLicense
    /// uses it in Heartbeat mode.
    /// </summary>
    private static ServerComms comms;

    /// <summary>
    /// Limits the announcement through comms.cmo to once per process, after a token is accepted.
    /// </summary>
    private static bool isAnnounced = false;

    private static bool LastHeartbeatError = false;

    /// <summary>
    /// True only when GetLicenseType matches one of the four type constants.
    /// </summary>
    internal static bool IsKnownLicenseType()
    {
        var type = GetLicenseType();
        return type == Constants.LICENSETYPE1 || type == Constants.LICENSETYPE2 ||
               type == Constants.LICENSETYPE3 || type == Constants.LICENSETYPE4;
    }

    /// <summary>
    /// Returns null on success and a user-facing message otherwise. A key with the floating prefix
    /// is not activated online: its first three characters are dropped, the rest is written to the
    /// floating file, and InitializeLicense then takes the floating path. Any other key is
    /// activated through a freshly registered license provider.
    /// </summary>
    internal static async Task<string> ActivateLicense(string licenseKey)
    {
        aCount += 1;

        if (licenseKey.StartsWith(Constants.FLOATINGKEYPREFIX))
        {
            var floatingKey = licenseKey.Substring(3, licenseKey.Length - 3);
            try
            {
                // Only the part before the first pipe is logged.
                Serilog.Log.Information(
                    $"{Constants.FLOATINGLICENSESTORED}{floatingKey.Split(Constants.PIPECHAR)[0]}{Constants.LICENSEMESSAGESUFFIX}");
                await File.WriteAllTextAsync(_floatingFile, floatingKey);
                await InitializeLicense();
                return null;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(FileHelper.bfw(e.ToString()));
                return Constants.FLOATINGLICENSEERROR;
            }
        }

        var licensing = CreateLicensing();
        var provider = new GaeaLicenseProvider(licensing)
        {
            LicenseRefreshInterval = TimeSpan.FromDays(Defaults.AutoRefresh)
        };
        BabelLicenseManager.RegisterLicenseProvider(typeof(Session), provider);

        try
        {
            var result = await licensing.ActivateLicenseAsync(licenseKey, typeof(Session), null);
            CurrentLicense = result.License;
            var message =
                $"{Constants.LICENSEACTIVATED}{result.LicenseToken.Split(Constants.PIPECHAR)[0]}{Constants.LICENSEMESSAGESUFFIX}";
            Serilog.Log.Information(message);
            Console.WriteLine(message);
            return null;
        }
        catch (RpcException e)
        {
            // An AlreadyExists reply deactivates the key and retries recursively. aCount rises on
            // each call and is checked after deactivation, so calls with aCount 1 to 3 retry and
            // the call reaching 4 returns the failure message. That allows at most four activation
            // attempts in the process.
            if (e.StatusCode == StatusCode.AlreadyExists)
            {
                Console.WriteLine(Constants.LICENSEALREADYACTIVE);
                Serilog.Log.Information(Constants.REACTIVATINGLICENSE);
                await DeactivateLicense(licenseKey);

                if (aCount > 3)
                {
                    Serilog.Log.Information(Constants.ACTIVATIONRETRIESEXCEEDED);
                    return Constants.ACTIVATIONFAILED;
                }

                Serilog.Log.Information(Constants.RETRYINGACTIVATION);
                return await ActivateLicense(licenseKey);
            }

            // Any other RPC error returns the last pipe-separated part of the status detail,
            // passed through BasicFunctions.ob with the status prefix and suffix.
            Serilog.Log.Error(Constants.ACTIVATIONSERVERERROR);
            Serilog.Log.Error(FileHelper.bfw(e.ToString()));
            Serilog.Log.Error(FileHelper.bfw(e.Status.ToString()));
            Serilog.Log.Error(e.Status.Detail);
            return BasicFunctions.ob(BasicFunctions.ob(e.Status.Detail.Split(Constants.PIPECHAR).Last(),
                    Constants.STATUSPREFIX),
                Constants.STATUSSUFFIX);
        }
        catch (BabelLicenseException bex)
        {
            Serilog.Log.Error(Constants.ERRORACTIVATING);
            Serilog.Log.Error(FileHelper.bfw(bex.ToString()));
            Serilog.Log.Error(FileHelper.bfw(bex.Message));

            var ex1 = string.Empty;

            // Known statuses map to one of four messages; any other status throws
            // ArgumentOutOfRangeException out of this catch block to the caller.
            switch (bex.Status)
            {
                case LicenseStatus.NoActivationsLeft:
                    ex1 = Constants.ACTIVATIONNOACTIVATIONSLEFT;
                    break;
                case LicenseStatus.InvalidOperation:
                case LicenseStatus.LicenseKeyActivationMissing:
                    ex1 = Constants.ACTIVATIONMACHINENOTACTIVATED;
                    break;
                case LicenseStatus.SigningKeyMissing:
                    ex1 = Constants.ACTIVATIONSIGNINGKEYMISSING;
                    break;
                case LicenseStatus.Pending:
                case LicenseStatus.PendingOffline:
                case LicenseStatus.RequestPending:
                case LicenseStatus.Valid:
                case LicenseStatus.PayloadFingerprintFailure:
                case LicenseStatus.LoadError:
                case LicenseStatus.InitializationError:
                case LicenseStatus.OfflinePeriodExceedsMaximum:
                case LicenseStatus.OfflineUsagePeriodExpired:
                case LicenseStatus.OutdatedLocalDateTime:
                    ex1 = Constants.ACTIVATIONLICENSESYSTEMISSUE;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            Console.WriteLine($"{Constants.BABELERRORMESSAGE}{bex.Message}");

            return ex1;
        }
    }

    /// <summary>
    /// Returns null on success, or when FileService.cro reported either file and no key is found;
    /// otherwise it returns a message. A Primary floating license is released before deactivation.
    /// Without an explicit key, the provider's stored UserKey is used. RPC, licensing and other
    /// errors each return their own message.
    /// </summary>
    internal static async Task<string> DeactivateLicense(string licenseKey = "")
    {
        var notified = false;

        if (FileService.cro(_licenseFile))
        {
            Serilog.Log.Information("Attempting to deactivate seat license");
            RaiseLicenseStatusUpdated(Constants.DEACTIVATECONFIGURATION);
            Logging.RaiseNotifyUser(Constants.DEACTIVATECONFIGURATION, false);
            notified = true;
        }

        if (FileService.cro(_floatingFile))
        {
            Serilog.Log.Information("Attempting to deactivate floating license");
            RaiseLicenseStatusUpdated(Constants.DEACTIVATECONFIGURATION);
            Logging.RaiseNotifyUser(Constants.DEACTIVATECONFIGURATION, false);
            notified = true;
        }

        if (LicenseMode == FloatingLicense.Primary)
            await ReleaseFloatingLicense(true);

        try
        {
            var licensing = CreateLicensing();

            var provider = new GaeaLicenseProvider(licensing)
            {
                LicenseRefreshInterval = TimeSpan.FromDays(Defaults.AutoRefresh)
            };

            BabelLicenseManager.RegisterLicenseProvider(typeof(Session), provider);

            if (string.IsNullOrEmpty(licenseKey)) licenseKey = provider.UserKey;

            if (string.IsNullOrEmpty(licenseKey))
            {
                if (notified) return null;
                return Constants.NOLICENSETODEACTIVATE;
            }

            await licensing.DeactivateLicenseAsync(licenseKey);
            // CurrentLicense is cleared only after the server call succeeds.
            CurrentLicense = null;

            Serilog.Log.Information(Constants.SESSIONDEACTIVATED);

            return null;
        }
        catch (RpcException e)
        {
            Console.WriteLine(e.Status);
            var status = BasicFunctions.ob(BasicFunctions.ob(e.Status.Detail.Split(Constants.PIPECHAR).Last(),
                    Constants.STATUSPREFIX),
                Constants.STATUSSUFFIX);
            Serilog.Log.Error(Constants.ERRORDEACTIVATING);
            Serilog.Log.Error(FileHelper.bfw(e.ToString()));
            Serilog.Log.Error(FileHelper.bfw(e.Status.ToString()));
            Serilog.Log.Error(e.Status.Detail);

            // Statuses containing the keyword, compared in lower case, get the server prefix.
            if (status.ToLower().Contains(Constants.STATUSKEYWORD))
                status = Constants.LICENSESERVERPREFIX + status;
            return status;
        }
        catch (BabelLicenseException bex)
        {
            Serilog.Log.Error(Constants.ERRORDEACTIVATING);
            Serilog.Log.Error(FileHelper.bfw(bex.ToString()));
            Serilog.Log.Error(FileHelper.bfw(bex.Message));

            var ex1 = string.Empty;

            // Same mapping as in ActivateLicense, with deactivation messages; unknown statuses
            // throw out of this catch block.
            switch (bex.Status)
            {
                case LicenseStatus.NoActivationsLeft:
                    ex1 = Constants.DEACTIVATIONNOACTIVATIONSLEFT;
                    break;
                case LicenseStatus.InvalidOperation:
                case LicenseStatus.LicenseKeyActivationMissing:
                    ex1 = Constants.DEACTIVATIONMACHINENOTACTIVATED;
                    break;
                case LicenseStatus.SigningKeyMissing:
                    ex1 = Constants.DEACTIVATIONSIGNINGKEYMISSING;
                    break;
                case LicenseStatus.Pending:
                case LicenseStatus.PendingOffline:
                case LicenseStatus.RequestPending:
                case LicenseStatus.Valid:
                case LicenseStatus.PayloadFingerprintFailure:
                case LicenseStatus.LoadError:
                case LicenseStatus.InitializationError:
                case LicenseStatus.OfflinePeriodExceedsMaximum:
                case LicenseStatus.OfflineUsagePeriodExpired:
                case LicenseStatus.OutdatedLocalDateTime:
                    ex1 = Constants.DEACTIVATIONLICENSESYSTEMISSUE;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            Console.WriteLine($"{Constants.BABELERRORMESSAGE}{bex.Message}");

            return ex1;
        }
        catch (Exception e)
        {
            Serilog.Log.Error(Constants.DEACTIVATIONERROR);
            Serilog.Log.Error(FileHelper.bfw(e.ToString()));
            return Constants.GENERALDEACTIVATIONERROR;
        }
    }

    #region FloatingTokenManagement

    /// <summary>
    /// Does nothing when no license is held or the mode is None. Primary mode releases through
    /// LicensingService with LicenseKey. Heartbeat mode asks comms.cmp for a status. Success logs,
    /// and notifies when asked. Invalid warns and calls FileService.cro on the token file. Any
    /// other status drops CurrentLicense and raises LicenseLost, and on Timeout also calls
    /// FileService.cro on the token file. Every exception is logged and swallowed.
    /// </summary>
    internal static async Task ReleaseFloatingLicense(bool notify = true)
    {
        try
        {
            if (CurrentLicense == null)
                return;

            switch (LicenseMode)
            {
                case FloatingLicense.Primary:
                    try
                    {
                        // LicensingService is set by RequestFloatingLicense; without it, nothing
                        // is released.
                        if (LicensingService == null || CurrentLicense == null)
                            return;

                        Serilog.Log.Information(Constants.RELEASINGFLOATINGLICENSE);
                        await LicensingService.ReleaseFloatingLicenseAsync(LicenseKey);
                    }
                    catch (Exception e)
                    {
                        Serilog.Log.Fatal(FileHelper.bfw(e.ToString()));
                    }

                    break;
                case FloatingLicense.Heartbeat:
                {
                    var status = await comms.cmp();
                    switch (status)
                    {
                        case LicenseReleaseStatus.Success:
                            Serilog.Log.Information(Constants.LICENSERELEASECONFIGURATION);

                            if (notify)
                                Logging.RaiseNotifyUser(Constants.LICENSERELEASECONFIGURATION, false);
                            break;
                        case LicenseReleaseStatus.Invalid:
                            Serilog.Log.Warning(Constants.EXPERIENCEISSUSES);
                            FileService.cro(_token);
                            break;
                        default:
                            CurrentLicense = null;
                            RaiseLicenseLost(Constants.EXPERIENCEISSUSES);

                            if (status == LicenseReleaseStatus.Timeout)
                                FileService.cro(_token);
                            break;
                    }

                    break;
                }
            }
        }
        catch (Exception e)
        {
            Serilog.Log.Fatal(FileHelper.bfw(e.ToString()));
        }
    }

    #endregion

    /// <summary>
    /// Priority is the license file, then the floating file, then online activation. In the
    /// floating case, a server prefix on the first line picks ConnectLicenseServer over
    /// RequestFloatingLicense. Activation from the activation file is tried only when validation
    /// found no license and no key is known. The license type file is written afterwards on each of
    /// these paths, and a write failure is only logged.
    /// </summary>
    internal static async Task InitializeLicense()
    {
        if (File.Exists(_licenseFile))
        {
            await ValidateLicenseFile(_licenseFile);
        }
        else if (File.Exists(_floatingFile))
        {
            var lines = await File.ReadAllLinesAsync(_floatingFile);
            if (lines[0].StartsWith(Constants.SERVERLICENSEPREFIX))
                await ConnectLicenseServer();
            else
                await RequestFloatingLicense();
        }
        else
        {
            await ValidateActivation();

            if (CurrentLicense == null && string.IsNullOrEmpty(LicenseKey) && File.Exists(_activationFile))
                await ActivateLicense(await File.ReadAllTextAsync(_activationFile));
        }

        try
        {
            await File.WriteAllTextAsync(Paths.Data + Constants.LICENSETYPEFILE, GetLicenseType());
        }
        catch (Exception e)
        {
            Serilog.Log.Error(Constants.LICENSETYPEWRITEERROR);
            Serilog.Log.Error(Utils.bgv(e).ToString());
        }
    }

    /// <summary>
    /// The service object is created once and kept, and its release and heartbeat handlers are
    /// attached only at creation, so repeat calls add no duplicate handlers. Outside desktop mode
    /// its client id gets a suffix. On success the token, license and key are stored, the mode
    /// becomes Primary and LicenseAcquired fires; on failure these fields keep their old values.
    /// </summary>
    private static async Task RequestFloatingLicense()
    {
        var key = await File.ReadAllTextAsync(_floatingFile);

        if (LicensingService == null)
        {
            LicensingService = CreateLicensing();
            if (AppMode != ApplicationMode.Desktop)
                ((BabelServiceConfiguration)LicensingService.Configuration).ClientId += Constants.CLIENTIDSUFFIX;
            LicensingService.LicenseReleased += OnLicenseReleased;
            LicensingService.HeartbeatCompleted += OnHeartbeatCompleted;
        }

        Serilog.Log.Debug(Constants.REQUESTINGFLOATINGLICENSE);
        try
        {
            var license = await LicensingService.RequestFloatingLicenseAsync(key, typeof(Session), null);

            Serilog.Log.Debug(Constants.FLOATINGCLIENTCOUNT, license.ActiveClientCount, license.MaxClientCount);

            FloatingToken = license.LicenseToken;
            // The token value itself is masked in the log.
            Serilog.Log.Debug(Constants.FLOATINGTOKEN, "***");
            Serilog.Log.Debug(Constants.FLOATINGTOKENEXPIRY, license.TokenExpireDate.ToLongTimeString(),
                license.HeartbeatInterval);

            CurrentLicense = license.License;
            LicenseKey = key;
            LicenseMode = FloatingLicense.Primary;
            RaiseLicenseAcquired();
        }
        catch (RpcException e)
        {
            Serilog.Log.Error(Constants.ALLOCATIONERROR);
            Serilog.Log.Error(FileHelper.bfw(e.ToString()));
            Serilog.Log.Error(FileHelper.bfw(e.Status.ToString()));
            Serilog.Log.Error(e.Status.Detail);
            // Two known detail texts lead to user notifications; other RPC errors are only logged.
            if (e.Status.Detail.Contains(Constants.NOSEATSAVAILABLE))
                Logging.RaiseNotifyUser(Constants.ALLSEATSINUSE, false);

            if (e.Status.Detail.Contains(Constants.LICENSENOTRECOGNIZED))
                Logging.RaiseNotifyUser(Constants.INVALIDLICENSE, false);
        }
        catch (Exception e)
        {
            Serilog.Log.Fatal(FileHelper.bfw(e.ToString()));
        }
    }

    /// <summary>
    /// Checks the file's signature against the public key constant, registering the file provider
    /// under typeof(Session), the same type ValidateAsync is then called with. Used for both the
    /// license file and the server token file. On failure CurrentLicense becomes null. When
    /// BasicFunctions.ng matches the message against the signing-key mismatch text, FileService.cro
    /// is called on that file.
    /// </summary>
    private static async Task ValidateLicenseFile(string licenseFilePath)
    {
        var licenseProvider = new BabelFileLicenseProvider
        {
            SignatureProvider = RSASignature.FromKeys(Constants.LICENSEPUBLICKEY),
            LicenseFilePath = licenseFilePath
        };
        BabelLicenseManager.RegisterLicenseProvider(typeof(Session), licenseProvider);

        try
        {
            CurrentLicense = await BabelLicenseManager.ValidateAsync(typeof(Session));
        }
        catch (Exception e)
        {
            Serilog.Log.Fatal(Constants.LICENSEFILEINVALID, e.Message);
            if (BasicFunctions.ng(e.Message, Constants.SIGNINGKEYMISMATCH)) FileService.cro(licenseFilePath);

            CurrentLicense = null;
        }
    }

    #region LicenseStuff

    /// <summary>
    /// With no stored user key, the session simply has no license. On success the license and its
    /// key are stored. A validation failure notifies the user and deactivates that key online.
    /// </summary>
    private static async Task ValidateActivation()
    {
        var licensing = CreateLicensing();
        var revocationPolicy = new GaeaLicenseProvider(licensing)
        {
            LicenseRefreshInterval = TimeSpan.FromDays(Defaults.AutoRefresh)
        };

        BabelLicenseManager.RegisterLicenseProvider(typeof(Session), revocationPolicy);

        if (revocationPolicy.UserKey == null)
        {
            CurrentLicense = null;
            return;
        }

        try
        {
            var license = await BabelLicenseManager.ValidateAsync(typeof(Session));
            CurrentLicense = license;
            LicenseKey = license.LicenseKey;
        }
        catch (Exception e)
        {
            Serilog.Log.Fatal(Constants.LICENSEVALIDATIONFAILED, e.Message);

            Logging.RaiseNotifyUser(Constants.INVALIDLICENSE,
                false);

            await licensing.DeactivateLicenseAsync(revocationPolicy.UserKey);
        }
    }

    #endregion LicenseStuff

    #region HeartbeatStuff

    /// <summary>
    /// Raised by the licensing service on heartbeat timeout and forwarded as LicenseLost, so
    /// listeners react as they do to any lost license.
    /// </summary>
    private static void OnLicenseReleased(object sender, LicenseReleasedEventArgs e)
    {
        Serilog.Log.Information("Floating license has been released due to server heartbeat timeout");
        RaiseLicenseLost("Floating license has been released due to server heartbeat timeout");
    }

    #endregion HeartbeatStuff

    /// <summary>
    /// The floating file gives the key on its first line and, when a second line exists, the server
    /// address, which is stored in the options; other line counts leave LicenseKey unchanged. A
    /// stored token is tried first, then a new token is requested from the server. Success sets
    /// Heartbeat mode, raises LicenseAcquired and starts the heartbeat timer once. Failure notifies
    /// the user, sets mode None and stops the timer.
    /// </summary>
    private static async Task ConnectLicenseServer()
    {
        if (File.Exists(_floatingFile))
        {
            var data = await File.ReadAllLinesAsync(_floatingFile);

            switch (data.Length)
            {
                case 1:
                    LicenseKey = data[0];
                    break;
                case 2:
                    LicenseKey = data[0];
                    Q.Options.Locations.LicenseServer = data[1];
                    break;
            }

            if (string.IsNullOrEmpty(LicenseKey))
                return;

            try
            {
                // The parser returns a host and an optional port; port 80 is used when none is
                // given.
                var (serviceAddress, servicePort) = AddressParser.bfv(Q.Options.Locations.LicenseServer);

                if (string.IsNullOrEmpty(serviceAddress))
                    throw new Exception(
                        "Unable to determine network license server address - check settings in Gaea.config");

                // comms is built once with the first key and address, and later calls reuse it.
                comms ??= new ServerComms(LicenseKey, serviceAddress, servicePort ?? 80);
                // Removing and then adding keeps exactly one subscription across repeated calls.
                comms.LicenseStatus -= OnLicenseStatus;
                comms.LicenseStatus += OnLicenseStatus;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(FileHelper.bfw(e.ToString()));
                Logging.RaiseNotifyUser(Constants.LICENSESERVERUNREACHABLE, false);
            }
        }

        if (string.IsNullOrEmpty(LicenseKey))
            return;

        if (File.Exists(_token))
        {
            RaiseLicenseStatusUpdated(Constants.SEEKINGTOKENFILE);
            Serilog.Log.Information(Constants.SEEKINGTOKENFILE);
            // A rejected token has FileService.cro called on it, and the status is reported either
            // way.
            await ValidateLicenseFile(_token);

            if (CurrentLicense != null)
            {
                RaiseLicenseStatusUpdated(Constants.TOKENACCEPTED);
                Serilog.Log.Information(Constants.TOKENACCEPTED);
                if (!isAnnounced)
                {
                    await comms.cmo();
                    isAnnounced = true;
                }
            }
            else
            {
                FileService.cro(_token);
                RaiseLicenseStatusUpdated(Constants.TOKENREJECTED);
                Serilog.Log.Information(Constants.TOKENREJECTED);
            }
        }

        if (CurrentLicense == null)
        {
            RaiseLicenseStatusUpdated("No license has been acquired");
            Serilog.Log.Information("No license has been acquired");

            // comms.cmm returns token text; a non-null result is saved to the token file and
            // validated like a stored token.
            var token = await comms.cmm();
            if (token != null)
            {
                await File.WriteAllTextAsync(_token, token);
                await ValidateLicenseFile(_token);
            }
        }

        if (CurrentLicense == null)
        {
            Logging.RaiseNotifyUser(Constants.LICENCENOTACQUIRED, false);
            LicenseMode = FloatingLicense.None;
            heartbeat?.Stop();
            return;
        }

        LicenseMode = FloatingLicense.Heartbeat;
        RaiseLicenseAcquired();

        if (heartbeat == null)
        {
            // The interval is Q.Options.Heartbeat in minutes, so 5 fires OnHeartbeat every five
            // minutes; a timer is created only when none exists yet.
            heartbeat = new System.Timers.Timer(TimeSpan.FromMinutes(Q.Options.Heartbeat));
            heartbeat.Elapsed += OnHeartbeat;
            heartbeat.Start();
            Serilog.Log.Information(Constants.HEARTBEATSTARTED);
        }
    }

    /// <summary>
    /// Passes status text from the server connection on to LicenseStatusUpdated subscribers.
    /// </summary>
    private static void OnLicenseStatus(string text)
    {
        RaiseLicenseStatusUpdated(text);
    }
}
