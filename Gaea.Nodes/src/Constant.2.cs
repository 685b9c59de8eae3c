/*
 * Fills a map with one uniform value and commits it. The map is single-channel at Height when
 * Output is not Color, and three-channel at the Color components when it is. A connected input
 * multiplies the result. UpdateUI shows only the parameter that matches the chosen output type.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Name("Constant")]
[Family("Basic")]
[Toolbox(NodeCategory.Primitives)]
[Keywords(new string[] { "color" })]
[ShortCode("k")]
[Classification(Classification.Default)]
[Icon("x-constant")]
[RequiresBaking]
public class Constant : Node
{
	private ConstantType m_Output;

	private float m_Height = 0.5f;

	private Color m_Color = new Color(0f);

	[Group("Constant", GroupType.Vertical, false)]
	[Parameter(Parameters.Buttons, ConstantType.Height, 0f, 1f)]
	public ConstantType Output
	{
		get
		{
			return m_Output;
		}
		set
		{
			m_Output = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Height
	{
		get
		{
			return m_Height;
		}
		set
		{
			m_Height = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public Color Color
	{
		get
		{
			return m_Color;
		}
		set
		{
			m_Color = value;
		}
	}

	public Constant()
	{
		base.Name = StringTable.Get(9370);
	}

	internal override void UpdateUI()
	{
		base.VisibilityTable[StringTable.Get(9988)] = Output == ConstantType.Height;
		base.VisibilityTable[StringTable.Get(8466)] = Output == ConstantType.Color;
	}

	internal override void Build()
	{
		Map map;
		switch (Output)
		{
		// The default branch covers Height and any ConstantType value other than Color.
		default:
			// RenderAsHeightfield and RenderAsColor are each called only in their own branch,
			// matching the channel count of the map created next.
			RenderAsHeightfield(true);
			map = new Map(base.context.Resolution, 1);
			map.Clear(Height);
			break;
		case ConstantType.Color:
			RenderAsColor(true);
			map = new Map(base.context.Resolution, 3);
			map.R.Clear(Color.R);
			map.G.Clear(Color.G);
			map.B.Clear(Color.B);
			break;
		}
		if (base.In.IsConnected)
		{
			Map map2 = base.In;
			if (Output != ConstantType.Color)
			{
				map *= map2;
			}
			else
			{
				using Map compositeMap = new Map(map2, map2, map2);
				map *= compositeMap;
			}
		}
		Commit(map, true, true);
	}
}
