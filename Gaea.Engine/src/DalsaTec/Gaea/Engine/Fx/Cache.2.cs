using MessagePack;
using DalsaTec.Core.Configuration;
using DalsaTec.Gaea.Utilities;
using Serilog;
using System.Runtime;
using System.Threading;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Represents a port Cache.
/// </summary>
public partial class Cache : IDisposable
{
    public bool IsStale { get; set; }

    public Guid Thumbprint { get; set; }
    public int Node { get; set; }
    public string Port { get; set; }
    public CacheState State { get; set; }
    public CacheClusters Cluster { get; set; }
    /// <summary>
    /// Starts at MinValue until the map is first read or set, so a never-used cache compares as the
    /// oldest.
    /// </summary>
    public DateTime LastAccess = DateTime.MinValue;

    // Guard for _data only, not for the Cache object itself,
    // but IsDisposed/Dispose should be delegated to this outer object.
    private readonly Lock _gate = new();  // .NET 10 Lock type

    /// <summary>
    /// The path is built from the current project session on each access, so it changes if the
    /// project path or id changes.
    /// </summary>
    public string Filename => $"{ProjectSession.GetClusterPath(Cluster)}-{IoHelpers.GetFileStem(ProjectSession.ProjectPath)}-{ProjectSession.project.Id}-{this.Node}-{this.Port}.gcache";

    /// <summary>
    /// Called when shutting down to just dump the cache back to disk if it it warrants
    /// </summary>
    internal void FastOffload()
    {
        using var _ = _gate.EnterScope();
        ThrowIfDisposed();

        if (_data == null) return;

        // When the file on disk cannot be trusted, this falls back to a full Offload, which writes
        // the map before freeing it. The lock is reentrant, so the nested EnterScope in Offload
        // does not deadlock.
        if (!IsDiskCacheValid())
        {
            Offload();
            return;
        }

        try
        {
            ProgressTracker.Log($"{Cluster}(M{NodeQueries.NodeMap[this.Node].Name}): Fast offloading Map to disk for Port {this.Port}");
            Log.Debug($"{Cluster}(M{this.Node}-{NodeQueries.NodeMap[this.Node].Name}): Fast offloading Map to disk for Port {this.Port}");

            // The disk copy is already valid, so the map is freed from memory without writing.
            _data.Dispose();
            _data = null;
            this.State = CacheState.Offloaded;
        }
        catch (Exception ex)
        {
            // A failure marks the cache Valid even when _data was already disposed before the
            // throw.
            this.State = CacheState.Valid;
            ExceptionFormatter.QInfo(ex, "Error fast-offloading Map to disk. Port might be purged when asked for.");
        }
        finally
        {
            ProgressTracker.Log("");
        }
    }

    /// <summary>
    /// Used to internally reload data from disk during memory offload modes
    /// </summary>
    internal void Reload()
    {
        using var _ = _gate.EnterScope();
        ThrowIfDisposed();

        try
        {
            var f = Filename;
            if (!File.Exists(f))
            {
                // No file means nothing to reload, so any in-memory map is dropped and the cache
                // is marked Purged.
                var old = _data;
                _data = null;
                old?.Dispose();
                this.State = CacheState.Purged;
                return;
            }

            var n = NodeQueries.NodeMap[this.Node];
            ProgressTracker.Log($"{Cluster}(M{n.Name}): Reloading Map from disk for Port {this.Port}");
            Log.Debug($"{Cluster}(M{this.Node}): Reloading Map from disk for Port {this.Port}");
            var (map, meta) = op.LoadMap(f);
            var old2 = _data;
            // The new map is swapped in before the old one is disposed, so _data never refers to a
            // disposed map.
            _data = map;
            old2?.Dispose();

            Thumbprint = meta.Guid;

            var p = NodeGraphHub.FindInputPort(n, this.Port);
            // The input port's render intent and the node thumbprint are restored from the loaded
            // map so they match what is on disk.
            if (p != null) p.RenderIntent = map.Info.RenderIntent;
            n.Thumbprint = meta.Guid;
            
            this.State = CacheState.Valid;
            this.LastAccess = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            var old = _data;
            _data = null;
            old?.Dispose();

            this.State = CacheState.Purged;
            ExceptionFormatter.QInfo(ex, "Unable to purge or reload cache.");
        }
        finally
        {
            ProgressTracker.Log("");
        }
    }

    /// <summary>
    /// Offloads the Map to disk and removes it from RAM. Still takes time, but RAM is more valuable than seconds.
    /// RAM is either fast or not, it's hard to say disk is slow across all hardware aspects, but an upper 
    /// bound shortened for machines with little RAM is a nice timesaver on slower machines. ;)
    /// </summary>
	internal void Offload()
	{
        using var _ = _gate.EnterScope();
        ThrowIfDisposed();

        if (_data == null) return;
		
        try
        {
            ProgressTracker.Log($"{Cluster}(M{NodeQueries.NodeMap[this.Node].Name}): Offloading Map to disk for Port {this.Port}");
			Log.Debug($"{Cluster}(M{this.Node}-{NodeQueries.NodeMap[this.Node].Name}): Offloading Map to disk for Port {this.Port}");

			// Ensure directory exists
			Directory.CreateDirectory(Path.GetDirectoryName(Filename));
			
            // Writes to a temporary file and then moves it over the target, so a failed save does
            // not leave a partial .gcache file.
            string tmpPath = Filename + ".tmp";
            op.SaveMap(tmpPath, _data, new[] { new KeyValuePair<string, string>("Guid", Thumbprint.ToString("D")) });

            File.Move(tmpPath, Filename, overwrite: true);

            // Only moved when SaveMap produced a thumbnail next to the temporary file.
            var thumbTmp = Path.ChangeExtension(tmpPath, ".thumb");
            var thumbDst = Path.ChangeExtension(Filename, ".thumb");
            if (File.Exists(thumbTmp))
                File.Move(thumbTmp, thumbDst, overwrite: true);

            _data.Dispose();
            _data = null;
            this.State = CacheState.Offloaded;
        }
		catch (Exception ex)
		{
			this.State = CacheState.Valid;
            ExceptionFormatter.QInfo(ex, "Error offloading Map to disk. Port might be purged when asked for.");
		}
		finally
		{
			ProgressTracker.Log("");
		}
	}

