/*
 * Describes one viewport refresh as a struct with a size, a cache level and a soft-update flag,
 * each read and written through its own delegate.
 */
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Types;

namespace A;

public struct ViewportUpdate
{
	private bool softUpdate;

	private Vector2D size;

	private CacheLevel level;

	/// <summary>
	/// Level defaults to Preview and softUpdate to false. Each value is stored by an S call that
	/// takes the struct by ref, so the write lands on this value and not on a copy.
	/// </summary>
	public ViewportUpdate(Vector2D size, CacheLevel level = CacheLevel.Preview, bool softUpdate = false)
	{
		QVT.S(ref this, size);
		IVT.S(ref this, level);
		VVT.S(ref this, softUpdate);
	}

	public bool SoftUpdate
	{
		get
		{
			return TEV.C.Invoke(ref this);
		}
		set
		{
			ZEV.C.Invoke(ref this, value);
		}
	}

	public Vector2D Size
	{
		get
		{
			return MEV.C.Invoke(ref this);
		}
		set
		{
			PEV.C.Invoke(ref this, value);
		}
	}

	public CacheLevel Level
	{
		get
		{
			return VEV.C.Invoke(ref this);
		}
		set
		{
			IEV.C.Invoke(ref this, value);
		}
	}

	/// <summary>
	/// Width and Height are read-only and come from QEV.C and DEV.C applied to this struct.
	/// </summary>
	public int Width
	{
		get
		{
			return QEV.C.Invoke(ref this);
		}
	}

	public int Height
	{
		get
		{
			return DEV.C.Invoke(ref this);
		}
	}
}
