/*
 * Per-node cache that holds heightfields by string key in three dictionaries, preview,
 * intermediate and final, plus a hash string and a byte array for a 2D preview. The three
 * dictionaries are NonSerialized, so binary serialization keeps only kx and ky. On BinaryFormatter
 * deserialization field initializers do not run, so those dictionaries come back null. Each
 * instance member forwards this instance and its arguments to a C delegate and returns its result.
 */
using System;
using System.Collections.Generic;

using Gaea.Engine.Core.Cache;

namespace Gaea.Engine.Core.Cache;

[Serializable]
public class CacheManager
{
	[NonSerialized]
	private Dictionary<string, Heightfield> preview = new Dictionary<string, Heightfield>();

	[NonSerialized]
	private Dictionary<string, Heightfield> intermediate = new Dictionary<string, Heightfield>();

	[NonSerialized]
	private Dictionary<string, Heightfield> final = new Dictionary<string, Heightfield>();

	private string kx;

	private byte[] ky;

	public string Hash
	{
		get
		{
			return A.GEV.C.Invoke(this);
		}
		set
		{
			A.YEV.C.Invoke(this, value);
		}
	}

	public byte[] Preview2D
	{
		get
		{
			return A.XEV.C.Invoke(this);
		}
		set
		{
			A.HEV.C.Invoke(this, value);
		}
	}

	public Dictionary<string, Heightfield> Preview
	{
		get
		{
			return A.KEV.C.Invoke(this);
		}
		set
		{
			A.UEV.C.Invoke(this, value);
		}
	}

	public Dictionary<string, Heightfield> Intermediate
	{
		get
		{
			return A.OEV.C.Invoke(this);
		}
		set
		{
			A.FEV.C.Invoke(this, value);
		}
	}

	public Dictionary<string, Heightfield> Final
	{
		get
		{
			return A.NEV.C.Invoke(this);
		}
		set
		{
			A.BEV.C.Invoke(this, value);
		}
	}

	public Heightfield Find(string key)
	{
		return A.WEV.C.Invoke(this, key);
	}

	public void Remove(string key)
	{
		A.LEV.C.Invoke(this, key);
	}

	/// <summary>
	/// The level defaults to CacheLevel.All; JEV.C receives the key, the heightfield and the level
	/// in that order.
	/// </summary>
	public Heightfield Store(string key, Heightfield heightfield, CacheLevel level = CacheLevel.All)
	{
		return A.JEV.C.Invoke(this, key, heightfield, level);
	}

	/// <summary>
	/// Same as the overload above, but it also passes an original heightfield after the new one to
	/// RAV.C.
	/// </summary>
	public Heightfield Store(string key, Heightfield heightfield, Heightfield original, CacheLevel level = CacheLevel.All)
	{
		return A.RAV.C.Invoke(this, key, heightfield, original, level);
	}

	/// <summary>
	/// It is static and gets no instance. Result is the only mutable array among its parameters,
	/// because first, second and weights are passed as read-only lists.
	/// </summary>
	private static Heightfield Merge(IReadOnlyList<float> first, IReadOnlyList<float> second, float[] result, IReadOnlyList<float> weights)
	{
		return A.CAV.C.Invoke(first, second, result, weights);
	}

	public Heightfield Get(string key, CacheLevel level = CacheLevel.All)
	{
		return A.SAV.C.Invoke(this, key, level);
	}

	public void Set(string key, CacheLevel level, Heightfield heightfield)
	{
		A.EAV.C.Invoke(this, key, level, heightfield);
	}

	public CacheLevel GetLevel(string key)
	{
		return A.AAV.C.Invoke(this, key);
	}

	/// <summary>
	/// Data is passed by ref, so TAV.C can replace the caller's array reference as well as its
	/// contents.
	/// </summary>
	public void StorePreview2D(ref byte[] data)
	{
		A.TAV.C.Invoke(this, ref data);
	}

	public void Invalidate(string key, CacheLevel level)
	{
		A.ZAV.C.Invoke(this, key, level);
	}

	/// <summary>
	/// By default it clears every level with collect true, and both values go to MAV.C unchanged.
	/// </summary>
	public void Clear(CacheLevel level = CacheLevel.All, bool collect = true)
	{
		A.MAV.C.Invoke(this, level, collect);
	}

	public bool HasData()
	{
		return A.PAV.C.Invoke(this);
	}
}
