/*
 * Builds a ridge landscape with Landscapes.Ridge using scale, height, definition, seed and
 * separate X and Y scale factors. When an input is connected, the result is multiplied by that
 * input map.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Family("Landscape"), Name("Ridge"), ShortCode("ri"), Toolbox(NodeCategory.Sculpt), Classification(Classification.Flexible), RequiresBaking]
public class Ridge : Node
{
	private float _scale = 0.75f;

	private float _height = 0.6f;

	private float _definition = 0.4f;

	private int _seed = Global.GetRandomSeed();

	private float _scaleX = 1f;

	private float _scaleY = 1f;

	[Parameter(0.75f, 0.0001f, 1f)]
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

	[Parameter(0.6f, 0.0001f, 2f)]
	public float Height
	{
		get
		{
			return _height;
		}
		set
		{
			_height = value;
		}
	}

	/// <summary>
	/// Definition cannot go below 0.25.
	/// </summary>
	[Parameter(0.4f, 0.25f, 1f)]
	public float Definition
	{
		get
		{
			return _definition;
		}
		set
		{
			_definition = value;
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

	/// <summary>
	/// ScaleX and ScaleY stretch the ridge pattern along each axis independently, from 0.0001 up to
	/// 2.5.
	/// </summary>
	[Group("Advanced", GroupType.Visibility)]
	[Parameter(1f, 0.0001f, 2.5f)]
	public float ScaleX
	{
		get
		{
			return _scaleX;
		}
		set
		{
			_scaleX = value;
		}
	}

	[Parameter(1f, 0.0001f, 2.5f)]
	public float ScaleY
	{
		get
		{
			return _scaleY;
		}
		set
		{
			_scaleY = value;
		}
	}

	public Ridge()
	{
		base.Name = "Ridge";
	}

	internal override void Build()
	{
		// Only the X resolution is passed as the map size.
		Map map = Landscapes.Ridge(base.context.Resolution.X, Scale, Height, Definition, Seed, ScaleX, ScaleY);
		// A connected input masks the ridge by multiplication, so zero input flattens it.
		if (base.In.IsConnected)
		{
			map *= base.In.GetMap();
		}
		Commit(map, true, true);
	}
}
