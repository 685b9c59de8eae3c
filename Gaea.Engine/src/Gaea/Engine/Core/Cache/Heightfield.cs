/*
 * Serializable heightfield that carries a float array along with a port name, a parent Guid and
 * stale and use-file flags. Both constructors end in KVT.M, and the 2D one first passes its input
 * through TVE.OC. Every property reads and writes through its own C delegate.
 */
using System;

using Gaea.Engine.Core.Cache;

using ImageMagick;

namespace Gaea.Engine.Core.Cache;

[Serializable]
public class Heightfield
{
	private float[] lb;

	private bool ld;

	/// <summary>
	/// The port name starts as "Output", the parent as Guid.Empty and lc as true.
	/// </summary>
	private string kz = "Output";

	private Guid la = Guid.Empty;

	private bool lc = true;

	public Heightfield(float[,] data)
	{
		A.KVT.M(this, A.TVE.OC(data));
	}

	public Heightfield(float[] data)
	{
		A.KVT.M(this, data);
	}

	public string Port
	{
		get
		{
			return A.FAV.C.Invoke(this);
		}
		set
		{
			A.NAV.C.Invoke(this, value);
		}
	}

	public Guid Parent
	{
		get
		{
			return A.BAV.C.Invoke(this);
		}
		set
		{
			A.WAV.C.Invoke(this, value);
		}
	}

	public float[] Data
	{
		get
		{
			return A.LAV.C.Invoke(this);
		}
		set
		{
			A.JAV.C.Invoke(this, value);
		}
	}

	/// <summary>
	/// GetData and the Data getter call different delegates, RTV.C and LAV.C, so check both before
	/// treating them as the same.
	/// </summary>
	public float[] GetData()
	{
		return A.RTV.C.Invoke(this);
	}

	/// <summary>
	/// MagickImage implements IDisposable, so whoever ends up holding the returned image must
	/// dispose it.
	/// </summary>
	public MagickImage ToImage()
	{
		return A.CTV.C.Invoke(this);
	}

	public bool IsStale
	{
		get
		{
			return A.STV.C.Invoke(this);
		}
		set
		{
			A.ETV.C.Invoke(this, value);
		}
	}

	public bool UseFile
	{
		get
		{
			return A.ATV.C.Invoke(this);
		}
		set
		{
			A.TTV.C.Invoke(this, value);
		}
	}
}
