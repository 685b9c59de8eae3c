/*
 * Stores build resolutions and edge blending, and derives bucket layout values that are left out
 * of JSON.
 */
using System;
using Newtonsoft.Json; 
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public sealed class BuildSizingSettings
{
	private int fko = NumericConstants.Int(181);

	private int fkp = NumericConstants.Int(181);

	private int fkq = NumericConstants.Int(181);

	private float fkr = 0.25f;

	public int Resolution
	{
		get
		{
			return fko;
		}
		set
		{
			fko = value;
		}
	}

	public int BakeResolution
	{
		get
		{
			return fkp;
		}
		set
		{
			fkp = value;
		}
	}

	public int BucketResolution
	{
		get
		{
			return fkq;
		}
		set
		{
			fkq = value;
		}
	}

	public float EdgeBlending
	{
		get
		{
			return fkr;
		}
		set
		{
			fkr = value;
		}
	}

	/// <summary>
	/// Integer division: 4096 / 1024 gives 4, 1000 / 300 gives 3, and a BucketResolution of 0
	/// throws DivideByZeroException.
	/// </summary>
	[JsonIgnore]
	public int BucketCount => Resolution / BucketResolution;

	/// <summary>
	/// The cast truncates toward zero: 1024 * 0.25 gives 256.
	/// </summary>
	[JsonIgnore]
	public int EdgeSize => (int)((float)BucketResolution * EdgeBlending);

	/// <summary>
	/// Adds the edge on both sides: 1024 + 2 * 256 = 1536.
	/// </summary>
	[JsonIgnore]
	public int BucketSizeWithMargin => BucketResolution + EdgeSize * 2;
}
