/*
 * Applies ImageMagick gamma correction to the input. The map is converted to a MagickImage,
 * corrected either automatically or with GammaValue, and converted back; inputs with more than one
 * channel render as color, others as a heightfield.
 */
using ImageMagick;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
namespace DalsaTec.Gaea.Nodes;

[Name("Gamma")]
[Family("Adjust")]
[Toolbox(NodeCategory.Utilities)]
[ShortCode("ga")]
[Classification(Classification.Output)]
public class Gamma : Node
{
	private float gamma = 0.44f;

	private bool automatic;

	[Parameter(0.44f, 0f, 4f)]
	[Name("Gamma")]
	public float GammaValue
	{
		get
		{
			return gamma;
		}
		set
		{
			gamma = value;
		}
	}

	[Parameter(false, 0f, 1f)]
	public bool Automatic
	{
		get
		{
			return automatic;
		}
		set
		{
			automatic = value;
		}
	}

	public Gamma()
	{
		base.Name = "Gamma";
	}

	internal override void UpdateUI()
	{
		// Hides the manual gamma slider while Automatic is on, since Build ignores GammaValue
		// then.
		VisibilityTable["Gamma.GammaValue"] = !Automatic;
	}

	internal override void Build()
	{
		Map map = base.In.GetMap();
		MagickImage image = map.ToMagick();
		if (map.NumberOfChannels > 1)
		{
			RenderAsColor(true);
		}
		else
		{
			RenderAsHeightfield(true);
		}
		if (Automatic)
		{
			image.AutoGamma();
		}
		else
		{
			image.GammaCorrect(GammaValue);
		}
		Commit(image.ToMap(true), true, true);
	}
}
