/*
 * Keeps the process-wide state of the loaded project in static members: node cache clusters,
 * thumbprint byte buffers, selection and build settings, session events, project open and save,
 * and license activation. Caches live in five dictionaries keyed by node id, and each holds a
 * CacheCollection keyed by port name. CreateCache fills them, the Find methods read them, and the
 * stale, purge, offload and dispose methods empty them, several ending in a garbage collection.
 * Opening a project replaces the project field, then RebuildNodeGraph migrates each node and
 * restores its connections. The license methods register a license provider for this type before
 * calling the licensing library, and record the outcome in License.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Babel.Licensing;
using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.Client.Web;
using Humanizer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

internal static partial class ProjectSession
{
    /// <summary>
    /// Byte buffers keyed by node thumbprint
    /// </summary>
    private static Dictionary<Guid, PoolArray<byte>> CacheBytes = new();

    /// <summary>
    /// Contains terrain snapshot caches, where the key is the Node Id, Port is the port name, and the item is the map
    /// </summary>
    private static Dictionary<int, CacheCollection> CachePrimary = new();
    /// <summary>
    /// Contains terrain snapshot caches, where the key is the Node Id, Port is the port name, and the item is the map
    /// </summary>
    private static Dictionary<int, CacheCollection> CacheBake = new();
    /// <summary>
    /// Contains terrain snapshot caches, where the key is the Node Id, Port is the port name, and the item is the map
    /// </summary>
    private static Dictionary<int, CacheCollection> CacheMixed = new();
    /// <summary>
    /// Contains temporary terrain snapshot caches
    /// </summary>
    private static Dictionary<int, CacheCollection> CacheTemporary = new();
    /// <summary>
    /// Contains terrain snapshot caches, where the key is the Node Id, Port is the port name, and the item is the map
    /// </summary>
    private static Dictionary<int, CacheCollection> CacheHQ = new();

    /// <summary>
    /// Kept track so we know when to do a cleanup later
    /// </summary>
    private static DateTime DataCacheChecked = DateTime.Now;

    /// <summary>
    /// Mode the application starts in. GetClusterPath treats Worker mode specially and sends every
    /// cluster to one job folder.
    /// </summary>
    private static ApplicationMode appMode = ApplicationMode.Editor;

    /// <summary>
    /// The id of the running process
    /// </summary>
    internal static int processId = System.Diagnostics.Process.GetCurrentProcess().Id;

    /// <summary>
    /// The project loaded. Contains the graph of connected nodes, all profiles, and more.
    /// </summary>
    internal static Project project = new();

    /// <summary>
    /// Backing fields for the session properties further down. Each property reads and writes its
    /// field directly and raises no change event.
    /// </summary>
    private static bool isReady;
    private static CurrentPortion portion = CurrentPortion.Start;
    private static bool isPreviewing;
    private static Node selectedNode;
    private static Node secondaryNode;
    /// <summary>
    /// Zero means no node is locked. ActiveNode and ResetProjectState rely on zero as the unlocked
    /// value.
    /// </summary>
    private static int lockedNodeId;
    /// <summary>
    /// IsPurgeable keeps the caches of the node whose id matches this value.
    /// </summary>
    private static int focusedNodeId;
    private static DalsaTec.Gaea.Engine.ExecutionContext executionContext = DalsaTec.Gaea.Engine.ExecutionContext.Unknown;
    private static bool isRendering;
    /// <summary>
    /// Default worker thread count, read from a numeric lookup rather than derived from the
    /// machine.
    /// </summary>
    private static int threadCount = ResourceArrays.GetInt32(11);
    internal static Resolution defaultResolution = new(ResourceArrays.GetInt32(66));
    private static float progressFraction;
    private static double elapsedSeconds;
    private static double frameTime = ResourceArrays.GetDouble(5);
    private static bool isAutoBuilding = true;
    private static Dictionary<string, object> sessionData = new();
    private static Dictionary<string, bool> sessionFlags = new();
    /// <summary>
    /// Seed drawn once when the type initializes. RandomSeed can overwrite it, and
    /// ResetProjectState leaves it unchanged.
    /// </summary>
    private static int randomSeed = Global.GetRandomSeed();
    private static BuildMode buildMode = BuildMode.Direct;
    private static string projectPath;
    /// <summary>
    /// ResetProjectState clears this dictionary, while GetMetadataValue reads project.Metadata
    /// instead.
    /// </summary>
    internal static Dictionary<string, string> projectMetadata = new();
    private static bool isModified;
    private static DateTime lastSaveTime = DateTime.Now;
    /// <summary>
    /// MinValue marks that no save notification has happened since the last reset. NotifySaved sets
    /// it to the current time.
    /// </summary>
    private static DateTime lastLoadTime = DateTime.MinValue;
    internal static bool isHeadless;
    internal static LoadingMechanism loadingMode = LoadingMechanism.LoadingTerrain;
    private static bool isTransient;
    private static DalsaTec.Gaea.Engine.Services.IO.MigrationReport migrationReport;
    private static FloatingLicense floatingLicenseState = FloatingLicense.None;
    /// <summary>
    /// License locations under the data folder. licenseFilePath holds a signed file that
    /// LoadLicenseAsync prefers, and licenseCachePath holds text that is replayed through
    /// RequestLicenseAsync. floatingLicensePath receives floating tokens, and licenseBackupPath
    /// receives the server query result at shutdown.
    /// </summary>
    internal static string licenseCachePath = Paths.Data + ResourceStrings.LookupString(10696);
    internal static string licenseFilePath = Paths.Data + ResourceStrings.LookupString(10694);
    internal static string floatingLicensePath = Paths.Data + ResourceStrings.LookupString(10737);
    internal static string licenseBackupPath = Paths.Data + ResourceStrings.LookupString(10735);
    private static string cachedToken;
    private static string licenseKey;
    /// <summary>
    /// Incremented on every RequestLicenseAsync call, including its own retries. Once it exceeds
    /// three, the retry path gives up.
    /// </summary>
    private static int activationAttempts;
    private static ILicense license;
    private static System.Timers.Timer refreshTimer;
    private static System.Timers.Timer heartbeatTimer;
    private static ActivationClient activationClient;
    private static bool isRefreshing;
    private static BabelLicensing floatingLicensing;
    private static bool isShuttingDown;

    /// <summary>
    /// Builds the cache location for the current project
    /// </summary>
    /// <returns></returns>
    internal static string BuildCacheKey()
    {
        // Joins the primary cluster folder, a separator string, the project file stem, another
        // string and the project id, and ends with the separator again. PurgeStaleCaches logs the
        // size of this folder.
        return $"{GetClusterPath(CacheClusters.Primary)}{ResourceStrings.LookupString(25057)}{IoHelpers.GetFileStem(ProjectPath)}{ResourceStrings.LookupString(25149)}{project.Id}{ResourceStrings.LookupString(25057)}";
    }

    /// <summary>
    /// Generates the build directory with the specified cluster at the end
    /// </summary>
    /// <param name="cluster"></param>
    /// <returns></returns>
    internal static string GetClusterPath(CacheClusters cluster)
    {
        // Worker processes use one fixed job folder for every cluster, before any preference is
        // read.
        if (AppMode == ApplicationMode.Worker)
        {
            return Paths.NetworkJobs + "/uuid--date/0";
        }

        // Shared cache folder from preferences, used by any cluster whose centralize flag is set.
        var buildDir = PluginRegistry.Preferences.Locations.Cache + ResourceStrings.LookupString(26721);
        switch (cluster)
        {
            // Each of the three clusters has its own centralize flag. When the flag is off, the
            // cluster gets a subfolder of the project's directory named after the enum value; for
            // example, a project in C:\Work with Bakes yields C:\Work\Bakes.
            case CacheClusters.Primary:
                return PluginRegistry.Preferences.Locations.CentralizeCacheFreeze == false
                    ? $@"{ProjectDirectory}\{cluster}"
                    : buildDir;
            case CacheClusters.Bakes:
                return PluginRegistry.Preferences.Locations.CentralizeCacheBake == false
                    ? $@"{ProjectDirectory}\{cluster}"
                    : buildDir;
            case CacheClusters.HQ:
                return PluginRegistry.Preferences.Locations.CentralizeCacheHD == false
                    ? $@"{ProjectDirectory}\{cluster}"
                    : buildDir;
            // Temporary, Mixed and any other value have no folder and return null, so callers have
            // to check the result before building paths from it.
            default:
                return null;
        }
    }

    /// <summary>
    /// Cache a terrain snapshot
    /// </summary>
    /// <param name="node">The Id of the node</param>
    /// <param name="port">The name of the port</param>
    /// <param name="map">The map</param>
    /// <param name="cluster">The cache cluster to use</param>
    /// <returns></returns>
    internal static Cache CreateCache(int node, string port, Map map, CacheClusters cluster)
    {
        // An unknown node id yields null and nothing is created. The node is needed for its
        // thumbprint.
        NodeQueries.NodeMap.TryGetValue(node, out var n);
        if (n == null)
        {
            return null;
        }

        // Missing collection and port entries are created on demand. The first call for a node and
        // port allocates a Cache, and later calls reuse the same object.
        var target = GetClusterDictionary(cluster);
        if (!target.ContainsKey(node))
        {
            target.Add(node, new CacheCollection());
        }

        if (!target[node].ContainsKey(port))
        {
            target[node].Add(port, new Cache());
        }

        var cache = target[node][port];
        // Every field is overwritten, so a reused cache becomes fresh for the node's current
        // thumbprint and holds the new map.
        cache.Thumbprint = n.Thumbprint;
        cache.Data = map;
        cache.Cluster = cluster;
        cache.IsStale = false;
        cache.Node = node;
        cache.Port = port;

        return cache;
    }

    /// <summary>
    /// Get the estimated bytes that is being used.
    /// </summary>
    internal static long GetCacheSize(int nodeId, CacheClusters cluster = CacheClusters.Primary)
    {
        // A node with no collection in the cluster counts as zero bytes.
        if (GetClusterDictionary(cluster).TryGetValue(nodeId, out var collection) == false)
        {
            return 0;
        }

        long bytes = 0;

        foreach (var cache in collection.Values)
        {
            // Offloaded caches and caches without data are skipped. The rest count four bytes per
            // channel value; for example, area 1,048,576 with 4 channels gives 16,777,216 bytes.
            // The cast to long is applied to the area first, so the whole product is computed in
            // long arithmetic.
            if (cache is not { State: CacheState.Offloaded } && cache?.Data != null)
            {
                bytes = bytes + ((long)cache.Data.Resolution.Area * cache.Data.NumberOfChannels * 4);
            }
        }

        return bytes;
    }

    /// <summary>
    /// Calculates the memory usage a cache takes up
    /// </summary>
    /// <param name="runningTotal"></param>
    /// <param name="x"></param>
    /// <returns></returns>
    private static long CalculateMemoryUsage(long runningTotal, Cache x)
    {
        // Adds channels times area to the running total, without the four-byte factor that
        // GetCacheSize uses. A null cache or null data adds zero, and any exception returns the
        // total unchanged.
        try
        {
            var numberOfChannels = x?.Data?.NumberOfChannels ?? 0;
            var area = x?.Data?.Resolution.Area ?? 0;
            return runningTotal + (long)numberOfChannels * area;
        }
        catch
        {
            return runningTotal;
        }
    }

    /// <summary>
    /// Retrieves a cache for a node from a specific cluster
    /// </summary>
    /// <param name="node"></param>
    /// <param name="cluster"></param>
    /// <param name="port"></param>
    /// <returns></returns>
    internal static Cache FindCache(int node, CacheClusters cluster, string port = "Out")
    {
        // Returns null when either the node or the port is missing, and creates no entry, unlike
        // CreateCache.
        var target = GetClusterDictionary(cluster);
        if (target.ContainsKey(node))
        {
            if (target[node].ContainsKey(port))
            {
                return target[node][port];
            }
        }

        return null;
    }

    /// <summary>
    ///  Retrieves the cache for a node from the cluster of the active build
    /// </summary>
    /// <param name="node"></param>
    /// <param name="port"></param>
    /// <returns></returns>
    internal static Cache FindPrimaryCache(int node, string port = "Out")
    {
        // Picks the cluster of the build context that is current at call time, so the same node
        // and port can resolve to different caches during different builds.
        var target = GetClusterDictionary(BuildOrchestrator.CurrentContext.Cluster);
        if (target.ContainsKey(node))
        {
            if (target[node].ContainsKey(port))
            {
                return target[node][port];
            }
        }

        return null;
    }

    /// <summary>
    /// Retrieves a cache collection for a node
    /// </summary>
    /// <param name="node"></param>
    /// <param name="cluster"></param>
    /// <returns></returns>
    internal static CacheCollection GetCacheCollection(int node, CacheClusters cluster)
    {
        // Returns the live collection, so a caller's changes affect the cluster directly. Returns
        // null when the node has none.
        var target = GetClusterDictionary(cluster);
        if (!target.ContainsKey(node))
        {
            return null;
        }

        return target[node];
    }

    /// <summary>
    /// Retrieves a terrain snapshot from the bake cache
    /// </summary>
    /// <param name="node"></param>
    /// <param name="port"></param>
    /// <returns></returns>
    internal static Cache FindOutputCache(int node, string port = "Out")
    {
        // Always reads the Bakes cluster, whatever build is running.
        var target = GetClusterDictionary(CacheClusters.Bakes);
        if (target.ContainsKey(node))
        {
            if (target[node].ContainsKey(port))
            {
                return target[node][port];
            }
        }

        return null;
    }

    /// <summary>
    /// Marks every cache of a node as stale
    /// </summary>
    internal static void MarkNodeCachesStale(int node)
    {
        var arr = GetAllClusters();

        if (arr == null)
        {
            return;
        }

        // Unknown nodes are ignored entirely, including any caches they still have in a cluster.
        if (!NodeQueries.NodeMap.ContainsKey(node))
        {
            return;
        }

        var n = NodeQueries.NodeMap[node];
        // A baked node keeps its state. Every other node goes back to Ready so that it gets
        // rebuilt.
        if (n.StateOverride != StateOverride.Baked)
        {
            n.State = NodeState.Ready;
        }

        // Walks all five clusters and skips null entries inside a collection.
        foreach (var dictionary in arr)
        {
            if (dictionary.Count == 0 || !dictionary.ContainsKey(node))
            {
                continue;
            }

            foreach (var cache in dictionary[node].Values)
            {
                if (cache == null)
                {
                    continue;
                }

                cache.MarkStale(true);
            }
        }
    }

    /// <summary>
    /// Empties a node's collection in one cluster but keeps it registered under the node id, and
    /// first resets its CacheId to the empty Guid. The maps are not disposed here, whereas
    /// ClearNodeCaches disposes them.
    /// </summary>
    internal static void ClearCacheCollection(int node, CacheClusters cluster)
    {
        var target = GetClusterDictionary(cluster);
        if (!target.ContainsKey(node))
        {
            return;
        }

        var cacheCollection = target[node];
        cacheCollection.ResetCacheId();
        cacheCollection.Clear();
    }

    internal static void ResetCacheId(this CacheCollection collection)
    {
        collection.CacheId = Guid.Empty;
    }

    /// <summary>
    /// Decides whether a node's caches may be dropped. The checks run in order, and any one of them
    /// can keep the cache.
    /// </summary>
    internal static bool IsPurgeable(this Node node, Node[] nodes = null)
    {
        // A node whose export still has to cache its output keeps that output.
        if (node.ExportState == ExportState.HasToCache)
        {
            return false;
        }

        // Only Built nodes are candidates; nodes in any other state keep their caches.
        if (node.State != NodeState.Built)
        {
            return false;
        }

        if (node.Purge == Purge.Disabled || node.Metadata.PreventPurge)
        {
            return false;
        }

        // Callers that loop over the graph pass the node array once, so it is not fetched again
        // for each node.
        nodes ??= NodeQueries.NodeArray;
        // A node with an accumulation type is kept whenever any node in the graph uses
        // accumulation, the node itself included.
        if (node.Metadata.AccumulationType.HasValue)
        {
            if (nodes.Any(x => x.Metadata.UsesAccumulation))
            {
                return false;
            }
        }

        if (FocusedNodeId == node.Id)
        {
            return false;
        }

        // A downstream node in the Ready state still has to read this output, so the cache stays.
        // For example, if node 7 feeds node 9 and node 9 is Ready, node 7 is not purgeable.
        if (nodes.Where(otherNode => otherNode.Ins.Any(port => NodeGraphHub.GetConnectedNode(port)?.Id == node.Id)).Any(otherNode => otherNode.State == NodeState.Ready))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Offloads caches that have been idle
    /// </summary>
    internal static void PurgeStaleCaches(CacheClusters cluster = CacheClusters.Primary)
    {
        // While a build is pending, nothing is offloaded and no forced collection runs.
        if (BuildOrchestrator.IsBuildPending)
        {
            return;
        }

        try
        {
            var caches = GetStaleCaches(cluster);
            if (caches != null && caches.Length > 0)
            {
                Log.Information($"{ResourceStrings.LookupString(29422)}{caches.Length}{ResourceStrings.LookupString(29244)}");
                foreach (var cache in caches)
                {
                    try
                    {
                        cache.Offload();
                        // The thumbprint buffer is dropped along with the offloaded cache. The
                        // NodeMap indexer throws for a node that has been removed; the inner catch
                        // logs that and moves on to the next cache.
                        RemoveThumbprintBuffer(NodeQueries.NodeMap[cache.Node].Thumbprint);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"{ResourceStrings.LookupString(29230)}{cache.Node}");
                        Log.Warning(StringExtensions.Sanitize(ex.ToString()));
                    }
                }

                // The cache folder size is logged only when at least one stale cache was found.
                var size = IoHelpers.GetDirectorySize(BuildCacheKey());
                Log.Verbose(ResourceStrings.LookupString(30513) + size.Bytes().Humanize());
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ResourceStrings.LookupString(30554));
            Log.Warning(StringExtensions.Sanitize(ex.ToString()));
        }

        // Runs a forced full collection after every pass that was not skipped, even when nothing
        // was offloaded or an error was caught.
        CollectGarbage(true);
    }

    internal static Cache[] GetStaleCaches(CacheClusters cluster = CacheClusters.Primary)
    {
        var target = GetClusterDictionary(cluster);
        // The threshold is now minus the idle preference in seconds. With a 300-second threshold,
        // a cache last accessed 400 seconds ago qualifies and one accessed 200 seconds ago does
        // not.
        var threshold = DateTime.Now.AddSeconds(-PluginRegistry.Preferences.Cache.NodeIdleThreshold);
        var result = new List<Cache>(ResourceArrays.GetInt32(28));
        foreach (var collection in target.Values)
        {
            // Starts as true, so a collection with no caches passes, although it contributes no
            // entries.
            var stale = true;
            foreach (var cache in collection.Values)
            {
                // A collection is returned whole only when every one of its caches meets all
                // three conditions. The NodeMap indexer throws if a cached node is no longer in
                // the map.
                if (NodeQueries.NodeMap[cache.Node].StateOverride == StateOverride.None
                    && cache.State != CacheState.Offloaded
                    && cache.LastAccess <= threshold)
                {
                    continue;
                }

                stale = false;
                break;
            }

            if (stale)
            {
                result.AddRange(collection.Values);
            }
        }

        return result.ToArray();
    }

    internal static void ReloadCaches()
    {
        // GetAllCaches already limits the list to collections whose caches are all offloaded. This
        // reloads only fully offloaded nodes, and partly offloaded collections stay as they are.
        foreach (var cache in GetAllCaches(CacheClusters.Primary))
        {
            if (cache.State == CacheState.Offloaded)
            {
                cache.Reload();
            }
        }
    }

    internal static Cache[] GetAllCaches(CacheClusters cluster = CacheClusters.Primary)
    {
        var target = GetClusterDictionary(cluster);
        var caches = new List<Cache>(ResourceArrays.GetInt32(7));
        // Keeps only collections in which every cache is offloaded. An empty collection passes All
        // and adds nothing.
        foreach (var collection in target.Values.Where(cc => cc.Values.All(x => x.State == CacheState.Offloaded)))
        {
            caches.AddRange(collection.Values);
        }

        return caches.ToArray();
    }

    /// <summary>
    /// Returns every node marked Enabled, the mark that PurgeUnusedNodes sets, to Original. The
    /// walk covers every node in the graph.
    /// </summary>
    internal static void ClearPurgeFlags(CacheClusters cluster = CacheClusters.Primary)
    {
        foreach (var node in NodeQueries.NodeArray)
        {
            if (node.Purge == Purge.Enabled)
            {
                node.Purge = Purge.Original;
            }
        }
    }

    internal static void PurgeUnusedNodes(CacheClusters cluster = CacheClusters.Primary)
    {
        var nodes = NodeQueries.NodeArray;
        foreach (var node in nodes)
        {
            if (IsPurgeable(node, nodes))
            {
                // Removes the whole collection of each purgeable node from the chosen cluster,
                // then marks the node Purge.Enabled. RemoveNodeCaches runs CollectGarbage after
                // each node, which stays a light pass while the time window since the last full
                // pass is still open.
                RemoveNodeCaches(node.Id, GetClusterDictionary(cluster));
                Log.Debug($"Throttled cache of node {node.Id} - {node.Name}{ResourceStrings.LookupString(16957)}");
                node.Purge = Purge.Enabled;
            }
        }
    }

    internal static void RemoveNodeCaches(int node, Dictionary<int, CacheCollection> target)
    {
        try
        {
            if (target.ContainsKey(node) is false)
            {
                return;
            }

            // Each map is disposed before the entries are dropped. A failing dispose is ignored,
            // so the remaining maps are still disposed.
            foreach (var cache in target[node].Values)
            {
                try
                {
                    if (cache?.Data == null)
                    {
                        continue;
                    }

                    cache.Data.Dispose();
                }
                catch (Exception)
                {
                }
            }

            // The collection is cleared and its key removed, so a later FindCache for this node
            // returns null.
            target[node].Clear();
            target.Remove(node);
        }
        catch (Exception)
        {
        }
        finally
        {
            // The finally block runs CollectGarbage even on the early return for an unknown node.
            CollectGarbage();
        }
    }

    internal static void CollectGarbage(bool force = false)
    {
        // Without force, a call made within the configured number of seconds of the last full
        // pass, or while a build is pending, only trims the pools and runs a default collection.
        // It leaves the timestamp unchanged.
        if (!force &&
            ((DateTime.Now - DataCacheChecked) <= TimeSpan.FromSeconds(ResourceArrays.GetInt32(51)) || BuildOrchestrator.IsBuildPending))
        {
            PoolManager.Trim(MemoryPressure.Normal);
            GC.Collect();
            return;
        }

        PoolManager.Trim(MemoryPressure.Normal);
        // The full pass compacts the large object heap once, then runs a blocking, compacting
        // collection of all generations. Recording the time restarts the throttle window.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
        DataCacheChecked = DateTime.Now;
    }

    internal static void ClearNodeCaches(int node)
    {
        var arr = GetAllClusters();
        try
        {
            foreach (var dictionary in arr)
            {
                if (!dictionary.ContainsKey(node))
                {
                    continue;
                }

                // Iterates over a copy of the entries, so the collection can be cleared afterwards
                // without changing the sequence being read.
                var caches = dictionary[node].ToArray();
                foreach (var cache in caches)
                {
                    try
                    {
                        if (cache.Value?.Data == null)
                        {
                            continue;
                        }

                        cache.Value.Data.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }

                // The node's collection is emptied but stays in the cluster, unlike
                // RemoveNodeCaches, which removes the key.
                dictionary[node].Clear();
            }
        }
        catch (Exception)
        {
        }

        // Reached after success or after a swallowed exception. An exception in one cluster skips
        // the clusters that follow it.
        CollectGarbage();
    }

    internal static void DisposeCaches(params Dictionary<int, CacheCollection>[] target)
    {
        try
        {
            // A null or empty argument list means all five clusters, so calling DisposeCaches()
            // with no arguments disposes everything.
            target = target is not null && target.Any()
                ? target
                : GetAllClusters();

            foreach (var dictionary in target)
            {
                foreach (var cache in dictionary)
                {
                    try
                    {
                        foreach (var cache2 in cache.Value.Values)
                        {
                            if (cache2?.Data == null)
                            {
                                continue;
                            }

                            cache2.Data.Dispose();
                        }
                    }
                    catch (NullReferenceException)
                    {
                    }
                }

                // Each cluster dictionary is cleared after its maps are disposed. Only
                // NullReferenceException is swallowed; any other exception leaves the method
                // before GC.Collect runs.
                dictionary.Clear();
            }
        }
        catch (NullReferenceException)
        {
        }

        GC.Collect();
    }

    /// <summary>
    /// This method removes the caches in the dictionaries, in the case of a hard exit
    /// </summary>
    internal static void ClearAllCaches(params Dictionary<int, CacheCollection>[] target)
    {
        try
        {
            // Uses the same argument rule as DisposeCaches, but no map is disposed; the
            // dictionaries are only emptied.
            target = target is not null && target.Any()
                ? target
                : GetAllClusters();

            foreach (var dictionary in target)
            {
                dictionary.Clear();
            }
        }
        catch (Exception ex)
        {
            ExceptionFormatter.Format(ex, "ExitItem Cache Purge");
        }

        // Trims the pools aggressively, then collects generations 0 and 1 only.
        PoolManager.Trim(MemoryPressure.Aggressive);
        GC.Collect(1);
    }

    /// <summary>
    /// Set node states based on the thumbprint of their output cache.
    /// </summary>
    internal static void RefreshNodeStates()
    {
        foreach (var node in NodeQueries.NodeMap.Values)
        {
            // Nodes with any state override keep their state.
            if (node.StateOverride != StateOverride.None)
            {
                continue;
            }

            // Only the Out port is compared. Nodes without an output cache are left alone.
            var cache = NodeGraphHub.GetCache(node, "Out");

            if (cache == null)
            {
                continue;
            }

            // A thumbprint mismatch marks the output cache stale and leaves the node's state as it
            // was. A match marks the node Built.
            if (cache.Thumbprint != node.Thumbprint)
            {
                cache.MarkStale(true);
            }
            else
            {
                node.State = NodeState.Built;
            }
        }

        CollectGarbage();
    }

    internal static Dictionary<int, CacheCollection>[] GetAllClusters()
    {
        // The order is fixed as Primary, Bakes, HQ, Mixed, Temporary. The array is new on each
        // call, but the dictionaries inside it are the shared ones.
        return new[] { CachePrimary, CacheBake, CacheHQ, CacheMixed, CacheTemporary };
    }

    internal static Dictionary<int, CacheCollection> GetClusterDictionary(
        CacheClusters cluster = CacheClusters.Primary)
    {
        switch (cluster)
        {
            case CacheClusters.Primary:
                return CachePrimary;
            case CacheClusters.Bakes:
                return CacheBake;
            case CacheClusters.HQ:
                return CacheHQ;
            case CacheClusters.Temporary:
                return CacheTemporary;
            case CacheClusters.Mixed:
                return CacheMixed;
            default:
                // Any value outside the five known clusters throws.
                throw new ArgumentOutOfRangeException(nameof(cluster), cluster, null);
        }
    }

    internal static void StoreThumbprintBuffer(Guid key, PoolArray<byte> bytes)
    {
        // Adds or replaces, so storing the same key twice keeps the second buffer.
        if (!CacheBytes.TryAdd(key, bytes))
        {
            CacheBytes[key] = bytes;
        }
    }

    internal static PoolArray<byte> GetThumbprintBuffer(Guid key)
    {
        // A missing key gives the default value of PoolArray<byte>.
        return CacheBytes.GetValueOrDefault(key);
    }

    internal static void RemoveThumbprintBuffer(Guid key)
    {
        if (CacheBytes.ContainsKey(key))
            CacheBytes.Remove(key);
    }

    internal static void ClearThumbprintBuffers()
    {
        CacheBytes.Clear();
    }

    internal static void PruneThumbprintBuffers()
    {
        // Keeps only buffers whose key is the thumbprint of a node still in the graph. The keys
        // are copied first because entries are removed during the loop.
        var ids = NodeQueries.NodeMap.Values.Select(x => x.Thumbprint).ToArray();
        foreach (var id in CacheBytes.Keys.ToArray())
        {
            if (ids.Contains(id))
            {
                continue;
            }

            CacheBytes.Remove(id);
        }
    }

    /// <summary>
    /// The mode the application will operate in
    /// </summary>
    public static ApplicationMode AppMode
    {
        get => appMode;
        set => appMode = value;
    }

    internal static bool IsReady
    {
        get => isReady;
        set => isReady = value;
    }

    /// <summary>
    /// Null when there is no current asset.
    /// </summary>
    internal static Terrain Terrain => project?.CurrentAsset?.Terrain;

    /// <summary>
    /// This getter and the viewport getter return a new empty object when the chain is missing.
    /// Writes to that object are not stored in the project.
    /// </summary>
    internal static TerrainState CurrentTerrainState => project?.CurrentTerrain?.State ?? new TerrainState();

    internal static Viewport CurrentViewport => project?.CurrentTerrain?.State?.Viewport ?? new Viewport();

    internal static List<Region> TerrainRegions => Terrain?.Regions;

    internal static CurrentPortion Portion
    {
        get => portion;
        set => portion = value;
    }

    internal static bool IsPreviewing
    {
        get => isPreviewing;
        set => isPreviewing = value;
    }

    internal static BuildDefinition CurrentBuildDefinition => project?.CurrentTerrain?.BuildDefinition;

    internal static Node SelectedNode
    {
        get => selectedNode;
        set => selectedNode = value;
    }

    internal static Node SecondaryNode
    {
        get => secondaryNode;
        set => secondaryNode = value;
    }

    internal static int LockedNodeId
    {
        get => lockedNodeId;
        set => lockedNodeId = value;
    }

    /// <summary>
    /// A non-zero locked id takes precedence over the selection. The NodeMap indexer throws if that
    /// id is no longer in the graph.
    /// </summary>
    internal static Node ActiveNode => LockedNodeId != 0 ? NodeQueries.NodeMap[LockedNodeId] : SelectedNode;

    internal static int FocusedNodeId
    {
        get => focusedNodeId;
        set => focusedNodeId = value;
    }

    internal static DalsaTec.Gaea.Engine.ExecutionContext CurrentExecutionContext
    {
        get => executionContext;
        set => executionContext = value;
    }

    internal static bool IsRendering
    {
        get => isRendering;
        set => isRendering = value;
    }

    /// <summary>
    /// Raised by SuspendRendering/ResumeRendering around non-render work that must pause the
    /// progressive renderer.
    /// </summary>
    internal static event Action SuspendRenderer;

    internal static event Action ResumeRenderer;

    /// <summary>
    /// Handlers run synchronously on the caller's thread. With no subscribers, nothing happens.
    /// </summary>
    internal static void SuspendRendering() => SuspendRenderer?.Invoke();

    internal static void ResumeRendering() => ResumeRenderer?.Invoke();

    internal static int ThreadCount
    {
        get => threadCount;
        set => threadCount = value;
    }

    /// <summary>
    /// Integer division of the idle threshold by a looked-up divisor, so any remainder is dropped.
    /// </summary>
    internal static int CacheIdleInterval => PluginRegistry.Preferences.Cache.NodeIdleThreshold / ResourceArrays.GetInt32(34);

    internal static Resolution PreviewResolution => GeneralExtensions.ToResolution(CurrentTerrainState.PreviewResolution);

    /// <summary>
    /// Throws when there is no current build definition, because Sizing is read without a null
    /// check.
    /// </summary>
    internal static Resolution SizingResolution => GeneralExtensions.ToResolution(CurrentBuildDefinition.Sizing.Resolution);

    internal static string TotalBuildTime
    {
        get
        {
            // BuildTime values are summed as milliseconds; for example, 3,723,456 gives
            // 01:02:03.456. The hh field shows only the hours component, so whole days do not
            // appear in the text.
            var sum = NodeQueries.NodeArray.Sum(x => x.BuildTime);
            var elapsed = TimeSpan.FromMilliseconds(sum);
            return elapsed.ToString(@"hh\:mm\:ss\.fff");
        }
    }

    internal static float ProgressFraction
    {
        get => progressFraction;
        set => progressFraction = value;
    }

    internal static double ElapsedSeconds
    {
        get => elapsedSeconds;
        set => elapsedSeconds = value;
    }

    internal static double FrameTime
    {
        get => frameTime;
        set => frameTime = value;
    }

    internal static bool IsAutoBuilding
    {
        get => isAutoBuilding;
        set => isAutoBuilding = value;
    }

    /// <summary>
    /// The public setters allow replacing the dictionaries. ResetProjectState clears whichever
    /// instance is current at that moment.
    /// </summary>
    public static Dictionary<string, object> SessionData
    {
        get => sessionData;
        set => sessionData = value;
    }

    public static Dictionary<string, bool> SessionFlags
    {
        get => sessionFlags;
        set => sessionFlags = value;
    }

    public static int RandomSeed
    {
        get => randomSeed;
        set => randomSeed = value;
    }

    /// <summary>
    /// Setter for the current execution context
    /// </summary>
    /// <param name="context"></param>
    internal static void SetExecutionContext(DalsaTec.Gaea.Engine.ExecutionContext context)
    {
        CurrentExecutionContext = context;
    }

    /// <summary>
    /// Setter for the current execution context back to the default of Unknown
    /// </summary>
    internal static void ResetExecutionContext()
    {
        CurrentExecutionContext = DalsaTec.Gaea.Engine.ExecutionContext.Unknown;
    }

    /// <summary>
    /// Sets the preview resolution
    /// </summary>
    /// <param name="resolution"></param>
    internal static void SetPreviewResolution(int resolution)
    {
        // Writes into the current terrain state, then notifies listeners with the requested value,
        // with no clamping.
        CurrentTerrainState.PreviewResolution = resolution;

        RaisePreviewResolutionChanged(resolution);
    }

    /// <summary>
    /// Sets the build resolution
    /// </summary>
    /// <param name="resolution"></param>
    internal static void SetSizingResolution(int resolution)
    {
        // The stored resolution is clamped to the maximum, and listeners receive the stored value.
        CurrentBuildDefinition.Sizing.Resolution = Math.Min(resolution, GetMaxResolution());

        // For example, with a maximum of 8192, a request for 16384 stores 8192 and raises the
        // event with 8192.
        RaiseSizingResolutionChanged(CurrentBuildDefinition.Sizing.Resolution);
    }

    internal static bool IsNonInteractiveBuild()
    {
        // Returns false only for the Size and Scale build types; every other type counts as
        // non-interactive.
        var buildType = CurrentBuildDefinition.Mode.Type;
        return buildType is BuildType.Size or BuildType.Scale
            ? false
            : true;
    }

    public static void RequestReload()
    {
        OnReloadRequested();
    }

    public static void RequestRefresh()
    {
        OnRefreshRequested();
    }

    /// <summary>
    /// Consolidates the getting of project level metadata
    /// </summary>
    /// <param name="key"></param>
    /// <param name="default"></param>
    /// <returns></returns>
    public static string GetMetadataValue(string key, string @default = "")
    {
        // Reads the project's own metadata, not the projectMetadata field. A missing key returns
        // the default argument.
        if (!project.Metadata.ContainsKey(key))
        {
            return @default;
        }

        return project.Metadata[key];
    }

    public static event ModifiedChangedHandler ModifiedChanged;

    private static void OnModifiedChanged()
    {
        // Listeners receive the flag as it stands after the change.
        ModifiedChanged?.Invoke(IsModified);
    }

    internal static event SaveCompletedHandler SaveCompleted;

    private static void OnSaveCompleted(SaveMode mode, string path = "", string note = "")
    {
        SaveCompleted?.Invoke(mode, path, note);
    }

    internal static event SaveStateHandler SaveStateChanged;

    private static void OnSaveStateChanged(SaveMode mode)
    {
        SaveStateChanged?.Invoke(mode);
    }

    internal static event StatusMessageHandler StatusMessage;

    private static void OnStatusMessage(string message)
    {
        StatusMessage?.Invoke(message);
    }

    internal static event ErrorMessageHandler ErrorRaised;

    private static void OnErrorRaised(string message)
    {
        ErrorRaised?.Invoke(message);
    }

    internal static event KeyValueHandler KeyValueChanged;

    internal static void RaiseKeyValueChanged(string key, string value)
    {
        KeyValueChanged?.Invoke(key, value);
    }

    internal static event ProjectClosingHandler ProjectClosing;

    private static void OnProjectClosing()
    {
        // Both project lifecycle events pass null as the sender.
        ProjectClosing?.Invoke(null);
    }

    internal static event ProjectOpenedHandler ProjectOpened;

    private static void OnProjectOpened()
    {
        ProjectOpened?.Invoke(null);
    }

    /// <summary>
    /// Called when the preview resolution for nodes changes
    /// </summary>
    internal static event ResolutionChangedHandler PreviewResolutionChanged;

    /// <summary>
    /// Called when the build resolution is changed
    /// </summary>
    internal static event ResolutionChangedHandler SizingResolutionChanged;

    internal static void RaisePreviewResolutionChanged(int resolution)
    {
        PreviewResolutionChanged?.Invoke(resolution);
    }

    internal static void RaiseSizingResolutionChanged(int resolution)
    {
        SizingResolutionChanged?.Invoke(resolution);
    }

    internal static event LicenseMessageHandler LicenseMessage;

    private static void OnLicenseMessage(string message)
    {
        LicenseMessage?.Invoke(message);
    }

    public static event LogMessageHandler LogMessage;

    internal static void RaiseLogMessage(string message)
    {
        // Logs before notifying subscribers, so the message is logged even when no one listens.
        Log.Verbose(ResourceStrings.LookupString(17605) + message);
        LogMessage?.Invoke(message);
    }

    internal static event StartedHandler Started;

    private static void OnStarted()
    {
        Started?.Invoke();
    }

    public static BuildMode CurrentBuildMode
    {
        get => buildMode;
        set => buildMode = value;
    }

    public static event ReloadHandler ReloadRequested;

    private static void OnReloadRequested()
    {
        ReloadRequested?.Invoke();
    }

    public static event RefreshHandler RefreshRequested;

    private static void OnRefreshRequested()
    {
        RefreshRequested?.Invoke();
    }

    public static event ReadyHandler Ready;

    public static void RaiseReady()
    {
        Ready?.Invoke();
    }

    public static event NodeUpdatedHandler NodeUpdated;

    public static void RaiseNodeUpdated(Node node)
    {
        NodeUpdated?.Invoke(node);
    }

    /// <summary>
    /// Tells us where the project is located.
    /// </summary>
    internal static string ProjectPath
    {
        get => projectPath;
        set => projectPath = value;
    }

    /// <summary>
    /// Derived from ProjectPath on each read. Path.GetDirectoryName returns null for a null path.
    /// </summary>
    internal static string ProjectDirectory => Path.GetDirectoryName(ProjectPath);

    internal static bool IsModified
    {
        get => isModified;
        set => isModified = value;
    }

    internal static DateTime LastSaveTime
    {
        get => lastSaveTime;
        set => lastSaveTime = value;
    }

    internal static DateTime LastLoadTime
    {
        get => lastLoadTime;
        set => lastLoadTime = value;
    }

    public static bool IsTransient
    {
        get => isTransient;
        set => isTransient = value;
    }

    /// <summary>
    /// Holds migration report information after opening.
    /// </summary>
    public static DalsaTec.Gaea.Engine.Services.IO.MigrationReport LastMigrationReport
    {
        get => migrationReport;
        set => migrationReport = value;
    }

    public static void MarkModified()
    {
        // Sets the flag and raises ModifiedChanged together. Assigning IsModified directly, as
        // ResetProjectState does, raises no event.
        IsModified = true;
        OnModifiedChanged();
    }

    public static void MarkUnmodified()
    {
        IsModified = false;
        OnModifiedChanged();
    }

    /// <summary>
    /// Clears the project as if starting a new session
    /// </summary>
    internal static void NewProject()
    {
        Log.Information(ResourceStrings.LookupString(17437));
        // Listeners hear ProjectClosing before anything is torn down and ProjectOpened after the
        // reset, so the opened event sees the fresh empty project.
        OnProjectClosing();
        project = new Project();
        ResetProjectState();
        OnProjectOpened();
    }

    /// <summary>
    /// Clears all nodes, caches, and all data as if starting a new session
    /// </summary>
    internal static void ResetProjectState()
    {
        // Requires the current project to have a current terrain. This reset runs on the project
        // in place at entry, which is replaced again further down.
        project.CurrentTerrain.State = new TerrainState();
        LastSaveTime = DateTime.Now;
        LastLoadTime = DateTime.MinValue;
        projectMetadata.Clear();
        LastMigrationReport = null;
        SessionFlags.Clear();
        SessionData.Clear();
        SelectedNode = null;
        SecondaryNode = null;
        // Undo history, selection and lock are cleared together with the caches, so nothing still
        // points into the old graph.
        UndoManager.UndoList.Clear();
        NodeGraphHub.RaiseNodeSelected(null);
        // ProjectPath goes back to a looked-up default string rather than to null.
        ProjectPath = ResourceStrings.LookupString(17415);
        project = new Project();
        LockedNodeId = 0;
        FocusedNodeId = 0;
        BuildOrchestrator.currentBucket = null;
        // An empty array makes ClearAllCaches empty all five clusters without disposing maps. The
        // CacheBake.Clear at the end repeats this for the Bakes cluster.
        ClearAllCaches(Array.Empty<Dictionary<int, CacheCollection>>());
        ClearThumbprintBuffers();
        // Set directly, so no ModifiedChanged event is raised.
        IsModified = false;
        CacheBake.Clear();
    }

    /// <summary>
    /// Opens a project from a file, or from its content
    /// </summary>
    /// <param name="path"></param>
    /// <param name="isContent"></param>
    internal static void OpenProject(string path, bool isContent = false)
    {
        // Text that contains a line break is treated as project content and is not logged. Paths
        // that contain a certain looked-up string are also kept out of the log.
        if (!path.Contains(Environment.NewLine))
        {
            if (!path.Contains(ResourceStrings.LookupString(17443)))
            {
                Log.Information(ResourceStrings.LookupString(17493) + ExceptionFormatter.Format(path, ResourceArrays.GetInt32(58)));
            }
        }

        try
        {
            // The graph tabs of the current project are cleared before any check, so a load that
            // fails later still leaves them cleared. If there is no current asset, this throws and
            // the outer catch reports it.
            Terrain.GraphTabs.Clear();
            BuildOrchestrator.currentBucket = null;
            Portion = CurrentPortion.Start;
            if (!IsTransient)
            {
                // Transient loads send no status message and do not change ProjectPath.
                OnStatusMessage(path);
            }

            // Failures are reported through KeyValueChanged, with the path as key and a looked-up
            // message as value. The current project is kept.
            if (string.IsNullOrEmpty(path))
            {
                RaiseKeyValueChanged(path, ResourceStrings.LookupString(17479));
                return;
            }

            // The existence check applies only to non-transient loads.
            if (!IsTransient && !File.Exists(path))
            {
                RaiseKeyValueChanged(path, ResourceStrings.LookupString(18640));
                return;
            }

            // isContent decides whether path is the JSON text itself or a file to read. A parse
            // failure gives the null fallback instead of an exception.
            var loaded = IoHelpers.LoadJsonOrDefault<Project>(PassThroughText(isContent ? path : File.ReadAllText(path)), null);
            if (loaded == null)
            {
                RaiseKeyValueChanged(path, ResourceStrings.LookupString(19520));
                return;
            }

            try
            {
                // A second metadata key, when present, overrides the first as the version. A null
                // version throws at StartsWith and is only reported, so the load continues.
                loaded.Metadata.TryGetValue(ResourceStrings.LookupString(19882), out var version);
                if (loaded.Metadata.ContainsKey(ResourceStrings.LookupString(19930)))
                {
                    version = loaded.Metadata[ResourceStrings.LookupString(19930)];
                }

                if (version.StartsWith(ResourceStrings.LookupString(19951)))
                {
                    Log.Information(ResourceStrings.LookupString(19732) + version + ResourceStrings.LookupString(19803));
                }
            }
            catch (Exception ex)
            {
                ExceptionFormatter.Format(ex, ResourceStrings.LookupString(19791));
            }

            // Missing collections are replaced with empty ones so that later code can iterate them
            // without null checks.
            loaded.CurrentAsset = loaded.CurrentTerrain;
            loaded.Macros ??= new List<string>();
            loaded.CurrentTerrain.Terrain.Notes ??= new Dictionary<int, Note>();
            loaded.CurrentTerrain.Terrain.Groups ??= new Dictionary<int, Group>();
            loaded.CurrentTerrain.Automation.Variables ??= new Dictionary<string, Variable>();

            // Every referenced macro has to be registered. The first missing one aborts the load
            // before project is replaced.
            foreach (var macro in loaded.Macros)
            {
                if (!PluginRegistry.Macros.ContainsKey(macro))
                {
                    RaiseKeyValueChanged(path, $"{ResourceStrings.LookupString(20159)}{macro}{ResourceStrings.LookupString(19992)}{ResourceStrings.LookupString(20077)}{ResourceStrings.LookupString(20428)}{macro}{ResourceStrings.LookupString(21696)}");
                    return;
                }
            }

            project = loaded;
            if (!IsTransient)
            {
                ProjectPath = path;
            }

            loaded.CurrentTerrain.Automation.Expressions ??= new Dictionary<string, string>();
            // Variables are recast after the new project is in place, and then the node graph is
            // rebuilt.
            VariableStore.Variables.Values.ToList().ForEach(x => x.RecastToType());
            RebuildNodeGraph();
            // On success, the ErrorRaised event fires with the loaded path.
            OnErrorRaised(path);
        }
        catch (Exception ex)
        {
            // Any other failure is logged as fatal and reported through KeyValueChanged with the
            // exception message.
            Log.Fatal(ResourceStrings.LookupString(21731));
            Log.Fatal(StringExtensions.Sanitize(ex.ToString()));
            RaiseKeyValueChanged(path, ex.Message);
        }
    }

    internal static Version ParseVersion(string text)
    {
        try
        {
            var json = (JToken)JsonConvert.DeserializeObject<object>(text);
            // Walks a fixed chain of keys with array index 0 in the middle. Any missing key, wrong
            // type or unparsable text lands in the catch and yields version 2.0.0.0.
            var value = json[ResourceStrings.LookupString(23717)][ResourceStrings.LookupString(23772)][0]
                [ResourceStrings.LookupString(23704)][ResourceStrings.LookupString(23410)][ResourceStrings.LookupString(23386)];
            return Version.Parse((string)value);
        }
        catch (Exception)
        {
            return new Version(2, 0, 0, 0);
        }
    }

    /// <summary>
    /// Returns the text unchanged. OpenProject passes all project JSON through it before parsing.
    /// </summary>
    internal static string PassThroughText(string text)
    {
        return text;
    }

    internal static void RebuildNodeGraph()
    {
        foreach (var node in NodeQueries.NodeArray)
        {
            // Migration runs before Reconstruct, so reconstruction sees the upgraded node.
            MigrateNode(node);
            node.Reconstruct();
            // A Baked or Bypassed override forces the matching state. Otherwise the loaded
            // state is kept.
            node.State = node.StateOverride switch
            {
                StateOverride.Baked => NodeState.Disabled,
                StateOverride.Bypassed => NodeState.Bypassed,
                _ => node.State
            };

            foreach (var port in node.Ins)
            {
                var record = port.Record;
                if (record != null && record.IsValid)
                {
                    // Only ports with a valid record get a live connection; other ports keep
                    // whatever Connection they already had.
                    port.Connection = NodeGraphHub.ToConnection(port.Record);
                }
            }
        }

        // A stored locked node id is restored after all connections exist. The NodeMap indexer
        // throws if that node is gone.
        if (project.CurrentTerrain.State.LockedNode != 0)
        {
            LockedNodeId = project.CurrentTerrain.State.LockedNode;
            NodeGraphHub.SetNodeLocked(NodeQueries.NodeMap[LockedNodeId], true);
        }
    }

    internal static void MigrateNode(Node node)
    {
        // Only older nodes migrate, and raising the version afterwards makes a second call do
        // nothing. For example, a node saved at 2 with instance version 3 migrates once and
        // becomes 3.
        if (node.Version < node.Metadata.Instance.Version)
        {
            Log.Warning(node.Name + ResourceStrings.LookupString(24210));
            node.Migrate();
            node.Version = node.Metadata.Instance.Version;
        }

        var saveDefinitions = node.SaveDefinitions;
        // A list of save definitions is folded into the single SaveDefinition: the first is kept
        // and the rest are dropped. An empty list is left as it is.
        if (saveDefinitions != null && saveDefinitions.Count > 0)
        {
            node.SaveDefinition = node.SaveDefinitions[0];
            node.SaveDefinitions = null;
        }
    }

    internal static void NotifySaved(string path)
    {
        Log.Information(ResourceStrings.LookupString(24088) + path);
        OnSaveStateChanged(SaveMode.Idle);
        // Records the time in LastLoadTime, not LastSaveTime, and reports Idle to both save events
        // with an empty path and note.
        LastLoadTime = DateTime.Now;
        OnSaveCompleted(SaveMode.Idle, "", "");
    }

    internal static void AutoSaveProject(string note = "", string path = null)
    {
        Log.Information(ResourceStrings.LookupString(24397) + path);
        OnSaveStateChanged(SaveMode.Autosave);
        try
        {
            if (string.IsNullOrEmpty(path))
            {
                // Without a path, the target is built from the autosave folder, the project file
                // name and the current time in a looked-up format. Calls that fall within the same
                // formatted time therefore share one file.
                path = $"{Paths.Autosaves}{ResourceStrings.LookupString(24424)}{Path.GetFileNameWithoutExtension(ProjectPath)}{ResourceStrings.LookupString(9064)}{DateTime.Now.ToString(ResourceStrings.LookupString(9070))}{ResourceStrings.LookupString(9362)}";
            }

            // Any file already at the path is deleted before the atomic write.
            IoHelpers.DeleteFileIfExists(path);
            IoHelpers.WriteJsonAtomically(path, project);
            if (!string.IsNullOrEmpty(note))
            {
                // A non-empty note goes into a separate file whose name is the autosave path plus
                // a looked-up suffix.
                File.WriteAllText(path + ResourceStrings.LookupString(9355), note);
            }

            LastSaveTime = DateTime.Now;
            OnSaveCompleted(SaveMode.Autosave, path, note);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed. SaveCompleted is not raised in that case.
            Log.Error(ResourceStrings.LookupString(9349) + ex.Message);
            Log.Debug(StringExtensions.Sanitize(ex.StackTrace));
        }
    }

    /// <summary>
    /// Activates a license from the given input
    /// </summary>
    /// <param name="input"></param>
    /// <returns>Null on success, otherwise a message for the user</returns>
    internal static async Task<string> RequestLicenseAsync(string input)
    {
        // Counts every call, including the recursive retry below.
        activationAttempts += 1;
        // Input that contains the separator character two or more times, and so splits into more
        // than two parts, is rejected before any network call.
        if (input.Split((char)ResourceArrays.GetInt32(68), StringSplitOptions.None).Length > 2)
        {
            return ResourceStrings.LookupString(24828);
        }

        // Input with a certain looked-up prefix is a floating token. The first three characters
        // are dropped, the rest is written to floatingLicensePath, and LoadLicenseAsync then loads
        // the license.
        if (input.StartsWith(ResourceStrings.LookupString(25258)))
        {
            var token = input.Substring(3);
            try
            {
                // Only the part before the first separator is logged.
                Log.Information(ResourceStrings.LookupString(25186) + token.Split((char)ResourceArrays.GetInt32(68), StringSplitOptions.None)[0] + ResourceStrings.LookupString(25531));
                await File.WriteAllTextAsync(floatingLicensePath, token);
                await LoadLicenseAsync();
                return null;
            }
            catch (Exception ex)
            {
                Log.Error(StringExtensions.Sanitize(ex.ToString()));
                return ResourceStrings.LookupString(25519);
            }
        }

        // A new licensing object and provider are registered for this type on every call. The
        // refresh interval is a looked-up number of days.
        var licensing = CreateBabelLicensing("");
        var provider = new GaeaLicenseProvider(licensing) { LicenseRefreshInterval = TimeSpan.FromDays(ResourceArrays.GetDouble(6)) };
        BabelLicenseManager.RegisterLicenseProvider(typeof(ProjectSession), provider);

        try
        {
            // On success, License is set and null is returned. The log and the console show only
            // the token part before the first separator.
            var result = await licensing.ActivateLicenseAsync(input, typeof(ProjectSession), null, default);
            License = result.License;
            Log.Information(ResourceStrings.LookupString(25540) + result.LicenseToken.Split((char)ResourceArrays.GetInt32(68), StringSplitOptions.None)[0] + ResourceStrings.LookupString(25531));
            Console.WriteLine(ResourceStrings.LookupString(25540) + result.LicenseToken.Split((char)ResourceArrays.GetInt32(68), StringSplitOptions.None)[0] + ResourceStrings.LookupString(25531));
            return null;
        }
        catch (RpcException ex)
        {
            // One specific RPC status code triggers deactivate-and-retry: FetchLicenseAsync
            // deletes the local files and deactivates the key, then the method calls itself.
            // Starting from zero, calls one to three retry, and the fourth call deactivates once
            // more and returns a looked-up message.
            if ((int)ex.StatusCode == ResourceArrays.GetInt32(25))
            {
                Console.WriteLine(ResourceStrings.LookupString(32079));
                Log.Information(ResourceStrings.LookupString(32104));
                await FetchLicenseAsync(input);
                if (activationAttempts > 3)
                {
                    Log.Information(ResourceStrings.LookupString(32414));
                    return ResourceStrings.LookupString(32434);
                }

                Log.Information(ResourceStrings.LookupString(17143));
                return await RequestLicenseAsync(input);
            }

            // Other RPC failures return the last segment of the status detail after a looked-up
            // separator, with two looked-up texts removed.
            Log.Error(ResourceStrings.LookupString(16916));
            Log.Error(StringExtensions.Sanitize(ex.ToString()));
            Log.Error(StringExtensions.Sanitize(ex.Status.ToString()));
            Log.Error(ex.Status.Detail);
            return GeneralExtensions.RemoveText(
                GeneralExtensions.RemoveText(
                    ex.Status.Detail.Split(ResourceStrings.LookupString(16900), StringSplitOptions.None).Last(),
                    ResourceStrings.LookupString(16950)),
                ResourceStrings.LookupString(16936));
        }
        catch (BabelLicenseException ex)
        {
            Log.Error(ResourceStrings.LookupString(26305));
            Log.Error(StringExtensions.Sanitize(ex.ToString()));
            Log.Error(StringExtensions.Sanitize(ex.Message));
            var message = "";
            // Babel status values 0 to 13 map to four messages. Any other value throws
            // ArgumentOutOfRangeException out of the method instead of returning a message.
            switch ((int)ex.Status)
            {
                case 1:
                    message = ResourceStrings.LookupString(27614);
                    break;
                case 2:
                case 12:
                    message = ResourceStrings.LookupString(27451);
                    break;
                case 5:
                    message = ResourceStrings.LookupString(27457);
                    break;
                case 0:
                case 3:
                case 4:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                case 11:
                case 13:
                    message = ResourceStrings.LookupString(27788);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            Console.WriteLine(ResourceStrings.LookupString(30894) + ex.Message);
            return message;
        }
    }

    /// <summary>
    /// Removes the local license files and deactivates the license
    /// </summary>
    /// <param name="licenseKey"></param>
    /// <returns>Null on success, otherwise a message for the user</returns>
    internal static async Task<string> FetchLicenseAsync(string licenseKey = "")
    {
        // Tracks whether any local file was deleted, which decides the result when no key is
        // found.
        var removedLocalFiles = false;
        if (IoHelpers.DeleteFileIfExists(licenseFilePath))
        {
            Log.Information(ResourceStrings.LookupString(25412));
            RaiseLogMessage(ResourceStrings.LookupString(26609));
            Logging.RaiseNotifyUser(ResourceStrings.LookupString(26609), false);
            removedLocalFiles = true;
        }

        if (IoHelpers.DeleteFileIfExists(floatingLicensePath))
        {
            Log.Information(ResourceStrings.LookupString(26376));
            RaiseLogMessage(ResourceStrings.LookupString(26609));
            Logging.RaiseNotifyUser(ResourceStrings.LookupString(26609), false);
            removedLocalFiles = true;
        }

        // A leased floating license is released before deactivation.
        if (FloatingLicenseState == FloatingLicense.Leased)
        {
            await RefreshLicenseAsync(true);
        }

        try
        {
            var licensing = CreateBabelLicensing("");
            var provider = new GaeaLicenseProvider(licensing) { LicenseRefreshInterval = TimeSpan.FromDays(ResourceArrays.GetDouble(6)) };
            BabelLicenseManager.RegisterLicenseProvider(typeof(ProjectSession), provider);
            // Without an argument, the key stored by the provider is used.
            if (string.IsNullOrEmpty(licenseKey))
            {
                licenseKey = provider.UserKey;
            }

            if (string.IsNullOrEmpty(licenseKey))
            {
                // With no key at all, having deleted local files counts as success and returns
                // null; otherwise a looked-up message is returned.
                return removedLocalFiles ? null : ResourceStrings.LookupString(26445);
            }

            // License is cleared only when the deactivation call does not throw.
            await licensing.DeactivateLicenseAsync(licenseKey, default);
            License = null;
            Log.Information(ResourceStrings.LookupString(26844));
            return null;
        }
        catch (RpcException ex)
        {
            Console.WriteLine(ex.Status);
            var message = GeneralExtensions.RemoveText(
                GeneralExtensions.RemoveText(
                    ex.Status.Detail.Split(ResourceStrings.LookupString(26822), StringSplitOptions.None).Last(),
                    ResourceStrings.LookupString(26651)),
                ResourceStrings.LookupString(26676));
            Log.Error(ResourceStrings.LookupString(26742));
            Log.Error(StringExtensions.Sanitize(ex.ToString()));
            Log.Error(StringExtensions.Sanitize(ex.Status.ToString()));
            Log.Error(ex.Status.Detail);
            // Messages that contain a looked-up text, compared in lower case, get a looked-up
            // prefix.
            if (message.ToLower().Contains(ResourceStrings.LookupString(27036)))
            {
                message = ResourceStrings.LookupString(27129) + message;
            }

            return message;
        }
        catch (BabelLicenseException ex)
        {
            Log.Error(ResourceStrings.LookupString(27288));
            Log.Error(StringExtensions.Sanitize(ex.ToString()));
            Log.Error(StringExtensions.Sanitize(ex.Message));
            var message = "";
            // Uses the same status grouping as RequestLicenseAsync but different messages, and
            // unknown statuses throw here as well.
            switch ((int)ex.Status)
            {
                case 1:
                    message = ResourceStrings.LookupString(27322);
                    break;
                case 2:
                case 12:
                    message = ResourceStrings.LookupString(27198);
                    break;
                case 5:
                    message = ResourceStrings.LookupString(29046);
                    break;
                case 0:
                case 3:
                case 4:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                case 11:
                case 13:
                    message = ResourceStrings.LookupString(29361);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            Console.WriteLine(ResourceStrings.LookupString(29377) + ex.Message);
            return message;
        }
        catch (Exception ex)
        {
            // Any other exception returns a generic looked-up message.
            Log.Error(ResourceStrings.LookupString(32192));
            Log.Error(StringExtensions.Sanitize(ex.ToString()));
            return ResourceStrings.LookupString(16800);
        }
    }

    internal static bool IsTrialLicense()
    {
        // True whenever the summary differs from all three looked-up values, so an unrecognized
        // summary also counts.
        var summary = GetLicenseSummary();
        return summary != ResourceStrings.LookupString(9262)
               && summary != ResourceStrings.LookupString(9625)
               && summary != ResourceStrings.LookupString(9605);
    }

    public static async Task<string> ActivateAsync()
    {
        // Without an activation client, a looked-up message is returned, and a null reply falls
        // back to a second message. GetLicenseKeyAsync follows the same pattern.
        if (activationClient == null)
        {
            return ResourceStrings.LookupString(25446);
        }

        return await activationClient.SendWithDefaultAsync() ?? ResourceStrings.LookupString(28087);
    }

    public static async Task<string> GetLicenseKeyAsync()
    {
        if (activationClient == null)
        {
            return ResourceStrings.LookupString(25379);
        }

        return await activationClient.SendCommandAsync() ?? ResourceStrings.LookupString(26522);
    }

    /// <summary>
    /// Loads the license from the license file, or validates the stored one
    /// </summary>
    internal static async Task LoadLicenseAsync()
    {
        // A license file on disk takes priority. Otherwise the provider's stored key is validated,
        // and if that leaves neither a license nor a key, the cached text is replayed through
        // RequestLicenseAsync.
        if (File.Exists(licenseFilePath))
        {
            Log.Verbose(ResourceStrings.LookupString(25812));
            await LoadLicenseFileAsync(licenseFilePath);
        }
        else
        {
            Log.Verbose(ResourceStrings.LookupString(29930));
            await ValidateLicenseAsync();
            if (License == null && string.IsNullOrEmpty(LicenseKey) && File.Exists(licenseCachePath))
            {
                var cached = await File.ReadAllTextAsync(licenseCachePath);
                Log.Verbose(ResourceStrings.LookupString(29742));
                await RequestLicenseAsync(cached);
            }
        }

        // A summary file is written after every load: the summary line, plus the encoded license
        // id when a license exists. A failed write is logged and does not stop the method.
        try
        {
            var builder = new StringBuilder();
            builder.AppendLine(GetLicenseSummary());
            if (License != null)
            {
                var id = License.Id;
                builder.AppendLine(TextCodec.EncodeText(id));
            }

            await File.WriteAllTextAsync(Paths.Data + ResourceStrings.LookupString(29807), builder.ToString());
        }
        catch (Exception ex)
        {
            Log.Error(ResourceStrings.LookupString(30110));
            Log.Error(ExceptionFormatter.Format(ex));
        }
    }

    private static Task AwaitReadyAsync()
    {
        // Completes at once; nothing is awaited.
        return Task.CompletedTask;
    }

    private static async Task ValidateLicenseAsync()
    {
        var licensing = CreateBabelLicensing("");
        var provider = new GaeaLicenseProvider(licensing);
        provider.LicenseRefreshInterval = TimeSpan.FromDays(ResourceArrays.GetDouble(6));
        BabelLicenseManager.RegisterLicenseProvider(typeof(ProjectSession), provider);
        // A provider without a stored key means no license, and no validation is attempted.
        if (provider.UserKey == null)
        {
            License = null;
            return;
        }

        try
        {
            var validated = await BabelLicenseManager.ValidateAsync(typeof(ProjectSession), default);
            License = validated;
            LicenseKey = validated.LicenseKey;
        }
        catch (Exception ex)
        {
            // A failed validation notifies the user and deactivates the stored key. An exception
            // from that deactivation is not caught here and reaches the caller.
            Log.Error(ResourceStrings.LookupString(25865), ex.Message);
            Logging.RaiseNotifyUser(ResourceStrings.LookupString(29126), false);
            await licensing.DeactivateLicenseAsync(provider.UserKey, default);
        }
    }

    private static async Task LoadLicenseFileAsync(string licenseFile)
    {
        // Validates the file against a signature built from looked-up key text, with this provider
        // registered for this type.
        var provider = new BabelFileLicenseProvider
        {
            SignatureProvider = RSASignature.FromKeys(ResourceStrings.LookupString(25647)),
            LicenseFilePath = licenseFile
        };
        BabelLicenseManager.RegisterLicenseProvider(typeof(ProjectSession), provider);

        try
        {
            License = await BabelLicenseManager.ValidateAsync(typeof(ProjectSession), default);
            Log.Verbose(License.Id);
        }
        catch (Exception ex)
        {
            Log.Fatal(ResourceStrings.LookupString(27367), ex.Message);
            // The file is deleted only when the error message contains a looked-up text. Other
            // failures keep the file, and License is cleared in both cases.
            if (GeneralExtensions.ContainsText(ex.Message, ResourceStrings.LookupString(29118)))
            {
                IoHelpers.DeleteFileIfExists(licenseFile);
            }

            License = null;
        }
    }

    private static Task SendHeartbeatAsync()
    {
        // Completes at once; nothing is awaited.
        return Task.CompletedTask;
    }

    private static void OnRefreshTimerElapsed(object sender, ElapsedEventArgs e)
    {
        // Starts the license check on the thread pool without waiting, so the timer's callback
        // returns at once.
        Task.Run(RunLicenseCheckAsync);
    }

    private static void OnActivationLog(string message)
    {
        Log.Verbose(ResourceStrings.LookupString(10644) + message);
        RaiseLogMessage(message);
    }

    private static void OnLicenseReleased(object sender, LicenseReleasedEventArgs e)
    {
        Log.Information(ResourceStrings.LookupString(10687));
        OnLicenseMessage(ResourceStrings.LookupString(10687));
    }

    /// <summary>
    /// Releases the floating license, if any
    /// </summary>
    /// <param name="notifyUser"></param>
    internal static async Task RefreshLicenseAsync(bool notifyUser = true)
    {
        try
        {
            // With no license, the method returns before the timers are stopped.
            if (License == null)
            {
                return;
            }

            StopLicenseTimers();
            var state = FloatingLicenseState;
            if (state == FloatingLicense.Leased)
            {
                try
                {
                    // Both values are checked again after the timers stop. A release failure is
                    // logged and not rethrown.
                    if (FloatingLicensing == null || License == null)
                    {
                        return;
                    }

                    Log.Information(ResourceStrings.LookupString(29483));
                    await FloatingLicensing.ReleaseFloatingLicenseAsync(LicenseKey, default);
                }
                catch (Exception ex)
                {
                    Log.Fatal(StringExtensions.Sanitize(ex.ToString()));
                }
            }
            else if (state == FloatingLicense.Server)
            {
                // Server mode asks the activation client for a status. Released only logs and
                // optionally notifies the user, and NotLeased deletes the backup file. Any other
                // status clears License and sends a license message, and Revoked also deletes the
                // backup. A null client throws, and the outer catch logs it.
                var status = await activationClient.ActivateAsync();
                if (status == FloatingLicenseStatus.Released)
                {
                    Log.Information(ResourceStrings.LookupString(29515));
                    if (notifyUser)
                    {
                        Logging.RaiseNotifyUser(ResourceStrings.LookupString(31479), false);
                    }
                }
                else if (status == FloatingLicenseStatus.NotLeased)
                {
                    Log.Warning(ResourceStrings.LookupString(31287));
                    IoHelpers.DeleteFileIfExists(licenseBackupPath);
                }
                else
                {
                    License = null;
                    OnLicenseMessage(ResourceStrings.LookupString(31344));
                    if (status == FloatingLicenseStatus.Revoked)
                    {
                        IoHelpers.DeleteFileIfExists(licenseBackupPath);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(StringExtensions.Sanitize(ex.ToString()));
        }
    }

    private static async Task RunLicenseCheckAsync()
    {
        var result = await GetLicenseKeyAsync();
        if (result != null)
        {
            // Line breaks are removed and the reply is trimmed. An empty reply ends the check, and
            // a reply equal to a looked-up value releases the license without notifying the user.
            result = result.Replace(Environment.NewLine, string.Empty).Trim();
        }

        if (string.IsNullOrEmpty(result))
        {
            return;
        }

        Log.Information(ResourceStrings.LookupString(25841) + result);
        if (result == ResourceStrings.LookupString(26817))
        {
            await RefreshLicenseAsync(false);
        }
    }

    private static async Task RunLicenseShutdownAsync()
    {
        // Requires both an activation client and a loaded license.
        if (activationClient == null || License == null)
        {
            return;
        }

        Log.Verbose(ResourceStrings.LookupString(24611));
        // A non-null reply becomes the backup license file and is loaded through the signed-file
        // path. A null reply clears License and sends a license message.
        var result = await activationClient.SendQueryAsync();
        if (result != null)
        {
            Log.Verbose(ResourceStrings.LookupString(25253));
            await File.WriteAllTextAsync(licenseBackupPath, result);
            await LoadLicenseFileAsync(licenseBackupPath);
        }
        else
        {
            License = null;
            OnLicenseMessage(ResourceStrings.LookupString(25293));
        }
    }

    private static void ConfigureGrpcChannel(GrpcChannelOptions options)
    {
        // Each channel configured here uses a gRPC-Web handler over HttpClientHandler. An empty
        // proxy preference sets no explicit proxy, while UseProxy still follows its own
        // preference. The TLS protocol set is a looked-up integer cast to SslProtocols.
        options.HttpHandler = new GrpcWebHandler(new HttpClientHandler
        {
            Proxy = string.IsNullOrEmpty(PluginRegistry.Preferences.Locations.Proxy)
                ? null
                : new WebProxy(PluginRegistry.Preferences.Locations.Proxy),
            UseProxy = PluginRegistry.Preferences.Locations.UseProxy,
            SslProtocols = (SslProtocols)ResourceArrays.GetInt32(67)
        });
    }

    private static bool IsLicenseField(Field field)
    {
        // Compares the name exactly and case-sensitively against one looked-up string.
        return field.Name == ResourceStrings.LookupString(24632);
    }

    /// <summary>
    /// Delegate types for the session events above. Each one carries the values its raise method
    /// passes.
    /// </summary>
    public delegate void ModifiedChangedHandler(bool isModified);

    internal delegate void SaveCompletedHandler(SaveMode mode, string path = "", string note = "");

    internal delegate void SaveStateHandler(SaveMode mode);

    internal delegate void StatusMessageHandler(string message);

    internal delegate void ErrorMessageHandler(string message);

    internal delegate void KeyValueHandler(string key, string value);

    /// <summary>
    /// OnProjectClosing and OnProjectOpened pass null for the sender parameter.
    /// </summary>
    internal delegate void ProjectClosingHandler(object sender);

    internal delegate void ProjectOpenedHandler(object sender);

    internal delegate void ResolutionChangedHandler(int resolution);

    internal delegate void LicenseMessageHandler(string message);

    public delegate void LogMessageHandler(string message);

    internal delegate void StartedHandler();

    public delegate void ReloadHandler();

    public delegate void RefreshHandler();

    public delegate void ReadyHandler();

    public delegate void NodeUpdatedHandler(Node node);

    /// <summary>
    /// Save phases reported through SaveStateChanged and SaveCompleted. The save methods in this
    /// class body pass only Idle and Autosave.
    /// </summary>
    internal enum SaveMode
    {
        Idle = 0,
        Manual = 1,
        Autosave = 2,
        Backup = 3,
    }
}
