/*
 * Erodes the height data under a circular brush stroke with a Jagged1K eroder. SetParamList builds
 * four integer parameters. DrawStroke reads them back by name, passes them to Erode along with
 * fixed constants and the Rain position, and returns both eroder outputs as gray float arrays.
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
	public class Pockmarks : Stroke
	{
		public Pockmarks()
		{
			Name = "Pockmarks";
			BrushFactor = 0.47f;
			BrushString = "Circular";
			BrushColor = System.Windows.Media.Colors.MediumVioletRed;
			Icon = "Pockmarks";
		}

		internal override void SetParamList()
		{
			try
			{
				// DrawStroke looks these parameters up by name through Int, so renaming one here
				// breaks that lookup.
				Parameters = new Core.Parameters.ParamList
				{
					new PInt("Intensity", 0, 999, 150)
					{
						Brush = ColorHelper.CreateBrush("Intensity")
					},
					new PInt("Size", 0, 999, 500)
					{
						Brush = ColorHelper.CreateBrush("Size")
					},
					new PInt("Symmetry", 0, 999, 128)
					{
						Brush = ColorHelper.CreateBrush("Symmetry")
					},
					new PInt
					(
						"Smoothness",
						0, 999, 256)
					{
						Brush = ColorHelper.CreateBrush("Smoothness")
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
				result = eroder.Erode(heightIn.ToChannel(),
					this.Int("Size"), 32, this.Int("Symmetry"), this.Int("Smoothness"), 0.005f, 0.0025f, 32, 2, 0.025f, 0.008f, 0.003f, 1.008f,
					0.94f, 0.8f, 0.06f, 128, this.Rain.X, this.Rain.Y, this.Int("Intensity"),
					Globals.ProgressDefault);
				prime = result.OutPrime.Gray();
				chan2 = result.Out2.Gray();
				var resultList = new List<float[]>();
				resultList.Add(prime);
				resultList.Add(chan2);
				// Progress is reported as complete only after both outputs have been converted and
				// added to the list.
				OnNotifyProgress(1.0);
				return resultList;
			}
			catch (Exception e)
			{
				// The locals are declared outside the try, so the log shows whatever was computed
				// before the failure; a bare throw keeps the original stack trace.
				Logger.Error(e, this, heightIn, result, prime, chan2);
				throw;
			}
		}
	}
}
