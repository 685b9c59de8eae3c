/*
 * Paints a stroke that erodes the heightmap with Breaker, driven by the stroke's parameters and
 * Rain position, then blends the eroded heights back toward the original by Sourciness. Erode
 * reads the values InitParameters declares by their string names, so the names in both places must
 * match. Progress from the eroder is forwarded, then fixed steps 2.0 and 3.0 are reported after
 * erosion and after blending.
 */
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Painter;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Engine.Color;
using Gaea.Engine.Engine.Eroders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using static Gaea.Engine.Core.Point;

namespace Gaea.Engine.Engine.Tools
{
	[Serializable]
	public class FlowLines : Stroke
	{
		public FlowLines()
		{
			Name = "Flow Lines";
			BrushFactor = 2f;
			BrushString = "brush: sharpen \"libpainter/brewed/fx-3\"";
			BrushColor = Colors.OrangeRed;
			Icon = "FlowLines.png";
		}


		/// <summary>
		/// Replaces Parameters with a fresh list whose names are the keys Erode passes to Int and
		/// Float.
		/// </summary>
		internal override void InitParameters()
		{
			Parameters = new ParamList
			{
				new PInt("Hardness",2,4,0)
				{
					Brush = ColorHelper.CreateBrush("brush-hardness")
				},
				new PInt("Passes",4,20,1)
				{
					Brush = ColorHelper.CreateBrush("brush-flow")
				},
				new PInt("Distance",0,10,1)
				{
					Brush = ColorHelper.CreateBrush("brush-parallax")
				},
				new PInt("Depth",0,4,-1)
				{
					Brush = ColorHelper.CreateBrush("brush-concave")
				},
				new PDouble("Sourciness",1.0,1.0,0.0,false)
				{
					Brush = ColorHelper.CreateBrush("brush-water")
				},
				Helper.GetSeed("Seed",0)
			};
		}

		internal override List<float[]> Erode(float[] map)
		{
			// Kept as the pre-erosion heights that the blend below compares and mixes against.
			float[] @out = (float[])map.Clone();
			Breaker breaker = new Breaker();
			breaker.NotifyProgress += delegate (double d)
			{
				OnNotifyProgress(d);
			};
			// Depth goes through Lerp with t = Depth / 4, so Depth 2 gives t 0.5 and 2.5. The
			// result is flattened back to the 1D layout of map.
			float[] out2 = breaker.Erosion(map.To2D(), Int("Passes"), 4, Int("Distance"), Lerp(1f, 4f, Int("Depth") / 4f), 1f, Int("Seed"), Rain.X, Rain.Y, Int("Hardness"), 1).To1D();
			OnNotifyProgress(2.0);
			double num = Float("Sourciness");
			// The weights sum to 1, so at Sourciness 1 a cell becomes min(eroded, original).
			// At Sourciness 0 it is the original.
			double num2 = 1.0 - num;
			Parallel.For(0, out2.Length, delegate (int i)
			{
				out2[i] = (float)(Math.Min(out2[i], @out[i]) * num + @out[i] * num2);
			});
			OnNotifyProgress(3.0);
			return new List<float[]>
			{
				out2
			};
		}

		private static float Lerp(float a, float b, float t)
		{
			return (1f - t) * a + t * b;
		}
	}
}
