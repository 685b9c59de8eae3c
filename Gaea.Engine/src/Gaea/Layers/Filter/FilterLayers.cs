/*
 * Defines two filter nodes. The first computes a fractal-noise heightfield from its first input
 * and a set of slider parameters. The second builds a mask by applying a stack of ImageMagick
 * vignettes to its input. Each node builds its parameters in InitializeLayer and then calls
 * RefreshUI, and Process reads those parameters back by the same string names, so the names must
 * match in every place. Every method logs failures through Logger.Fatal, together with its local
 * state, and then rethrows.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using Gaea.Engine.Graphics.Ops.ErosionFilter;
using Gaea.Engine.Noise;
using ImageMagick;
using NLog;
using NLog.Fluent;
using static Gaea.Engine.Core.Algorithms.EasyMath;

namespace Gaea.Layers.Filter
{
#region Fractal Terraces

	[Serializable]
	public class FractalTerracesNode2 : LayerBase
	{
		public FractalTerracesNode2()
		{
			Name                  = "Fractal Terraces";
			Category              = NodeClass.Filter;
			AddedInPluginVersion  = true;
			IsMostRecentlyUpdated = true;
		}

		public override void InitializeLayer()
		{
			try
			{
				FractalTerracesNode2 node = this;

				var parameters = new ParamList();

				parameters.Add(new PTitle("Fractal", true, false));
				parameters.Add(new PDouble("Scale", 0, 1, 0.5, true).SetSlider(SliderColors.RedGreen));
				parameters.Add(new PInt("FractalType", 0, 3, 3).SetSlider(SliderColors.Blue));
				parameters.Add(new PDouble("Height", 0.0, 1.0, 0.6, true).SetSlider(SliderColors.Green));
				parameters.Add(new PDouble("Fine Variance", 0, 1, 0.0, true));
				parameters.Add(new PSeed());
				parameters.Add(new PTitle("Intensity", false, false));
				// Variation gates the two parameters that follow it: RefreshUI shows them only
				// while it is on, and Process passes a strength of 0 when it is off.
				parameters.Add(new PBool("Variation", false));
				parameters.Add(new PInt("Variation Octaves", 1, 8, 2));
				parameters.Add(new PDouble("Variation Strength", 0, 1, 0.5, true));
				parameters.Add(new PDouble("Control Intensity", 0, 1, 0, true));
				parameters.Add(new PDouble("Fractal Intensity", 0, 1, 1, true));
				parameters.Add(new PDouble("Replace", 0, 1, 0, true));

				SetParameters(node, parameters);

				// Called once here so that the visibility of the Variation parameters matches the
				// initial Variation value.
				RefreshUI();

				// The node has one heightfield output port, at index 0.
				var outPort = PortCreator.Create("Output", 0, PortType.OutHeightField, false);
				outPort.SetDisplayFormat(DisplayFormat.HeightField);
				node.AddOutputPort(outPort);
			}
			catch (Exception e)
			{
				Logger.Fatal(e, this);
				throw;
			}
		}

		public override void RefreshUI()
		{
			try
			{
				FindParameter("Variation Octaves").SetVisible(GetBool("Variation"));
				FindParameter("Variation Strength").SetVisible(GetBool("Variation"));
			}
			catch (Exception e)
			{
				Logger.Fatal(e, this);
				throw;
			}
		}

		[HandleProcessCorruptedStateExceptions]
		public override bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask)
		{
			// Locals are declared outside the try so that their values at the point of failure can
			// be passed to Logger.Fatal before the exception is rethrown.
			int      size  = 0;
			float[]  data  = null;
			float[]  data1 = null;
			Vector2D chunk = default;
			try
			{
				// The requested area is treated as square, with size as its side length, so the
				// buffer holds size*size samples; a size of 512 gives 262144.
				chunk = context.RequestedArea();
				size  = chunk.Size();
				data  = new float[size * size];

				// The input h[0].Data is the source. The zero-filled data buffer goes in as the
				// last argument, and the returned array is kept separately as data1. When
				// Variation is off, the strength is forced to 0 but the octave count is still
				// passed.
				data1 = FractalNoise2.MakeNoise(
					h[0].Data, size, GetFloat("Scale"), GetInt("FractalType"),
					GetFloat("Height"), GetInt("Seed"), GetFloat("Fine Variance"),
					GetBool("Variation") ? GetFloat("Variation Strength") : 0f,
					GetInt("Variation Octaves"), GetFloat("Control Intensity"),
					GetFloat("Fractal Intensity"), GetFloat("Replace"),
					data);

				// Two arrays are saved: the returned noise under the result name, and the buffer
				// passed in under Output.
				SaveToGeoIfDebug(this, context,OpName.Result, h[0], data1, mask, true);
				SaveToGeoIfDebug(this, context,"Output", h[0], data, mask, true);
				return true;
			}
			catch (Exception e)
			{
				Logger.Fatal(e, this, context, h, mask, size, data, data1, chunk);
				throw;
			}
		}
	}
	
#endregion

#region Edge

	[Serializable]
	public class Edge : LayerBase
	{
		public Edge()
		{
			Name                           = "Edge";
			Category                       = NodeClass.Filter;
			IsMask                         = true;
			SaveTempInputAsPngCachePreview = true;
		}

		public override void InitializeLayer()
		{
			ParamList parameters = null;
			PChoice   radius     = null;
			try
			{
				ParamList list = new ParamList();

				list.Add(new PDouble("Size", 0, 1, 0.64, true));
				list.Add(new PDouble("Area", 0, 1, 0.32, true));

				parameters = list;

				// The radius choices are indexed 0 for Square, 1 for Circle and 2 for Diamond,
				// with Square as the default.
				radius = new PChoice("(Pseudo) Radius", 0);
				radius.Add("Square");
				radius.Add("Circle");
				radius.Add("Diamond");

				parameters.Add(radius);

				SetParameters(this, parameters);

				RefreshUI();
			}
			catch (Exception e)
			{
				Logger.Fatal(e, this, parameters, radius);
				throw;
			}
		}

		public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
		{
			MagickImage mm = null;
			double      v1 = 0;
			double      v2 = 0;
			try
			{
				// Input 0 is turned into a MagickImage so the ImageMagick operations below can run
				// on it.
				mm = GetTemporaryInput(heightfields[0]);

				v1 = GetFloat("Size");
				v2 = GetFloat("Area");

				// All five vignettes share the radius Size*width with zero offsets, while the
				// sigma shrinks to .75, .50, .25, .15 and .05 of Area*width. With width 1024, Size
				// 0.64 and Area 0.32, the radius is 655.36 and the sigma runs 245.76, 163.84,
				// 81.92, 49.152 and 16.384.
				mm.Vignette(v1 * mm.Width, v2 * .75 * mm.Width, 0, 0);
				mm.Vignette(v1 * mm.Width, v2 * .50 * mm.Width, 0, 0);
				mm.Vignette(v1 * mm.Width, v2 * .25 * mm.Width, 0, 0);
				mm.Vignette(v1 * mm.Width, v2 * .15 * mm.Width, 0, 0);
				mm.Vignette(v1 * mm.Width, v2 * .05 * mm.Width, 0, 0);

				// Alpha is switched on before the image is converted back to a heightfield.
				mm.Alpha(AlphaOption.On);

				SaveToGeoIfDebug(this, context, OpName.Result, heightfields[0], mm.ToHeightfield(), mask, true);
				// The image is disposed only after the result of ToHeightfield has been saved.
				mm.Dispose();

				this.ReportAdditionalProgress(this, 100);

				return true;
			}
			catch (Exception e)
			{
				Logger.Fatal(e, this, context, heightfields, mask, mm, v1, v2);
				throw;
			}
		}
	}
	#endregion
}
