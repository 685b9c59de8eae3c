/*
 * Builds a plates landscape with Landscapes.Plates using scale, range, falloff, warp, angle and
 * seed. When an input is connected, the result is multiplied by that input map.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Family("Landscape"), Name("Plates"), ShortCode("pl"), Toolbox(NodeCategory.Sculpt), Classification(Classification.Flexible), RequiresBaking]
public class Plates : Node
{
	private float _angle;

	private float _scale = 0.5f;

	private float _range = 0.5f;

	private float _falloff = 0.5f;

	private float _warp = 0.5f;

	private int _seed = Global.GetRandomSeed();

	/// <summary>
	/// The range stops just short of 0 and 1, so Scale never reaches either end exactly.
	/// </summary>
	[Parameter(0.5f, 0.0001f, 0.9999f)]
	public float Scale
	{
		get
		{
			return _scale;
		}
		set
		{
			_scale = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Range
	{
		get
		{
			return _range;
		}
		set
		{
			_range = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Falloff
	{
		get
		{
			return _falloff;
		}
		set
		{
			_falloff = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Warp
	{
		get
		{
			return _warp;
		}
		set
		{
			_warp = value;
		}
	}

	[Parameter(0f, 0f, 360f)]
	public float Angle
	{
		get
		{
			return _angle;
		}
		set
		{
			_angle = value;
		}
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get
		{
			return _seed;
		}
		set
		{
			_seed = value;
		}
	}

	public Plates()
	{
		base.Name = "Plates";
	}

	internal override void Build()
	{
		// Only the X resolution is passed as the map size.
		Map map = Landscapes.Plates(base.context.Resolution.X, Scale, Range, Falloff, Warp, Angle, Seed);
		// A connected input scales the plates pixel by pixel. Black input areas remove them.
		if (base.In.IsConnected)
		{
			map *= base.In.GetMap();
		}
		Commit(map, true, true);
	}
}
