using DalsaTec.Gaea.Engine.Scoping;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Specifies the resolution request context from a node
/// </summary>
public class BuildContext
{
    private BuildContextType fType;
    private Resolution fResolution;
    private CacheClusters fCluster;
    private bool fAllowLocalRes;
    private Bucket fTile;
    /// <summary>
    /// Constructor
    /// </summary>
    public BuildContext()
    {
        // The base resolution is assigned first so the field is never null, then it is replaced by
        // the requested value.
        fResolution = new Resolution(Parameters.BASE_RESOLUTION);
        fAllowLocalRes = false;
        // The default constructor reads the current project session, so it fails or goes stale
        // when no terrain state is loaded.
        Resolution = new Resolution(ProjectSession.CurrentTerrainState.PreviewResolution);
    }

    /// <summary>
    /// Constructor with specified resolution
    /// </summary>
    public BuildContext(Resolution resolution)
    {
        fResolution = new Resolution(Parameters.BASE_RESOLUTION);
        fAllowLocalRes = false;
        // A null argument is stored as given, which replaces the base resolution set just above.
        this.Resolution = resolution;
    }

    /// <summary>
    /// Gets/sets the rendering context type
    /// </summary>
    public BuildContextType Type
    {
        get { return fType; }
        set { fType = value; }
    }

    /// <summary>
    /// Gets/Sets the requested resolution
    /// </summary>
    public Resolution Resolution
    {
        get { return fResolution; }
        set { fResolution = value; }
    }


    /// <summary>
    /// Gets/Sets the requested cache cluster to store into if EXPORT
    /// </summary>
    public CacheClusters Cluster
    {
        get { return fCluster; }
        set { fCluster = value; }
    }


    /// <summary>
    /// Gets/Sets a flag indicating if this request allows non-main project resolutions (True) or only
    /// project resolutions (False)
    /// </summary>
    public bool AllowLocalResolutions
    {
        get { return fAllowLocalRes; }
        set { fAllowLocalRes = value; }
    }

    /// <summary>
    /// Gets/Sets the current tile being rendered
    /// </summary>
    public Bucket Tile
    {
        get{ return fTile; }
        set{ fTile = value; }
    }

}

/// <summary>
/// A portable build context that can be moved between node space
/// </summary>
public class PortableBuildContext : BuildContext
{
    /// <summary>
    /// Constructor
    /// </summary>
    public PortableBuildContext()
    {
        // The base constructor has already set the same preview resolution. Type is then fixed to
        // EXPLICIT, so portable contexts never carry the base default.
        Resolution = new Resolution(ProjectSession.CurrentTerrainState.PreviewResolution);
        Type = BuildContextType.EXPLICIT;
    }

    /// <summary>
    /// Keyed by node id, with each entry a collection of caches keyed by port name.
    /// </summary>
    private Dictionary<int, CacheCollection> fLocal = new();
    /// <summary>
    /// Constructor
    /// </summary>
    public PortableBuildContext(Resolution resolution)
    {
        this.Resolution = resolution;
        Type = BuildContextType.EXPLICIT;
    }

    /// <summary>
    /// Gets/Sets the local cache
    /// </summary>
    public Dictionary<int, CacheCollection> Local
    {
        get { return fLocal; }
        set { fLocal = value; }
    }

    /// <summary>
    /// Requests a cache for a node or null if there isn't any
    /// </summary>
    /// <param name="id">Node ID</param>
    /// <param name="port">Port name</param>
    /// <returns>A cache or null</returns>
    public Cache GetCache(int id, string port)
    {
        // An unknown node and an unknown port both give null, so a null result cannot tell the two
        // apart.
        if (!Local.ContainsKey(id))
            return null;
        Local[id].TryGetValue(port, out var cache);
        return cache;
    }

    /// <summary>
    /// Adds a reference to a node's cache
    /// </summary>
    public void AddCache()
    {

    }

    /// <summary>
    /// Destroys all cached data in me
    /// </summary>
    public void PurgeCache()
    {
        // Every cache is disposed before the collections are cleared, so none stay referenced
        // after disposal. Callers must not use caches taken from GetCache after a purge.
        foreach (var cache in Local)
        {
            foreach (var t in cache.Value)
            {
                t.Value.Dispose();
            }

            cache.Value.Clear();
        }
        Local.Clear();
    }
}
