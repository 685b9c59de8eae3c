/*
 * Paints a stroke that carves gullies by running Jagged1K on the 2D heightmap. Detail, Max
 * distance, Miniwindings, Hardness and the Rain position are its inputs, and every other eroder
 * setting is a fixed literal. Erode returns two maps, OutPrime then Out2, and that order is what a
 * caller receives.
 */
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Painter;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Engine.Color;
using Gaea.Engine.Engine.Eroders;
using System;
using System.Collections.Generic;
using System.Windows.Media;
using static Gaea.Engine.Core.Point;

namespace Gaea.Engine.Engine.Tools
{
	[Serializable]
	public class Gullies : Stroke
	{
		public Gullies()
		{
			Name = "Gullies";
			BrushFactor = 0.55f;
			BrushString = "brush: sharpen \"libpainter/brewed/x-lucians-meander-1bx\"";
			BrushColor = Colors.Aqua;
			Icon = "Gullies.png";
		}

		internal override void InitParameters()
		{
			Parameters = new ParamList
			{
				new PInt("Hardness",2,4,0)
				{
					Brush = ColorHelper.CreateBrush("brush-hardness")
				},
				new PInt("Detail",4,20,1)
				{
					Brush = ColorHelper.CreateBrush("brush-flow")
				},
				new PInt("Max distance",20,80,5)
				{
					Brush = ColorHelper.CreateBrush("brush-parallax")
				},
				new PInt("Miniwindings",0,8,0)
				{
					Brush = ColorHelper.CreateBrush("brush-concave")
				}
			};
		}

		internal override List<float[]> Erode(float[] map)
		{
			// Infinite is copied from the stroke before eroding. The arguments are positional, so
			// every literal's place must follow the Jagged1K.Erode signature.
			HeightStack heightStack = new Jagged1K
			{
				Infinite = Infinite
			}.Erode(map.To2D(), Int("Detail"), Int("Max distance"), 0f, 0.6f, 0.2f, 1E-05f, 0.08f, 0.3f, 2f, Int("Miniwindings"), 6f, 16f, 4f, 0.95f, 200f, 0, Rain.X, Rain.Y, Int("Hardness"), new ProgressOptions(false, 0));
			float[] obj = heightStack.OutPrime.To1D();
			float[] result = heightStack.Out2.To1D();
			return new List<float[]>
			{
				obj,
				result
			};
		}
	}
}
