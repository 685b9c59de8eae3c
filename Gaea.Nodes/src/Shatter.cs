/*
 * Shatters the incoming heightfield. Build passes the Shatters count, Size, Coverage and Seed to
 * the engine's Shatter extension on the input map and commits the result.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Shatter")]
[ShortCode("tt")]
[Family("Structure")]
[Classification(Classification.Primary)]
[Toolbox(NodeCategory.Generate)]
public class Shatter : Node
{
	private int _shatters;

	private float _size;

	private float _coverage;

	private int _seed;

	public Shatter()
	{
		_shatters = 7;
		_size = 0.8f;
		_coverage = 0.5f;
		// Each new node draws its own random seed, so fresh instances differ until Seed is set.
		_seed = Global.GetRandomSeed();
		base.Name = "Shatter";
	}

	[Parameter(6f, 4f, 50f)]
	public int Shatters
	{
		get
		{
			return _shatters;
		}
		set
		{
			_shatters = value;
		}
	}

	[Parameter(0.8f, 0f, 2f)]
	public float Size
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

	[Parameter(0.5f, 0f, 1f)]
	public float Coverage
	{
		get
		{
			return _coverage;
		}
		set
		{
			_coverage = value;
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

	internal override void Build()
	{
		Commit(In.AsHeightfield().Shatter(Shatters, Size, Coverage, Seed));
	}
}
