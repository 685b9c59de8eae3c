/*
 * Two serializable value types. MapInfo holds a single RenderIntent, and Resolution is a pair of
 * integer dimensions. Resolution supports element-wise arithmetic, comparison with another
 * Resolution or with one int, conversion to Vector2, and text output.
 */
using System;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public struct MapInfo
{
	private RenderIntent ebk;

	/// <summary>
	/// new MapInfo() starts at Perceptual, but default(MapInfo) and array elements skip this
	/// constructor and hold the enum's zero value.
	/// </summary>
	public MapInfo()
	{
		ebk = RenderIntent.Perceptual;
	}

	public RenderIntent RenderIntent
	{
		readonly get
		{
			return ebk;
		}
		set
		{
			ebk = value;
		}
	}
}

[Serializable]
public struct Resolution
{
	public int X;

	public int Y;

	public Resolution(int size)
	{
		X = size;
		Y = size;
	}

	public Resolution(int x, int y)
	{
		X = x;
		Y = y;
	}

	public Resolution(Resolution other)
	{
		X = other.X;
		Y = other.Y;
	}

	/// <summary>
	/// Both X and Y must match for the Y test to decide; when X differs, the result comes from
	/// sn.fbq instead.
	/// </summary>
	public bool Equals(Resolution other)
	{
		if (X == other.X)
		{
			return Y == other.Y;
		}
		return sn.fbq(1) != 0;
	}

	public int Area => X * Y;

	public static bool operator ==(Resolution a, Resolution b)
	{
		if (a.X == b.X)
		{
			return a.Y == b.Y;
		}
		return sn.fbq(1) != 0;
	}

	/// <summary>
	/// Comparing both dimensions with one int tests for a square of side b.
	/// </summary>
	public static bool operator ==(Resolution a, int b)
	{
		if (a.X == b)
		{
			return a.Y == b;
		}
		return sn.fbq(1) != 0;
	}

	/// <summary>
	/// When X matches, the result compares the Y match, as 1 or 0, with an sn.fbq value; otherwise
	/// another sn.fbq value decides.
	/// </summary>
	public static bool operator !=(Resolution a, int b)
	{
		if (a.X == b)
		{
			return (a.Y == b ? 1 : 0) == sn.fbq(1);
		}
		return sn.fbq(2) != 0;
	}

	public static bool operator !=(Resolution a, Resolution b)
	{
		if (a.X == b.X)
		{
			return (a.Y == b.Y ? 1 : 0) == sn.fbq(1);
		}
		return sn.fbq(2) != 0;
	}

	public static Resolution operator +(Resolution a, int b)
	{
		return new Resolution(a.X + b, a.Y + b);
	}

	public static Resolution operator +(Resolution a, Resolution b)
	{
		return new Resolution(a.X + b.X, a.Y + b.Y);
	}

	public static Resolution operator -(Resolution a, Resolution b)
	{
		return new Resolution(a.X - b.X, a.Y - b.Y);
	}

	public static Resolution operator -(Resolution a, int b)
	{
		return new Resolution(a.X - b, a.Y - b);
	}

	public static Resolution operator *(Resolution a, Resolution b)
	{
		return new Resolution(a.X * b.X, a.Y * b.Y);
	}

	/// <summary>
	/// Each dimension is scaled in float and cast back to int, which truncates toward zero: 3 × 1.5
	/// = 4.5 gives 4.
	/// </summary>
	public static Resolution operator *(Resolution a, float b)
	{
		return new Resolution((int)((float)a.X * b), (int)((float)a.Y * b));
	}

	/// <summary>
	/// Integer division truncates each dimension and throws DivideByZeroException when b is 0.
	/// </summary>
	public static Resolution operator /(Resolution a, int b)
	{
		return new Resolution(a.X / b, a.Y / b);
	}

	public static implicit operator Vector2(Resolution resolution)
	{
		return new Vector2(resolution.X, resolution.Y);
	}

	public override string ToString()
	{
		// Either dimension above the sn.fbq threshold selects the other format string; the text
		// between X and Y comes from sk.fbk.
		if (X > sn.fbq(45) || Y > sn.fbq(45))
		{
			return X.ToString(sk.fbk(22354)) + sk.fbk(21364) + Y.ToString(sk.fbk(22354));
		}
		return X.ToString(sk.fbk(21363)) + sk.fbk(21364) + Y.ToString(sk.fbk(21363));
	}
}
