/*
 * Describes tiled output as per-tile resolution, tiles per axis, overlapping pixels, naming
 * settings and a Y flip. Two derived values are not serialized.
 */
using System;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services;
using Serilog;
 
namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public sealed class BuildTileSettings
{
	private int fks = NumericConstants.Int(50);

	private int fkt = NumericConstants.Int(5);

	private int fku;

	private TileNamingSettings fkv = new TileNamingSettings();

	private bool fkw;

	public int Resolution
	{
		get
		{
			return fks;
		}
		set
		{
			fks = value;
		}
	}

	public int CountPerAxis
	{
		get
		{
			return fkt;
		}
		set
		{
			fkt = value;
		}
	}

	public int OverlappingPixels
	{
		get
		{
			return fku;
		}
		set
		{
			fku = value;
		}
	}

	public TileNamingSettings Naming
	{
		get
		{
			return fkv;
		}
		set
		{
			fkv = value;
		}
	}

	/// <summary>
	/// Tiles form a square grid, so 4 per axis gives 16 tiles.
	/// </summary>
	[JsonIgnore]
	public int TotalTiles => CountPerAxis * CountPerAxis;

	/// <summary>
	/// Resolution is per tile here: 4 tiles of 1024 give 4096.
	/// </summary>
	[JsonIgnore]
	public int WorldResolution => CountPerAxis * Resolution;

	public bool FlipY
	{
		get
		{
			return fkw;
		}
		set
		{
			fkw = value;
		}
	}
}
