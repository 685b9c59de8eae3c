/*
 * Runs the external Hydrofix routine on the primary input, passing the input's resolution through
 * and taking the strength from Downcutting, then publishes the result.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Family("Erosion")]
[Name("HydroFix")]
[ShortCode("hf")]
[Toolbox(NodeCategory.Waters)]
[Classification(Classification.Advanced)]
public class HydroFix : Node
{
	private float downcutting = 0.1f;

	[Group("HydroFix", GroupType.Section, false)]
	[Parameter(0.1f, 0f, 1f)]
	public float Downcutting
	{
		get
		{
			return downcutting;
		}
		set
		{
			downcutting = value;
		}
	}

	public HydroFix()
	{
		base.Name = "HydroFix";
	}

	internal override void Build()
	{
		Map map = In.GetMap();
		Map result = null;
		global::HydroFix.Hydrofix.Parameters paras = new global::HydroFix.Hydrofix.Parameters
		{
			ResolutionPassthrough = map.Resolution,
			Strength = Downcutting
		};
		// Run fills result through its ref argument; when it returns false nothing is committed
		// for this build.
		if (global::HydroFix.Hydrofix.Run(paras, ref map, ref result))
		{
			Commit(result);
		}
	}
}
