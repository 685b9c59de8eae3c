/*
 * Paints a stroke that breaks up terrain with the same Jagged1K eroder, but exposes Split, max
 * amplitude and Water as parameters where Gullies uses fixed literals. Erode first gathers each
 * argument into a local, then passes them all positionally, so reordering them in the call changes
 * which setting each value feeds. Like Gullies, it returns OutPrime and Out2 in that order, and it
 * reports progress 2.0 once erosion finishes.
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
	public class LandBreaker : Stroke
	{
		public LandBreaker()
		{
			Name = "Land Breaker";
			BrushFactor = 1.7f;
			BrushString = "brush: sharpen \"libpainter/brewed/x-lucians-meander-1bx\"";
			BrushColor = Colors.Yellow;
			Icon = "LandBreaker.png";
		}

		/// <summary>
		/// These names are the exact strings Erode reads back, including the lowercase "max
		/// amplitude".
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
				new PInt("Split",0,100,25)
				{
					Brush = ColorHelper.CreateBrush("split")
				},
				new PInt("Max distance",20,80,5)
				{
					Brush = ColorHelper.CreateBrush("brush-parallax")
				},
				new PInt("max amplitude",0,8,0)
				{
					Brush = ColorHelper.CreateBrush("brush-concave")
				},
				new PInt("Water",0,8,0)
				{
					Brush = ColorHelper.CreateBrush("brush-water")
				}
			};
		}

		internal override List<float[]> Erode(float[] map)
		{
			Jagged1K jagged1K = new Jagged1K();
			jagged1K.Infinite = Infinite;
			float[][] to2D = map.To2D();
			int n = Int("Passes");
			int n2 = Int("Max distance");
			// Integer parameters are stored in float locals because these argument positions of
			// the eroder are passed as floats.
			float num = Int("Split");
			float num2 = Int("max amplitude");
			float num3 = 1E-06f;
			float lfspectmod = 0.05f;
			float lfoctaves = 1f;
			float hfheadingvar = 0.08f;
			float headingRestrain = 0.3f;
			float midSlopeRestrain = 3f;
			float num4 = 1.5f;
			float num5 = 0.85f;
			float autoSplitWidth = 80f;
			float num6 = 0f;
			float water = Int("Water");
			int num10 = 1;
			int num7 = Rain.X;
			int num8 = Rain.Y;
			int num9 = Int("Hardness");
			// A default ProgressOptions is passed here, whereas Gullies constructs one explicitly.
			var fail = default(ProgressOptions);
			HeightStack heightStack = jagged1K.Erode(to2D, n, n2, num, num2, num3, lfspectmod, lfoctaves, hfheadingvar, headingRestrain, midSlopeRestrain, num4, num5, autoSplitWidth, num6, water, num10, num7, num8, num9, fail);
			float[] @out = heightStack.OutPrime.To1D();
			float[] out2 = heightStack.Out2.To1D();
			List<float[]> list = new List<float[]>();
			list.Add(@out);
			list.Add(out2);
			OnNotifyProgress(2.0);
			return list;
		}
	}
}
