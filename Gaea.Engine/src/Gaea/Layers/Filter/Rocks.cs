/*
 * Defines a Rocks filter node. Process clones the first input heightfield and passes the copy,
 * together with the Erosion and Acid settings, to GenerateMask. UnderlyingProcess is the image
 * hook for this node: it spreads pixels by a distance scaled from Amount and the image width, then
 * smooths the result. InitializeLayer installs an Amount slider and appends the acid-erosion
 * parameters. RefreshUI then shows either Erosion or Acid, depending on Advanced Controls.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using Gaea.Engine.Noise;
using ImageMagick;
using NLog;
using static Gaea.Engine.Core.Exceptions.CacheException;
using static Gaea.Engine.Core.Algorithms.EasyMath;

namespace Gaea.Layers.Filter
{
#region  Rocks

	[Serializable]
	public class Rocks : LayerBase
	{
		public Rocks()
		{
			Name       = "Rocks";
			Category   = NodeClass.Filter;
			IsMask     = false;
			UsesPreRun = true;
		}

		public override void InitializeLayer()
		{
			SolidColorBrush        brush      = null;
			ParamList              parameters = null;
			IEnumerator<Parameter> enumerator = null;
			Parameter              parameter  = null;
			try
			{
				brush = GetBrush("#FF8B7D6B");

				ParamList list = new ParamList();

				list.Add(new PDouble("Amount", 0, 1000, 0, true).SetSlider(brush));
				parameters = list;

				SetParameters(this, parameters);

				// The acid-erosion parameters are appended one at a time after Amount, onto the
				// list just installed. The using block disposes the enumerator even if Add throws.
				enumerator = AcidErosionParamList().GetEnumerator();
				using (enumerator)
				{
					while (enumerator.MoveNext())
					{
						parameter = enumerator.Current;
						GetParameters().Add(parameter);
					}
				}

				// RefreshUI looks up Advanced Controls, Erosion and Acid by name, so it has to run
				// after the appended parameters are in place.
				RefreshUI();
			}
			catch (Exception e)
			{
				Logger.Fatal(e, this, brush, parameters, enumerator, parameter);
				throw;
			}
		}

		public override void RefreshUI()
		{
			try
			{
				if (GetBool("Advanced Controls"))
				{
					FindParameter("Erosion").SetVisible(false);
					FindParameter("Acid").SetVisible(true);
				}
				else
				{
					FindParameter("Erosion").SetVisible(true);
					FindParameter("Acid").SetVisible(false);
				}
			}
			catch (Exception e)
			{
				Logger.Fatal(e, this);
				throw;
			}
		}

		public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
		{
			float[] data  = null;
			int     val   = 0;
			double  val1  = 0;
			try
			{
				Validate();
				// Cloning leaves the input heightfield's array unchanged while GenerateMask works
				// on the copy.
				data = heightfields[0].Data.Clone() as float[];
				// Erosion is read as an integer and Acid as a double, directly from the parameter
				// values.
				val  = Convert.ToInt32(FindParameter("Erosion").Value);
				val1 = Convert.ToDouble(FindParameter("Acid").Value);
				data = GenerateMask(context, ref data, val, false, val1, false, GetBool("Advanced Controls"));
				// A cancel here returns false before any result is saved or progress is reported.
				if (IsCanceling()) return false;
				SaveToGeoIfDebug(this, context,OpName.Result, heightfields[0], data, mask, true);
				this.ReportAdditionalProgress(this, 100);
				return true;
			}
			catch (Exception e)
			{
				Logger.Fatal(e, this, context, heightfields, mask, data, val, val1);
				throw;
			}
		}

		protected override void UnderlyingProcess(BuildContext context, ref IMagickImage mm)
		{
			try
			{
				// A pending cancel skips all image work and leaves mm unchanged.
				if (IsCanceling()) return;
				mm.Interpolate = PixelInterpolateMethod.Mesh;
				// The spread distance is Amount * width / 10000, truncated to an int. Amount 500
				// on a 1024-wide image gives 51.2, so 51; Amount 0 gives no spread.
				mm.Spread(PixelInterpolateMethod.Mesh, (int)(GetFloat("Amount") * mm.Width / 10000));
				// Despeckle and ReduceNoise then smooth the scattered pixels.
				mm.Despeckle();
				mm.ReduceNoise();
			}
			catch (Exception e)
			{
				Logger.Fatal(e, this, context, mm);
				throw;
			}
		}
	}

#endregion
}
