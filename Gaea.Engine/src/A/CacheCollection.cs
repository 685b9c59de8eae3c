/*
 * Maps node Guids to CacheManager instances, because it is a Dictionary keyed by Guid, and adds
 * cache operations that take a node id, a key and a CacheLevel. Each method passes this collection
 * first, then its own arguments in order, to the C member of a separate type. It returns that
 * result unchanged, so what happens on a missing node or key is decided there.
 */
using System;
using System.Collections.Generic;

using Gaea.Engine.Core.Cache;

namespace A;

public class CacheCollection : Dictionary<Guid, CacheManager>
{
	public Heightfield Get(Guid node, string key, CacheLevel level)
	{
		return VAV.C.Invoke(this, node, key, level);
	}

	/// <summary>
	/// By default it clears every level and passes collect as true; the flag is only handed on and
	/// never read here.
	/// </summary>
	public void Clear(CacheLevel level = CacheLevel.All, bool collect = true)
	{
		IAV.C.Invoke(this, level, collect);
	}

	public void ClearNode(Guid node, CacheLevel level = CacheLevel.All)
	{
		QAV.C.Invoke(this, node, level);
	}

	public Heightfield Find(Guid node, string key)
	{
		return DAV.C.Invoke(this, node, key);
	}

	public Heightfield Lookup(Guid node, string key)
	{
		return GAV.C.Invoke(this, node, key);
	}

	public Heightfield Store(Guid node, string key, Heightfield heightfield, CacheLevel level = CacheLevel.All)
	{
		return YAV.C.Invoke(this, node, key, heightfield, level);
	}

	/// <summary>
	/// This overload adds an original heightfield, and XAV.C receives heightfield before original.
	/// </summary>
	public Heightfield Store(Guid node, string key, Heightfield heightfield, Heightfield original, CacheLevel level = CacheLevel.All)
	{
		return XAV.C.Invoke(this, node, key, heightfield, original, level);
	}

	public void Invalidate(Guid node, string key, CacheLevel level)
	{
		HAV.C.Invoke(this, node, key, level);
	}

	public CacheLevel GetLevel(Guid node, string key)
	{
		return KAV.C.Invoke(this, node, key);
	}

	public void Set(Guid node, string key, CacheLevel level, Heightfield heightfield, string tag = "")
	{
		UAV.C.Invoke(this, node, key, level, heightfield, tag);
	}

	public void Reset(bool collect = true)
	{
		OAV.C.Invoke(this, collect);
	}
}
