/*
 * Naming settings for tiles: a Pattern that defaults to "%X_%Y", plus two flags, PadDigits and
 * ZeroIndex, both false by default.
 */
using System;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public sealed class TileNamingSettings
{
	private bool fkx;

	private bool fky = false;

	private string fkz = "%X_%Y";

	/// <summary>
	/// Tile numbers are expanded for a grid four times finer (read when tile names are built).
	/// </summary>
	public bool OptimizeX4 { get; set; }

	public bool PadDigits
	{
		get
		{
			return fkx;
		}
		set
		{
			fkx = value;
		}
	}

	public bool ZeroIndex
	{
		get
		{
			return fky;
		}
		set
		{
			fky = value;
		}
	}

	public string Pattern
	{
		get
		{
			return fkz;
		}
		set
		{
			fkz = value;
		}
	}
}
