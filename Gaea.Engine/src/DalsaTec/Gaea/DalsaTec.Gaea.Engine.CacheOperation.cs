using System;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// what to do with a cache that's been bypassed
    /// </summary>
    public enum CacheOperation : Int32
    {
        /// <summary>
        /// only settings check is done and cache is loaded if it checks out
        /// </summary>
        Bake = 0,
        /// <summary>
        /// always load the cache without settings check
        /// </summary>
        Freeze = 1,
        /// <summary>
        /// calculate remaining levels above the cached level
        /// </summary>
        HD = 2,
    }
}
