/*
 * Sharpens the incoming heightfield by one of two methods chosen by Method, with the strength set
 * by Amount.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Sharpen")]
[ShortCode("sx")]
[Family("Adjust")]
[Classification(Classification.Primary)]
[Toolbox(NodeCategory.Distort)]
public class Sharpen : Node
{
	private SharpenMethod _method;

	private float _amount;

	public Sharpen()
	{
		_method = SharpenMethod.Frequency;
		_amount = 0.5f;
		base.Name = "Sharpen";
	}

	[Parameter(Parameters.Radio, SharpenMethod.Frequency, 0f, 1f)]
	public SharpenMethod Method
	{
		get
		{
			return _method;
		}
		set
		{
			_method = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	[Curve(2f)]
	public float Amount
	{
		get
		{
			return _amount;
		}
		set
		{
			_amount = value;
		}
	}

	internal override void Build()
	{
		Map map = In.AsHeightfield();
		if (Method == SharpenMethod.Curvature)
		{
			// Adds the convex curvature mask scaled by 0.05 times Amount, e.g. Amount 0.5 adds
			// 0.025 of the mask to the heights.
			Commit(map + Core.SurfaceMasks.GetCurvature(map, 0f, 1f, 0.4f, CurvatureType.Convex) * (0.05f * Amount));
		}
		else
		{
			// Any method other than Curvature raises only the last equalizer band to 1 + Amount,
			// e.g. 1.5, leaving all the others at 1.
			Commit(Profiles.GraphicEQ(map, 1f, 1f, 1f, 1f, 1f, 1f, 1f + Amount));
		}
	}
}
