/*
 * Erodes the height data under a circular brush stroke with a Jagged1K eroder, using two integer
 * parameters, Intensity and Height, plus fixed constants. It returns OutPrime and then Out2 as
 * gray float arrays.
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
	public class Roughness : Stroke
	{
		public Roughness()
		{
            Name = "Roughness";
			BrushFactor = 0.48f;
			BrushString = "Circular";
			BrushColor = System.Windows.Media.Colors.Coral;
			Icon = "Roughness";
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
					new PInt("Height", 0, 999, 490)
					{
						Brush = ColorHelper.CreateBrush("Height")
					}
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
					// Intensity fills two slots, the first numeric argument and the one after the
					// Rain coordinates, so changing it moves both. Progress goes through
					// Globals.ReportProgress with its own options instead of the default.
					result = eroder.Erode(heightIn.ToChannel(), this.Int("Intensity"), 32, this.Int("Height"), 0.032f, 0.012f, 128, 0.0035f,
						0.004f, 0.005f, 0.02f,
						0.02f, 0.08f, 0.997f, 0.85f, 0.1f, 128, this.Rain.X, this.Rain.Y, this.Int("Intensity"), new Core.Painter.ProgressOptions(Globals.ReportProgress, 48));
				prime = result.OutPrime.Gray();
				chan2 = result.Out2.Gray();
				return new List<float[]> { prime, chan2 };
			}
			catch (Exception e)
			{
				// Logs whatever was computed before the failure, then rethrows.
				Logger.Error(e, this, heightIn, result, prime, chan2);
				throw;
			}
		}
	}
}
