using Serilog;
using System.Linq;
using System.IO;
using System;
using DalsaTec.Gaea.Engine.Fx;
using Session = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.IO
{
    /// <summary>
    /// This service handles the freezing of the cache contents to disk,
    /// so that it can be kept in memory or repopulated if needed.
    /// </summary>
    internal static class FreezeService
    {
        private static bool isActive;

        /// <summary>
        /// The path to this nodes offload cache.
        /// </summary>
        internal static string WorkingPath
        {
            get
            {
                return $"{Session.GetPathBase(CacheClusters.Output)}\\{FileService.GetCrashFolderName(Session.Node)}\\{Session.Project.Id}\\";
            }
        }

        /// <summary>
        /// Flags if the cache sweeping system is active.
        /// </summary>
        public static bool IsActive
        {
            get
            {
                return isActive;
            }
            set
            {
                isActive = value;
            }
        }

        /// <summary>
        /// Freeze Selected node's maps to disk cache and release them from memory.
        /// </summary>
        internal static void Freeze(Node node)
        {
            try
            {
                // Offloading only goes ahead when the mask cache differs from disk; an unchanged
                // node returns here and keeps its maps in memory.
                if (IsModified(node) == false)
                {
                    Log.Debug("Trying to freeze a node when the state is already dirty.");
                    return;
                }

                Progress.Update($"Offloading {node.Name}...");

                var caches = Session.GetNode(node.Id, CacheClusters.Output);

                // Each output cache of the node writes itself out in turn.
                foreach (var c in caches.Values)
                {
                    c.Offload();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error offloading node.");
                Log.Error(FileHelper.ToApproximation(ex.ToString()));
            }
        }

        /// <summary>
        /// Determine if offloading needs to happen, since we only
        /// want to offload to disk if the caches have changed.
        /// </summary>
        internal static bool IsModified(Node node)
        {
            var cache = Session.GetCache(node.Id, "Mask");

            // A node with no mask cache counts as modified, so it is always offloaded.
            return cache != null ? cache.IsDifferentFromDisk() : true;
        }

        /// <summary>
        /// Freeze the entire node graph.
        /// </summary>
        internal static void FreezeAll()
        {
            Log.Information("Freezing all valid nodes to disk.");

            // Only nodes that are Ok and have no state override are frozen here.
            var nodes = T.Nodes
                .Where(_ => _.State == NodeState.Ok && _.StateOverride == NodeState.Default)
                .ToArray();

            for (int i = 0; i < nodes.Length; i++)
            {
                // Progress runs from 0 toward 13 across the node list; with 4 nodes it reports 0,
                // 3.25, 6.5 and 9.75.
                Progress.Update(((float)i / (float)nodes.Length) * 13.0f);
                Freeze(nodes[i]);
            }
        }

        /// <summary>
        /// Freeze changed nodes to disk.
        /// </summary>
        internal static void FreezeModified()
        {
            Log.Information("Freezing modified nodes to disk.");
            var nodes = T.Nodes
                .Where(x =>
                {
                    // A node qualifies when it is Ok and either carries a state override or was
                    // last updated before the session shutdown time.
                    return (x.State == NodeState.Ok && ((x.StateOverride == NodeState.Default == false) || x.LastUpdate < Session.ShutdownTime));
                })
                .ToArray();

            for (int i = 0; i < nodes.Length; i++)
            {
                Progress.Update(((float)i / (float)nodes.Length) * 13.0f);

                Freeze(nodes[i]);
            }
        }

        internal static bool OnFreezeCompleted()
        {
            // Without a working folder nothing was frozen, so false is returned and no cache is
            // touched.
            if (Directory.Exists(WorkingPath) == false)
            {
                return false;
            }

            var caches = Session.GetCachesSegment(CacheClusters.Output);

            foreach (var cacheGroup in caches.Values)
            {
                foreach (var cache in cacheGroup.Values)
                {
                    // The offloaded files are deleted only once the freeze has completed and the
                    // folder exists.
                    cache.DeleteOffloaded();
                }
            }

            return true;
        }

        /// <summary>
        /// Reloads the frozen nodes from disk.
        /// </summary>
        internal static void Thaw()
        {
            if (Directory.Exists(WorkingPath) == false)
            {
                return;
            }

            Log.Information("Thawing cache graph from disk.");

            for (int i = 0; i < T.Nodes.Length; i++)
            {
                var node = T.Nodes[i];

                // Only nodes with a state override get their slot data restored; the rest are left
                // for normal processing.
                if (node.StateOverride != NodeState.Default)
                {
                    // Restore offloaded slot data.
                    ThawNodeDataNoRegen(node);
                }

                Progress.Update(((float)i / (float)T.Nodes.Length) * 13.0f);
            }
        }

        /// <summary>
        /// Load disk-offloaded slot content back into already-registered caches.
        /// </summary>
        private static void ThawNodeDataNoRegen(Node node)
        {
            // Walk outs and Restore the slot content (not the cache object stub).
            foreach (var p in node.Outs)
            {
                try
                {
                    // The cache is looked up in the output cluster, the same one used when
                    // freezing.
                    var c = Session.GetCache(node.Id, p.Name, Map.GetPointer(), CacheClusters.Output);

                    // If freeze file is present, load it as authoritative slot content.
                    if (File.Exists(c.Filename))
                    {
                        Log.Debug($"Loading offloaded content for {node.Name}.");
                    }

                    // Force-reload from disk (replace if different).
                    c.State = CacheState.Loaded;
                    // Setting the state to Loaded first forces the reload to read from disk even
                    // when the cache already holds data.
                    c.Reload(false);

                    // If the disk file is missing or has zero size, fall back to generation.
                    var data = c.Data;

                    // No data or a zero width means the file gave nothing usable, so the node is
                    // marked Generating and IsStale stays untouched.
                    if (data == null || data.Resolution.X <= 0)
                    {
                        node.State = NodeState.Generating;
                        continue;
                    }

                    // Content is valid.
                    c.IsStale = false;
                }
                catch (Exception ex)
                {
                    Log.Error(FileHelper.ToApproximation(ex.ToString()));
                }
            }
        }
    }
}
