/*
 * Builds a mountain-side heightmap in one of two ways chosen by Type. Perlin generates noise at
 * full resolution and then reshapes it by Style. Slope blends low-resolution noise with a
 * directional linear gradient, warps it twice and then applies Style. Both paths multiply the
 * result by the In map when that input is connected and finish with Commit. Scale, Detail,
 * Direction and Seed feed the noise, erosion, gradient and terrace calls, while UpdateUI only
 * decides which of them the editor shows.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Selects which of the two generation paths Build takes.
/// </summary>
public enum MountainSideType
{
	Slope, Perlin
}

/// <summary>
/// Post-processing applied after the base shape is built; the Slope path has no case for Basic, so
/// Basic there keeps the warped slope unchanged.
/// </summary>
public enum MountainStyle
{
	Basic, Eroded, Alpine, Old, Strata
}

[Name("MountainSide")]
[Classification(Classification.v)]
[Toolbox(NodeCategory.Primitive)]
[Family("Primitive")]
[Keywords("slopenoise")]
[ShortCode("ms")]
[RequiresBaking]
public class MountainSide : Node
{
	private MountainSideType type;

	/// <summary>
	/// Angle in degrees, 0 to 360 per its parameter, given to the linear gradient in the Slope path
	/// and to the terrace step of Strata in both paths.
	/// </summary>
	private int direction;

	private float scale = 0.5f;

	private float detail = 0.25f;

	private MountainStyle style = MountainStyle.Eroded;

	/// <summary>
	/// Each new node draws its own seed; later passes use Seed + 1 or Seed + 3 so that they do not
	/// reuse the same seed value.
	/// </summary>
	private int seed = Global.GetRandomSeed();

	[Parameter(0.5f, 0.0001f, 0.9999f)]
	public float Scale
	{
		get
		{
			return this.scale;
		}
		set
		{
			this.scale = value;
		}
	}

	[Parameter(0.25f, 0f, 1f)]
	public float Detail
	{
		get
		{
			return this.detail;
		}
		set
		{
			this.detail = value;
		}
	}

	[Parameter(Parameters.Dropdown, MountainSideType.Slope, 0f, 1f)]
	public MountainSideType Type
	{
		get
		{
			return this.type;
		}
		set
		{
			this.type = value;
		}
	}

	[Parameter(Parameters.IconList, MountainStyle.Eroded, 0f, 1f)]
	public MountainStyle Style
	{
		get
		{
			return this.style;
		}
		set
		{
			this.style = value;
		}
	}

	[Parameter(0f, 0f, 360f)]
	public int Direction
	{
		get
		{
			return this.direction;
		}
		set
		{
			this.direction = value;
		}
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get
		{
			return this.seed;
		}
		set
		{
			this.seed = value;
		}
	}

	public MountainSide()
	{
		base.Name = "MountainSide";
	}

	internal override void UpdateUI()
	{
		// Detail and Style are shown only for Slope, although Build still reads both on the Perlin
		// path.
		base.VisibilityTable["Detail"] = this.Type == MountainSideType.Slope;
		base.VisibilityTable["Style"] = this.Type == MountainSideType.Slope;
	}

	internal override void Build()
	{
		if (this.Type == MountainSideType.Perlin)
		{
			// Scale goes through Remap with the bounds 0.3 and 10 before reaching the noise,
			// whereas the Slope path passes Scale in directly.
			Map map = Noises.Perlin(this.context.Resolution.X, this.Scale.Remap(0.3f, 10f), 6, 2.7f, default(PerlinNoiseType), this.Seed, NoiseWarpType.Complex, 0.75f, 0.5f, 10, 1f, 1f, 0f, 0f);
			switch (this.Style)
			{
			case MountainStyle.Basic:
				map = Warps.FractalWarp(map, 0.5f, 0.5f, true, 0f, default(WarpNoiseType), 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.Compound, default(EdgeBehaviour), this.Seed, null, 0f, 0f, 0.3f);
				break;
			case MountainStyle.Eroded:
				map = Erosions.PE(map, null, 0.5f, 0.5f, 0f, 2.75f, 1f, 0.5f, 0f, 0.5f, 1f, 0.5f, 0.3f, 0.3f, this.Detail, this.Seed, 0f, 0f, false)[0];
				break;
			case MountainStyle.Alpine:
				map = Erosions.PE(map, null, 0f, 0.5f, 0f, 2.75f, 1f, 0.5f, 0f, 0f, 0f, 0f, 0.3f, 0.3f, this.Detail, this.Seed, 0f, 0f, false)[0];
				break;
			case MountainStyle.Old:
				map = Erosions.PE(map, null, 0.5f, 0.5f, 0f, 2.75f, 1f, 0.5f, 0f, 0.5f, 1f, 0.5f, 0.3f, 0.6f, this.Detail, this.Seed, 0f, 0f, false)[0];
				// Old runs a second erosion over the first result, using Seed + 1.
				map = Erosions.PE(map, null, 0.98f, 0.5f, 0f, 0.4f, 1f, 0.5f, 0f, 0.5f, 1f, 0.5f, 0.3f, 0.6f, this.Detail, this.Seed + 1, 0f, 0f, false)[0];
				break;
			case MountainStyle.Strata:
				map = Erosions.PE(map, null, 0.5f, 0.5f, 0f, 2.75f, 1f, 0.5f, 0f, 0.5f, 1f, 0.5f, 0.3f, 0.3f, this.Detail, this.Seed, 0f, 0f, false)[0];
				map = Profiles.ComplexTerraces(map.Copy(), 0.5f, 0f, 0.1f, 0.5f, this.Direction, 13, this.Seed)[0];
				break;
			}
			if (this.In.IsConnected)
			{
				map *= this.In.GetMap();
			}
			this.Commit(map, true, true);
			return;
		}
		// The noise resolution grows with Detail: 0 gives 72, the default 0.25 gives 72 + 16 = 88,
		// and 1 gives 136. The map is then resized to the context resolution.
		Map perlin = Noises.Perlin(72 + (int)(64f * this.Detail), this.Scale, 10, 0.5f, default(PerlinNoiseType), this.Seed, NoiseWarpType.Complex, 0.75f, 0.5f, 10, 1f, 1f, 0f, 0f);
		Map resized = Transformer.Resize(perlin, this.context.Resolution, default(Transformer.ResizeMethod));
		int width = this.context.Resolution.X;
		// For a width of 1024 the gradient receives -256, 768 and 1024 as its position arguments;
		// it is rotated by Direction and clamped at the edges.
		Map gradient = Gradients.LinearGradient(width, width * -0.25f, width * 0.75f, (float)width, (float)this.Direction, GradientEdgeBehaviour.Clamp);
		Map slope = MapBlends.Blend(gradient, resized, 0.6f);
		slope = slope.CombineChannels(EqLogPixelCombine.Max);
		slope = Warps.FractalWarp(slope, 0.5f, 0.5f, true, 0f, WarpNoiseType.Billow, 0.5f, 13, 8f, false, 1, IterativeWarpMode.Compound, default(EdgeBehaviour), this.Seed + 3, null, 0f, 0f, 0.3f);
		// The warped slope is combined through Hypotenuse with a second warp of itself that uses
		// another seed.
		slope = MapBlends.Hypotenuse(slope, Warps.FractalWarp(slope, 0.5f, 0.5f, true, 0f, default(WarpNoiseType), 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.Compound, default(EdgeBehaviour), this.Seed + 1, null, 0f, 0f, 0.3f));
		// The intermediate maps are released only here, after their last use in building slope.
		gradient.Dispose();
		resized.Dispose();
		perlin.Dispose();
		switch (this.Style)
		{
		case MountainStyle.Eroded:
		{
			// The fourth argument scales with Scale: at the default 0.5 it is 0.17 + 0.175 =
			// 0.345. PE returns an array of maps, and only element 0 is kept, copied before all
			// four are disposed.
			Map[] eroded = Erosions.PE(slope, null, 0.5f, 0.1f, 0f, 0.17f + 0.35f * this.Scale, 1f, 0.5f, 0f, 0.5f, 0f, 0.5f, 0.3f, 0f, 0.4f, this.Seed, 0f, 0f, false);
			slope = eroded[0].Copy();
			eroded[0].Dispose();
			eroded[1].Dispose();
			eroded[3].Dispose();
			eroded[2].Dispose();
			break;
		}
		case MountainStyle.Old:
		{
			Map[] old = Erosions.PE(slope, null, 0.5f, 0.5f, 0f, 0.17f + 0.4f * this.Scale, 1f, 0.5f, 0f, 0.5f, 0f, 0.5f, 0.3f, 0f, 0f, this.Seed, 0f, 0f, false);
			slope = old[0].Copy();
			// Old halves the eroded heights after copying them out of the array.
			slope *= 0.5f;
			old[0].Dispose();
			old[1].Dispose();
			old[3].Dispose();
			old[2].Dispose();
			break;
		}
		case MountainStyle.Alpine:
			slope = Erosions.PE(slope, null, 0.5f, 0.93f, 0f, 0.17f + 0.4f * this.Scale, 1f, 0.5f, 0f, 0.5f, 1f, 0.5f, 0.3f, 0.6f, this.Detail, this.Seed, 0f, 0f, false)[0];
			// A second pass with Seed + 1 takes 0.38 × Scale (0.19 at the default 0.5) in place of
			// the first pass's term.
			slope = Erosions.PE(slope, null, 0.98f, 0.3f, 0f, 0.38f * this.Scale, 1f, 0.5f, 0f, 0.5f, 1f, 0.5f, 0.3f, 0.6f, this.Detail, this.Seed + 1, 0f, 0f, false)[0];
			break;
		case MountainStyle.Strata:
			// Here the Scale term is 0.17 + 2.75 × Scale, which is 1.545 at the default 0.5; the
			// eroded map is then terraced along Direction.
			slope = Erosions.PE(slope, null, 0.5f, 0.5f, 0f, 0.17f + 2.75f * this.Scale, 1f, 0.5f, 0f, 0.5f, 1f, 0.5f, 0.3f, 0.3f, this.Detail, this.Seed, 0f, 0f, false)[0];
			slope = Profiles.ComplexTerraces(slope.Copy(), 0.5f, 0f, 0.1f, 0.5f, this.Direction, 13, this.Seed)[0];
			break;
		}
		// In both paths a connected input multiplies the finished shape.
		if (this.In.IsConnected)
		{
			slope *= this.In.GetMap();
		}
		this.Commit(slope, true, true);
	}
}
