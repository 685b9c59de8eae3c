/*
 * Scatters pockmarks over the incoming heightfield. Build passes the raw input, the X size of the
 * current resolution and the seed to one engine routine, followed by every setting in a fixed
 * order. It commits the map that routine returns. The node keeps no state beyond its settings, so
 * each Build depends only on the input and these values.
 */
#pragma warning disable
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Map = DalsaTec.Gaea.Engine.Map;

namespace DalsaTec.Gaea.Nodes;

[Family("Scatter")]
[Name("Pockmarks")]
[ShortCode("pck")]
[Toolbox(NodeCategory.Assets)]
[Classification(Classification.BuiltIn)]
public class Pockmarks : Node
{
	private bool invert = false;

	private Float2 size = new Float2(0.4f, 0.75f);

	private float scale = 0.6f;

	private float height = 1f;

	private float density = 0.5f;

	private float multiplier = 1f;

	/// <summary>
	/// Drawn once per instance at construction. The Seed property replaces it, and that value goes
	/// to the routine on every Build.
	/// </summary>
	private int seed = Global.GetRandomSeed();

	[Group("Pockmarks", GroupType.Start)]
	[Parameter(0.4f, 0.75f, 0f, 1f)]
	public Float2 Size
	{
		get
		{
			return size;
		}
		set
		{
			size = value;
		}
	}

	[Parameter(0.6f, 0f, 1f)]
	public float Scale
	{
		get
		{
			return scale;
		}
		set
		{
			scale = value;
		}
	}

	/// <summary>
	/// Shown to users as Depth. Its lower bound sits just above zero rather than at zero, as do
	/// those of Density and Multiplier.
	/// </summary>
	[Parameter(1f, 0.0001f, 3f)]
	[Name("Depth")]
	public float Height
	{
		get
		{
			return height;
		}
		set
		{
			height = value;
		}
	}

	[Parameter(0.5f, 0.0001f, 1f)]
	public float Density
	{
		get
		{
			return density;
		}
		set
		{
			density = value;
		}
	}

	[Parameter(0.5f, 0.0001f, 10f)]
	public float Multiplier
	{
		get
		{
			return multiplier;
		}
		set
		{
			multiplier = value;
		}
	}

	[Parameter(false, 0f, 1f)]
	public bool Invert
	{
		get
		{
			return invert;
		}
		set
		{
			invert = value;
		}
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get
		{
			return seed;
		}
		set
		{
			seed = value;
		}
	}

	public Pockmarks()
	{
		base.Name = "Pockmarks";
	}

	internal override void Build()
	{
		Map v = Migrated.PockmarksProces(base.In.GetRawHeightMap(), base.context.Resolution.X, Seed, Size, Scale, Height, Density, Multiplier, Invert);
		Commit(v);
	}
}