	/// <summary>
	/// Same disk write as Offload, but the map stays in memory and State is left unchanged when the
	/// write succeeds.
	/// </summary>
	internal void Flush()
	{
		using var _ = _gate.EnterScope();
		ThrowIfDisposed();

		if (_data == null) return;
		
        try
		{
            ProgressTracker.Log($"{Cluster}(M{NodeQueries.NodeMap[this.Node].Name}): Flushing Map to disk for Port {this.Port}");
            Log.Debug($"{Cluster}(M{this.Node}-{NodeQueries.NodeMap[this.Node].Name}): Flushing Map to disk for Port {this.Port}");

            // Ensure directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(Filename));
			
            string tmpPath = Filename + ".tmp";
            op.SaveMap(tmpPath, _data, new[] { new KeyValuePair<string, string>("Guid", Thumbprint.ToString("D")) });

            File.Move(tmpPath, Filename, overwrite: true);

            var thumbTmp = Path.ChangeExtension(tmpPath, ".thumb");
            var thumbDst = Path.ChangeExtension(Filename, ".thumb");
            if (File.Exists(thumbTmp))
                File.Move(thumbTmp, thumbDst, overwrite: true);
        }
		catch (Exception ex)
		{
			this.State = CacheState.Valid;
			ExceptionFormatter.QInfo(ex, "Error offloading Map to disk. Port might be purged when asked for.");
		}
		finally
		{
			ProgressTracker.Log("");
		}
	}
	
	/// <summary>
	/// When invaliding an offloaded Map there's no need to load it first, just clean it up.
	/// </summary>
	internal void DeleteOffloaded()
	{
        using var _ = _gate.EnterScope();
        ThrowIfDisposed();

        Log.Debug($"{Cluster}(M{this.Node}): Deleting offloaded Map for Port {this.Port}");
        IoHelpers.DeleteFileIfExists(Filename);
        IoHelpers.DeleteFileIfExists(Path.ChangeExtension(Filename, ".thumb"));
        
        // Upkeep the cache state
        this.State = _data == null? CacheState.Purged : CacheState.Valid;
    }
	
    /// <summary>
    /// Get Map's final context without altering the cache record.
    /// </summary>
    public (Map, MetaDictionary)? GetBakedMap()
    {
        using var _ = _gate.EnterScope();
        ThrowIfDisposed();

        var f = Filename;

        if (!File.Exists(f)) return null;

        try
        {
            // Loads a separate copy; _data, State and LastAccess are not touched.
            return op.LoadMap(f);
        }
        catch (Exception ex)
        {
            ExceptionFormatter.QInfo(ex, "Failed to load offloaded map from disk.");
            return null;
        }
    }

    /// <summary>
    /// Map data. If Data is offloaded it is reloaded into memory as needed.
    /// A set will clear out the offload state.
    /// </summary>
	public Map? Data
	{
		get
		{
            using var _ = _gate.EnterScope();
            ThrowIfDisposed();

            if (_data == null)
            {
                // An offloaded cache returns null without reloading when the node's StateOverride
                // is 2.
                if (this.State == CacheState.Offloaded && (int)NodeQueries.NodeMap[this.Node].StateOverride == 2)
                    return null;

                // Reload may leave _data null (state Purged), so callers must handle a null
                // result.
                Reload();
            }

            LastAccess = DateTime.UtcNow;
            return _data;
		}
		set
		{
            using var _ = _gate.EnterScope();
            ThrowIfDisposed();

            var old = _data;
            _data = value;

            // Setting the same instance again must not dispose the map that is now current.
            if (!ReferenceEquals(old, value)) 
                old?.Dispose();
            
            this.State = _data != null? CacheState.Valid : CacheState.Purged;
            this.LastAccess = DateTime.UtcNow;
		}
	}
	
    private Map? _data = null;
    private int _disposed;   // 0 = alive, 1 = disposed (use Interlocked)

    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(Cache));
    }

    /// <summary>
    /// Clears the _data map, though might be reloaded later.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    // Can be called more times than needed. Wordy, but safe.
    // In short, this will dispose this elementt and _data property if needed.
    // Although actual dispose expected to be called onece.
    private void Dispose(bool disposing)
    {
        // Only the first caller proceeds. Later calls, including the finalizer, return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        using (_gate.EnterScope())
        {
            var d = _data;
            _data = null;

            if (d != null)
            {
                // The finalizer path also disposes the map, because the disposing flag is ignored.
                try { d.Dispose(); } catch { /* ignore one-time idle flushing issues */ }
            }

            State = CacheState.Purged;
        }
    }

    ~Cache() => Dispose(false);

    public void MarkStale(bool dispose = true)
    {
        using var _ = _gate.EnterScope();
        ThrowIfDisposed();
		IsStale = true;
        // Stale is always recorded. The map is freed only when dispose is requested and the cache
        // is currently Valid.
        if (!dispose || this.State != CacheState.Valid) return;
		
        var d = _data;
        _data = null;
        if (d is not null && !d.IsDisposed) d.Dispose();
        this.State = CacheState.Purged;
    }
}
