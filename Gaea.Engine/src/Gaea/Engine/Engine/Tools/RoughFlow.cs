/*
 * Erodes the height data under a circular brush stroke with a Jagged1K eroder, driven by three
 * integer parameters and fixed constants. DrawStroke looks the parameters up by name and passes
 * them to Erode with the Rain position. It returns OutPrime and then Out2 as gray float arrays.
 */
using System;
using System.Collections.Generic;
using Gaea.Engine.Channel;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Attributes;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Painter;
using Gaea.Engine.Engine.Color;

namespace Gaea.Engine.Engine.Tools
{
    [Serializable]
	public class RoughFlow : Stroke
	{
		public RoughFlow()
		{
			Name = "RoughFlow";
			BrushFactor = 0.47f;
			BrushString = "Circular";
			BrushColor = System.Windows.Media.Colors.DarkSalmon;
			Icon = "RoughFlow";
		}

		internal override void SetParamList()
		{
			try
			{
				Parameters = new Core.Parameters.ParamList
				{
					new PInt("Intensity", 0, 999, 150)
					{
						Brush = ColorHelper.CreateBrush("Intensity")
					},
					new PInt("Detail", 0, 999, 998)
					{
						Brush = ColorHelper.CreateBrush("Detail")
					},
					new PInt("Falloff", 0, 999, 790) {Brush = ColorHelper.CreateBrush("Random")},
				};
			}
			catch (Exception e)
			{
				Logger.Error(e, this);
				throw;
			}
		}

		internal override List<float[]> DrawStroke(float[] heightIn)
		{
			HeightStack result = null;
			float[] prime = null, chan2 = null;
			try
			{
				var eroder = new Engine.Eroders.Jagged1K {Infinite = this.Infinite};
				// The 0.47f here is a literal that equals the constructor's BrushFactor, so
				// changing BrushFactor does not change it. Intensity goes last, after the Rain
				// coordinates.
				result = eroder.Erode(heightIn.ToChannel(), this.Int("Detail"), this.Int("Falloff"), 0.47f, 0.72f, 1.5f, 12, 0.225f, 0.01f, 0.003f, 0.01f,
					0.995f, 0.92f, 0.035f, 128, this.Rain.X, this.Rain.Y, this.Int("Intensity"), Globals.ProgressDefault);
				prime = result.OutPrime.Gray();
				chan2 = result.Out2.Gray();
				return new List<float[]> { prime, chan2 };
			}
			catch (Exception e)
			{
				// Logs the partial results before rethrowing.
				Logger.Error(e, this, heightIn, result, prime, chan2);
				throw;
			}
		}
	}
}
