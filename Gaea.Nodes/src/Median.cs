/*
 * Smooths the primary input with a resolution-independent median filter, whose strength comes from
 * Strength and Iterations together.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

namespace DalsaTec.Gaea.Nodes;

[Family("Blur")]
[Name("Median")]
[Toolbox(NodeCategory.Modify)]
[Classification(Classification.Advanced)]
[ShortCode("md")]
public class Median : Node
{
	private MedianStrength strength;

	private int iterations = 1;

	private MedianFilter.MedianQuality quality;

	[Parameter(Parameters.Template, MedianStrength.X1, 0f, 1f)]
	public MedianStrength Strength
	{
		get
		{
			return strength;
		}
		set
		{
			strength = value;
		}
	}

	[Parameter(1f, 1f, 50f)]
	public int Iterations
	{
		get
		{
			return iterations;
		}
		set
		{
			iterations = value;
		}
	}

	[Parameter(Parameters.Template, MedianFilter.MedianQuality.HighQuality, 0f, 1f)]
	public MedianFilter.MedianQuality Quality
	{
		get
		{
			return quality;
		}
		set
		{
			quality = value;
		}
	}

	public Median()
	{
		base.Name = "Median";
	}

	internal override void Build()
	{
		Map map = In.GetMap().Copy();
		// Strength maps X1 to 1, X2 to 3, X4 to 5, X8 to 9 and any other value to 1. The product
		// num × Iterations is passed to the filter, so X4 with Iterations 3 passes 15.
		int num = ((Strength == MedianStrength.X1) ? 1 : ((Strength == MedianStrength.X2) ? 3 : ((Strength != MedianStrength.X4) ? ((Strength == MedianStrength.X8) ? 9 : 1) : 5)));
		map = MedianFilter.ResolutionIndependent(map, num * Iterations, Quality, true);
		Commit(map);
	}
}
