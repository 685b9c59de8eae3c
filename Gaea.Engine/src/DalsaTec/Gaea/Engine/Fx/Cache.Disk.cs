namespace DalsaTec.Gaea.Engine.Fx;

public partial class Cache
{
    /// <summary>True when the cache's file is on disk, so a fast offload can drop the map from memory.</summary>
    internal bool IsDiskCacheValid() => File.Exists(Filename);
}
