/*
 * Scatters pockmarks over the incoming heightfield. Build hands the input, the render width from
 * the context and every setting to a single engine routine, then commits the map it returns; the
 * properties only store values between builds.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Pockmarks")]
[ShortCode("pck")]
[Family("Scatter")]
[Classification(Classification.Primary)]
[Toolbox(NodeCategory.Generate)]
public class Pockmarks : Node
{
	private Float2 _size = new Float2(0.4f, 0.75f);

	private float _scale = 0.6f;

	private float _height = 1f;

	private float _density = 0.5f;

	private float _multiplier = 1f;

	private bool _invert;

	/// <summary>
	/// Each new node draws its own random seed, so two fresh instances give different patterns
	/// until Seed is set.
	/// </summary>
	private int _seed = Global.GetRandomSeed();

	[Group("Pockmarks")]
	[Parameter(0.4f, 0.75f, 0f, 1f)]
	public Float2 Size
	{
		get
		{
			return _size;
		}
		set
		{
			_size = value;
		}
	}

	[Parameter(0.6f, 0f, 1f)]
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

	/// <summary>
	/// Users see this as Depth, while the code keeps the Height name.
	/// </summary>
	[Name("Depth")]
	[Parameter(1f, 0.0001f, 3f)]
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

	[Parameter(0.5f, 0.0001f, 1f)]
	public float Density
	{
		get
		{
			return _density;
		}
		set
		{
			_density = value;
		}
	}

	[Parameter(0.5f, 0.0001f, 10f)]
	public float Multiplier
	{
		get
		{
			return _multiplier;
		}
		set
		{
			_multiplier = value;
		}
	}

	[Parameter(false, 0f, 1f)]
	public bool Invert
	{
		get
		{
			return _invert;
		}
		set
		{
			_invert = value;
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

	public Pockmarks()
	{
		base.Name = "Pockmarks";
	}

	internal override void Build()
	{
		// Only Resolution.X is passed, so the routine gets the width alone as its resolution.
		Map map = Migrated.PockmarksProces(In.AsHeightfield(), base.context.Resolution.X, Seed, Size, Scale, Height, Density, Multiplier, Invert);
		Commit(map);
	}
}
