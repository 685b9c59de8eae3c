/*
 * Keeps one graph node output's rendered map, either in memory or in a file on disk, and moves it
 * between the two. Every public and internal operation first enters a private gate, then refuses
 * to run once the cache is disposed. Offload and Flush write the map to a temporary file and then
 * move it over Filename. Reload and the Data getter read it back and also update the node's
 * thumbprint and the port's render intent. State records where the map lives: Rendered means it is
 * in memory, Offloaded means it is only on disk, and Requested means there is neither. LastAccess
 * records when the data was last touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ImageMagick;
using ImageMagick.Formats;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Structure.Logic;
using Serilog;
using EngineSession = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// Represents the state of a cache
    /// </summary>
    public partial class Cache : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Synchronization gate for thread-safe operations
        /// </summary>
        private readonly Lock _gate = new();

        /// <summary>
        /// Indicates if the cache is stale (needs updating)
        /// </summary>
        private bool _isStale;

        /// <summary>
        /// Unique identifier for the cache state
        /// </summary>
        private Guid _thumbprint;

        /// <summary>
        /// Index of the node this cache belongs to
        /// </summary>
        private int _node;

        /// <summary>
        /// Port of the node this cache belongs to
        /// </summary>
        private string _port;

        /// <summary>
        /// Current state of the cache
        /// </summary>
        private CacheState _state;

        /// <summary>
        /// Current cluster of the cache
        /// </summary>
        private CacheClusters _cluster;

        /// <summary>
        /// The actual cached map data
        /// </summary>
        private Map _data;

        /// <summary>
        /// Flag indicating if the cache has been disposed
        /// </summary>
        private int _disposed;

        /// <summary>
        /// Timestamp tracking last access to the cache
        /// </summary>
        public DateTime LastAccess = DateTime.MinValue;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets whether the cache is stale and needs updating
        /// </summary>
        public bool IsStale
        {
            get => _isStale;
            set => _isStale = value;
        }

        /// <summary>
        /// Gets or sets the unique identifier for this cache state
        /// </summary>
        public Guid Thumbprint
        {
            get => _thumbprint;
            set => _thumbprint = value;
        }

        /// <summary>
        /// Gets or sets the index of the node this cache belongs to
        /// </summary>
        public int Node
        {
            get => _node;
            set => _node = value;
        }

        /// <summary>
        /// Gets or sets the port of the node this cache belongs to
        /// </summary>
        public string Port
        {
            get => _port;
            set => _port = value;
        }

        /// <summary>
        /// Gets or sets the current state of the cache
        /// </summary>
        public CacheState State
        {
            get => _state;
            set => _state = value;
        }

        /// <summary>
        /// Gets or sets the current cluster of the cache
        /// </summary>
        public CacheClusters Cluster
        {
            get => _cluster;
            set => _cluster = value;
        }

        /// <summary>
        /// Gets the filename for this cache based on cluster, project, node ID, and port
        /// </summary>
        public string Filename => $"{EngineSession.GetClusterPath(Cluster)}{StringTable.Lookup(363)}{FileUtils.GetNameWithoutExtension(EngineSession.ProjectPath)}{StringTable.Lookup(355)}{EngineSession.project.Id}{StringTable.Lookup(363)}{Node}{StringTable.Lookup(355)}{Port}{StringTable.Lookup(602)}";

        #endregion

        /// <summary>
        /// Immediately offloads this cache from memory if it has already been saved to disk.
        /// Assumes the cache is up-to-date and does not save anything.
        /// No-op if the cache is not loaded.
        /// </summary>
        internal void FastOffload()
        {
            // Every operation below holds this gate for its whole body, so no operation can run
            // while another is halfway through. ThrowIfDisposed runs after entering, so it sees a
            // disposal that has finished.
            using var _ = _gate.EnterScope();
            ThrowIfDisposed();

            if (_data == null)
            {
                //Data is already offloaded, nothing to do
                return;
            }

            // When the file on disk cannot be trusted, this falls back to the full Offload, which
            // writes the file before it frees memory. Offload enters the same gate again while
            // this thread already holds it.
            if (!IsDiskCacheValid())
            {
                //Fallback to normal offloading process if data is not already on disk
                Offload();
                return;
            }

            try
            {
                ProgressReporter.SetStatus($"Performing Fast Offload of Cached node in {Cluster} cluster for node {GraphNodes.Nodes[Node].Name} Port:{Port}");
                Log.Debug($"Performing Fast Offload of Cached node in {Cluster} cluster for node {Node}{StringTable.Lookup(1044)}{GraphNodes.Nodes[Node].Name} Port:{Port}");

                //Just de-allocate, don't save.
                _data.Dispose();
                // The field is cleared so the Data getter sees null and reloads from disk on the
                // next access.
                _data = null;
                State = CacheState.Offloaded;
            }
            catch (Exception ex)
            {
                // On failure the cache is reported as still Rendered, so callers keep treating the
                // data as in memory.
                State = CacheState.Rendered;
                MathHelpers.LogError(ex, "Error during cache fast offload");
            }
            finally
            {
                //Clear the status message
                ProgressReporter.SetStatus("");
            }
        }

        /// <summary>
        /// Loads cache data from disk if the file exists
        /// </summary>
        internal void Reload()
        {
            using var _ = _gate.EnterScope();
            ThrowIfDisposed();

            try
            {
                // A missing file makes the cache drop any map it still holds and go to Requested.
                // Neither memory nor disk then has a copy, so nothing stale is served.
                if (!File.Exists(Filename))
                {
                    // Dispose any loaded data when file doesn't exist
                    var data = _data;
                    // The field is cleared before Dispose is called, so even if Dispose throws,
                    // the cache never points at a disposed map.
                    _data = null;
                    data?.Dispose();
                    State = CacheState.Requested;
                    return;
                }

                var node = GraphNodes.Nodes[Node];
                ProgressReporter.SetStatus($"Performing Reload of Cached node in {Cluster} cluster for node {node.Name} Port:{Port}");
                Log.Debug($"{StringTable.Lookup(1862)}{Cluster}{StringTable.Lookup(2199)}{Node} Port:{Port}");
                (var map, var mapMetaDictionary) = MapFileIo.LoadMap(Filename);

                // Dispose old data when replacing
                var oldData = _data;
                // The new map is installed before the old one is disposed. The field is therefore
                // never left null or pointing at a disposed map.
                _data = map;
                oldData?.Dispose();

                // If the file's metadata has no guid entry, the Guid getter stores a freshly
                // generated one. The thumbprint is then a new random value, not one read from the
                // file.
                Thumbprint = mapMetaDictionary.Guid;
                // The port lookup can return null. In that case the render intent read from the
                // file is not copied anywhere.
                var nodeInPort = NodeOps.GetPort(node, Port);
                if (nodeInPort != null)
                    nodeInPort.RenderIntent = map.Info.RenderIntent;
                // The node's thumbprint is kept equal to the cache's, so both carry the guid read
                // from the file.
                node.Thumbprint = mapMetaDictionary.Guid;
                State = CacheState.Rendered;
                LastAccess = DateTime.UtcNow;
            }
            catch (Exception e)
            {
                // Clean up on error
                var data = _data;
                // Any failure while loading leaves the cache empty and Requested rather than
                // half-loaded.
                _data = null;
                data?.Dispose();
                State = CacheState.Requested;
                MathHelpers.LogError(e, "Exception in _reloadSessionCache");
            }
            finally
            {
                //Clear the status message
                ProgressReporter.SetStatus("");
            }
        }

        /// <summary>
        /// Offloads cache data to disk and clears it from memory
        /// </summary>
        internal void Offload()
        {
            using var _ = _gate.EnterScope();
            ThrowIfDisposed();

            if (_data == null)
            {
                // Already offloaded, nothing to do
                return;
            }

            try
            {
                ProgressReporter.SetStatus($"Performing Offload of Cached node in {Cluster} cluster for node {GraphNodes.Nodes[Node].Name} Port:{Port}");
                Log.Debug($"Performing Offload of Cached node in {Cluster} cluster for node {Node}{StringTable.Lookup(2525)}{GraphNodes.Nodes[Node].Name} Port:{Port}");

                // Ensure directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(Filename));

                // Save to temporary file first to prevent corruption if something fails
                var tempFile = Filename + StringTable.Lookup(2507);

                // Companion file written next to the temporary file
                var tempFileForMask = Path.ChangeExtension(tempFile, StringTable.Lookup(2394));
                // The map and a single metadata pair holding the formatted thumbprint are written
                // to the temporary path. Filename is only replaced by the move below, after this
                // write has succeeded.
                MapFileIo.SaveMap(tempFile, _data, new[] { new KeyValuePair<string, string>(StringTable.Lookup(2552), Thumbprint.ToString(StringTable.Lookup(2366))) });


                // If successful, move temp file to final location
                File.Move(tempFile, Filename, true);
                //Do same for MaskPreview - Do not move if file doesn't exist. 
                var maskPreviewFile = Path.ChangeExtension(Filename, StringTable.Lookup(2394));
                // SaveMap may or may not produce the companion file next to the temporary file. It
                // is moved only when it exists, and it overwrites any older companion.
                if (File.Exists(tempFileForMask))
                    File.Move(tempFileForMask, maskPreviewFile, true);

                // Safe to clear data now
                _data.Dispose();
                // Memory is freed only after both moves succeed. If any step above throws, the map
                // stays in memory.
                _data = null;
                State = CacheState.Offloaded;
            }
            catch (Exception ex)
            {
                // After a failure the data is still held, so the state is Rendered and a later
                // Offload can try again.
                State = CacheState.Rendered;
                MathHelpers.LogError(ex, "Error during cache offload");

                // Don't clear data if offload failed
            }
            finally
            {
                //Clear the status message
                ProgressReporter.SetStatus("");
            }
        }

        /// <summary>
        /// Writes the cached map to disk and leaves it in memory, so that it can be
        /// reloaded quicker later on if required. Does nothing if no map is held
        /// in memory. Useful on application closing to allow the saved cache to be
        /// used when the project is reopened.
        /// </summary>
        internal void Flush()
        {
            // Flush does the same temp-write-then-move as Offload, but keeps the map in memory. On
            // success it leaves State and LastAccess as they were.
            using var _ = _gate.EnterScope();
            ThrowIfDisposed();

            if (_data == null)
            {
                // No in-memory data to flush
                return;
            }

            try
            {
                ProgressReporter.SetStatus($"Performing Flush of Cached node in {Cluster} cluster for node {GraphNodes.Nodes[Node].Name} Port:{Port}");
                Log.Debug($"Performing Flush of Cached node in {Cluster} cluster for node {Node}{StringTable.Lookup(2970)}{GraphNodes.Nodes[Node].Name} Port:{Port}");

                // Ensure directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(Filename));

                // Save to temporary file first to prevent corruption if something fails
                var tempFile = Filename + StringTable.Lookup(2947);

                // Companion file written next to the temporary file
                var tempFileForMask = Path.ChangeExtension(tempFile, StringTable.Lookup(2999));
                MapFileIo.SaveMap(tempFile, _data, new[] { new KeyValuePair<string, string>(StringTable.Lookup(3000), Thumbprint.ToString(StringTable.Lookup(2997))) });


                // If successful, move temp file to final location
                File.Move(tempFile, Filename, true);
                //Do same for MaskPreview - Do not move if file doesn't exist. 
                var maskPreviewFile = Path.ChangeExtension(Filename, StringTable.Lookup(2999));
                // The companion file follows the same rule as in Offload: it is moved only when
                // the save produced one.
                if (File.Exists(tempFileForMask))
                    File.Move(tempFileForMask, maskPreviewFile, true);
           }
            catch (Exception ex)
            {
                // A failed flush marks the cache Rendered, since the map is still in memory
                // whatever state it had before.
                State = CacheState.Rendered;
                MathHelpers.LogError(ex, "Error during cache flush");
            }
            finally
            {
                //Clear the status message
                ProgressReporter.SetStatus("");
            }
        }

        /// <summary>
        /// Deletes the offloaded cache file from disk
        /// </summary>
        internal void DeleteOffloaded()
        {
            using var _ = _gate.EnterScope();
            ThrowIfDisposed();

            Log.Debug($"Performing DeleteOffloaded of Cached node in {Cluster} cluster for node {Node} Port:{Port}");

            // Both the map file and its companion are deleted. This is a no-op for files that do
            // not exist.
            FileUtils.DeleteFileIfExists(Filename);
            FileUtils.DeleteFileIfExists(Path.ChangeExtension(Filename, StringTable.Lookup(3226)));

            // The new state depends only on memory: a map still held means Rendered, otherwise
            // Requested. It is never Offloaded, because the file is gone.
            State = _data != null ? CacheState.Rendered : CacheState.Requested;
        }

        /// <summary>
        /// Gets the cached map and metadata without modifying the cache state or triggering a file reload.
        /// Returns null if the cache file does not exist or cannot be read.
        /// Caller is responsible for disposing the returned Map.
        /// </summary>
        /// <returns>Tuple of (Map, MetaDictionary) if successful, null otherwise</returns>
        public (Map map, MetaDictionary meta)? GetBakedMap()
        {
            using var _ = _gate.EnterScope();
            ThrowIfDisposed();

            // The result is a separate load from disk. It never touches _data, State, LastAccess
            // or the node's thumbprint, and this method returns null both when the file is missing
            // and when loading fails.
            if (!File.Exists(Filename))
            {
                return null;
            }

            try
            {
                return MapFileIo.LoadMap(Filename);
            }
            catch (Exception ex)
            {
                MathHelpers.LogError(ex, "Exception caught in Cache.GetBakedMap");
                return null;
            }
        }

        /// <summary>
        /// Gets or sets the cached map data, loading from disk if necessary
        /// </summary>
        public Map Data
        {
            get
            {
                using var _ = _gate.EnterScope();
                ThrowIfDisposed();

                // When the map is not in memory, the getter normally reloads it under the gate. If
                // Reload fails or the file is missing, the getter returns null and the state is
                // Requested.
                if (_data == null)
                {
                    //No reload for an offloaded cache whose node overrides its state
                    if (State == CacheState.Offloaded && GraphNodes.Nodes[Node].StateOverride != StateOverride.None) 
                        return null;
                    // Reload enters the same gate again on this thread.
                    Reload();
                }
                // LastAccess is stamped on every read, including one that returns null.
                LastAccess = DateTime.UtcNow;
                return _data;
            }
            set
            {
                using var _ = _gate.EnterScope();
                ThrowIfDisposed();

                // Dispose old data if it's being replaced
                var oldData = _data;
                _data = value;

                // Assigning the map already held does not dispose it. Assigning a different map or
                // null disposes the previous one.
                if (!ReferenceEquals(oldData, value))
                {
                    // Only dispose if actually replacing with different data
                    oldData?.Dispose();
                }

                // Assigning null moves the cache to Requested. Any map moves it to Rendered,
                // whatever it was before.
                State = _data != null ? CacheState.Rendered : CacheState.Requested;
                LastAccess = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Throws if this cache has been disposed.
        /// </summary>
        private void ThrowIfDisposed()
        {
            // The flag is read without the gate. Volatile.Read makes the value stored by
            // Interlocked.Exchange in Dispose visible here.
            if (Volatile.Read(ref _disposed) != 0)
                throw new ObjectDisposedException(StringTable.Lookup(3076));
        }

        /// <summary>
        /// Releases managed resources owned by this cache (e.g. the in-memory Map).
        /// Call when the cache slot is permanently discarded so the GC can reclaim memory.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes held resources. Transitions State to Requested because the
        /// in-memory data is no longer held.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Exchange returns the old flag, so only the first call goes on; every later call,
            // including the one from the finalizer, returns at once. The flag is raised before the
            // gate is entered, so operations waiting on the gate throw once they get in.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            using var _ = _gate.EnterScope();

            // The field is cleared before the map is disposed, and any exception from Dispose is
            // swallowed, so the state is still set below.
            var data = _data;
            _data = null;
            if (data != null)
            {
                try
                {
                    data.Dispose();
                }
                catch
                {
                    // Swallow; Dispose must not throw to safe-release callers
                }
            }
            // Node, Port and Cluster are kept, so Filename still resolves to this cache's file
            // after disposal.
            State = CacheState.Requested;

            // Do not clear Data/Node/Port metadata on disposal - stale caches
            // retain this info so their files on disk can be found and cleaned up later
        }

        /// <summary>
        /// Finalizer - backstop for callers that forget to <see cref="Dispose()"/>.
        /// </summary>
        ~Cache()
        {
            // A false argument still runs the same body, because Dispose(bool) does not branch on
            // it.
            Dispose(false);
        }

        /// <summary>
        /// Marks this cache instance as stale. Unless <c>dispose: false</c> is passed,
        /// the in-memory Map of a rendered cache is released as well.
        /// </summary>
        public void MarkStale(bool dispose = true)
        {
            using var _ = _gate.EnterScope();
            ThrowIfDisposed();
            IsStale = true;
            // With dispose false, only the stale flag changes.
            if (!dispose) return;
            // Only a Rendered cache releases its map. Offloaded and Requested caches keep their
            // state, and their disk file is left alone.
            if (State != CacheState.Rendered) return;
            var data = _data;
            _data = null;
            // A map that is already disposed is not disposed again. Either way the field ends up
            // null and the state Requested.
            if (data != null && !data.IsDisposed)
                data.Dispose();
            State = CacheState.Requested;
        }
    }
}
