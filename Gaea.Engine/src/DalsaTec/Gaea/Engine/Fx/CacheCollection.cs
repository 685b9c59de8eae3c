using System;
using System.Collections.Generic;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// Collection of caches keyed by name
    /// </summary>
    public class CacheCollection : Dictionary<string, Cache>
    {
        /// <summary>
        /// Gets or sets the unique identifier for this cache state
        /// </summary>
        public Guid CacheId { get; set; }
    }
}
