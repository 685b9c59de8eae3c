/*
 * Makes the primary input fit the reference: in Height mode it is linearly remapped onto the
 * reference's min-max range, and otherwise the two maps are averaged.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Family("Adjust")]
[Name("Match")]
[Toolbox(NodeCategory.Modify)]
[Classification(Classification.Advanced)]
public class Match : Node
{
	private MatchType mode;

	[Parameter(Parameters.Template, MatchType.Height, 0f, 1f)]
	public MatchType Mode
	{
		get
		{
			return mode;
		}
		set
		{
			mode = value;
		}
	}

	public Match()
	{
		base.Name = "Match";
		Ports.Add(new Port("Reference", PortType.In | PortType.Any));
	}

	internal override void Build()
	{
		Port port = base.In;
		Map map = ((port != null) ? port.GetMap()?.Copy() : null);
		Map map2 = Ins[1]?.Map?.Copy();
		if (map == null || map2 == null)
		{
			throw ExHelper.RequiredNotConnected("Reference");
		}
		if (Mode == MatchType.Height)
		{
			map.CalculateMinMax(out var min, out var max);
			map2.CalculateMinMax(out var min2, out var max2);
			// Example: with an input range of 0-10 and a reference range of 100-200, a value of 5
			// becomes 5 × 100 / 10 + 100 = 150.
			Map extra = (max > min) ? (map - min) * (max2 - min2) / (max - min) + min2 : map - min + min2;
			Commit(extra);
		}
		else
		{
			Commit((map + map2) / 2f);
		}
	}
}
