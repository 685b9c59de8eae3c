/*
 * Generates drift noise from the pass, chaos, scale, turbulence and wind-direction settings and
 * the seed. When an input map is connected, the noise is added onto it instead of being committed
 * alone.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Name("DriftNoise")]
[Family("Extended")]
[ShortCode("drf")]
[RequiresBaking]
[Toolbox(NodeCategory.Source)]
[Classification(Classification.None)]
public class DriftNoise : Node
{
	private float windDirectionLarge;

	[Parameter(2f, 2f, 10f)]
	public int Passes { get; set; } = global::oa.edr(3);

	[Parameter(0.25f, 0f, 1f)]
	public float Chaos { get; set; } = global::oa.edt(76);

	[Parameter(0.4f, 0.05f, 1f)]
	public float ScaleLarge { get; set; } = global::oa.edt(74);

	[Parameter(0.4f, 0.05f, 1f)]
	public float ScaleSmall { get; set; } = global::oa.edt(74);

	[Parameter(0.4f, 0.15f, 1f)]
	public float TurbulenceLarge { get; set; } = global::oa.edt(74);

	[Parameter(0.4f, 0.1f, 1f)]
	public float TurbulenceSmall { get; set; } = global::oa.edt(74);

	[Parameter(0f, 0f, 360f)]
	public float WindDirectionLarge
	{
		get
		{
			return windDirectionLarge;
		}
		set
		{
			windDirectionLarge = value;
		}
	}

	private float windDirectionSmall;

	[Parameter(0f, 0f, 360f)]
	public float WindDirectionSmall
	{
		get
		{
			return windDirectionSmall;
		}
		set
		{
			windDirectionSmall = value;
		}
	}

	[Parameter(Parameters.Seed)]
	public int Seed { get; set; } = Global.GetRandomSeed();

	[Parameter(false, 0f, 1f)]
	public bool OverlapShapes { get; set; }

	public DriftNoise()
{
Name = global::nv.edl(9227);
}

	internal override void Build()
	{
		// The input is optional; null means nothing is connected, and the noise is committed by
		// itself.
		Map map = base.In.edq();
		// Only the X size of the context resolution is passed, so the noise size follows the width
		// alone.
		Map map2 = Noises.DriftNoise(base.context.Resolution.X, Passes, Chaos, ScaleLarge, ScaleSmall, TurbulenceLarge, TurbulenceSmall, WindDirectionLarge, WindDirectionSmall, OverlapShapes, Seed);
		if ((object)map != null)
		{
			Commit(map + map2);
		}
		else
		{
			Commit(map2);
		}
	}
}
