/*
 * Maps each layer Guid to its own CacheManager and forwards heightfield reads, writes and
 * invalidation to the matching manager. Get, GetHighestBuild, GetPreviewBuild and IsBuildAvailable
 * return null or CacheLevel.None for an unknown Guid. ClearHeightfields and both
 * GetMaskedHeightfield overloads index the dictionary directly, so they throw KeyNotFoundException
 * instead. SetHeightfield creates a manager on first write, and Recreate rebuilds the managers
 * from the layers held by LayerService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Gaea.Core;
using Gaea.Engine.Core.Common;
using Gaea.Engine.Core.Common.Tasks;
using Gaea.Engine.Core.Events;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Services;
using NLog;

namespace Gaea.Engine.Core.Cache
{
    public class GlobalCache : Dictionary<Guid, CacheManager>
    {
        public GlobalCache()
        {
        }

        public Heightfield Get(Guid guid, string port, CacheLevel level)
        {
            if (!ContainsKey(guid))
            {
                return null;
            }
            return base[guid].GetHeightfield(port, level);
        }

        public void ClearAllHeightFields(CacheLevel level = CacheLevel.All, bool gc = true)
        {
            foreach (CacheManager value in Values)
            {
                value.ClearHeightfields(level, gc);
            }
        }

        public void ClearHeightfields(Guid guid, CacheLevel level = CacheLevel.All)
        {
            base[guid].ClearHeightfields(level, true);
        }

        public Heightfield GetHighestBuild(Guid guid, string id)
        {
            if (!ContainsKey(guid))
            {
                return null;
            }
            return base[guid].GetHighestBuild(id);
        }

        public Heightfield GetPreviewBuild(Guid guid, string id)
        {
            if (!ContainsKey(guid))
            {
                return null;
            }
            return base[guid].GetHeightfield(id, CacheLevel.Preview);
        }

        public Heightfield GetMaskedHeightfield(Guid guid, string id, Heightfield previous, CacheLevel level = CacheLevel.All)
        {
            return base[guid].GetMaskedHeightfield(id, previous, level);
        }

        public Heightfield GetMaskedHeightfield(Guid guid, string id, Heightfield previous, Heightfield mask, CacheLevel level = CacheLevel.All)
        {
            return base[guid].GetMaskedHeightfield(id, previous, mask, level);
        }

        public void InvalidateBuild(Guid layer, string port, CacheLevel level)
        {
            if (ContainsKey(layer))
            {
                base[layer].InvalidateBuild(port, level);
            }
        }

        public CacheLevel IsBuildAvailable(Guid guid, string id)
        {
            if (!ContainsKey(guid))
            {
                return CacheLevel.None;
            }
            return base[guid].IsBuildAvailable(id);
        }

        public void SetHeightfield(Guid guid, string id, CacheLevel level, Heightfield hf, string hash = "")
        {
            // Stamps the layer Guid and port id onto the heightfield itself before storing it, so
            // the stored object records where it lives.
            hf.Guid = guid;
            hf.Id = id;
            if (!ContainsKey(guid))
            {
                Guid key = guid;
                CacheManager cacheManager = new CacheManager();
                cacheManager.Hash = hash;
                Add(key, cacheManager);
            }
            base[guid].SetHeightfield(id, level, hf);
            // The hash is overwritten on every call, including with the empty default when no hash
            // is passed, not only when the manager is first created.
            base[guid].Hash = hash;
        }

        public void Recreate(bool clear = true)
        {
            // With clear, every manager drops its heightfields before the dictionary is emptied.
            // Without it, existing managers stay and only layers lacking an entry get one, so
            // entries for Guids no longer in LayerService remain.
            if (clear)
            {
                foreach (CacheManager value in Values)
                {
                    value.ClearHeightfields(CacheLevel.All, true);
                }
                Clear();
            }
            foreach (LayerBase item in LayerService.Instance.Layers)
            {
                if (!ContainsKey(item.Guid))
                {
                    Guid key = item.Guid;
                    CacheManager cacheManager = new CacheManager();
                    // Seeds the new manager's hash from the layer's parameters only.
                    cacheManager.Hash = item.GetHash(paramsOnly: true);
                    Add(key, cacheManager);
                }
            }
            // Requests a non-blocking, optimized collection of generations 0 and 1 to reclaim
            // dropped heightfield buffers; the runtime may decide not to collect.
            GC.Collect(1, GCCollectionMode.Optimized, false);
        }
    }
}
