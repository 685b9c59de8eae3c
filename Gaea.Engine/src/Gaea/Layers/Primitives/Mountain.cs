/*
 * Builds a mountain heightfield in stages. First, a fractal base from XKE.J with constants chosen
 * by "Type" is normalized and combined with an edge-bias layer. The result becomes an image that
 * is cloned three times, and each copy is processed by DrawTask on its own task at rotations of 0,
 * 90 and 270 degrees. The three results are merged through PNE.D and passed twice through OFE.C.
 * Near-zero samples are then cleared, an optional "Bulky" log step is applied, and the output is
 * scaled by "Height". JAA.NC is called with rising values from 10 to 100 between stages.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Gaea.Core;
using Gaea.Core.Enums;
using Gaea.Core.Parameters;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using ImageMagick;
using A;

namespace Gaea.Layers.Primitives
{
	[Serializable]
	public class Mountain : LayerBase
	{
		public Mountain()
		{
			Name = "Mountain";
			NodeType = NodeClass.Primitive;
			IsCancellable = true;
			Variant = 1;
			Version = 3;
		}

		/// <summary>
		/// Sets all the parameters and their various modules including the outputs.
		/// You normally do not need it as the default provides all needed functionality.
		/// </summary>
		public override void DC()
		{
			var mainBrush = KAA.EC(SliderColors.yellow1);
			var edgeBrush = KAA.EC(SliderColors.yellow3);

			Parameters = new ParamList
			{
				new PTitle("Mountain", true),
				new PDouble("Scale", 0.44, 0.001, 1d, false) { Brush = mainBrush },
				new PDouble("Edge", 0, 0, 0.5, false) { Brush = edgeBrush },
				new PBoolean("Bulky", false),
				new PDouble("Height", 1, 0, 1, false),
				new PChoice("Type", 2, new[] {"A", "B", "C", "D"}),
				EZA.O("Seed", 0),
			};

			Ports.U(true);
			base.DC();
		}

		public override bool YC(FZA context, ref Heightfield[] sources, ref Heightfield globalMap)
		{
			return ProcessFractalBasis(context, globalMap);
		}

		private bool ProcessFractalBasis(FZA context, Heightfield globalMap)
		{
			float[] layer;

			// The default branch covers index 0 and any out-of-range value. The four cases differ
			// only in a few constants passed to XKE.J.
			switch (Parameters.S("Type", 0).Value)
			{
				default:
					layer = XKE.J(context.Size, GM("Scale"),2, 3, 2, 0.152f, 0.23f, 12,
						YM("Seed"), 0, 0, 1f, 1f, 0.45f);
					break;

				case 1:
					layer = XKE.J(context.Size, GM("Scale"), 2, 3, 2, 0.172f, 0.27f, 12,
						YM("Seed"), 0, 0, 1f, 1f, 0.45f);
					break;

				case 2:
					layer = XKE.J(context.Size, GM("Scale"), 2, 4, 2, 0.132f, 0.26f, 12,
						YM("Seed"), 0, 0, 1f, 1f, 0.45f);
					break;

				case 3:
					layer = XKE.J(context.Size, GM("Scale"), 2, 3, 2, 0.132f, 0.25f, 12,
						YM("Seed"), 0, 0, 1f, 1f, 0.45f);
					break;
			}

			JAA.NC(10d);

			layer = TNE.S(layer, context.Size.X);
			JAA.NC(25d);

			// Build the edge bias layer
			var edgeBiasLayer = OKE.C(context.Size.X, 1f - GM("Edge"));
			layer = PNE.C(layer, edgeBiasLayer, 1f, 4, true);

			var adiImage = TVE.CS(layer);
			var tasks = new List<Task>();
			// Each task gets its own clone so that no MagickImage is shared between threads. The
			// clones must exist before the tasks start.
			var esiImage = (MagickImage) adiImage.Clone();
			var mountainImage = (MagickImage) adiImage.Clone();
			JAA.NC(30d);

			// Go separate places to get rough & smooth
			tasks.Add(Task.Run(() => DrawTask(context, esiImage, 90)));
			JAA.NC(36d);

			tasks.Add(Task.Run(() => DrawTask(context, mountainImage, 270)));
			JAA.NC(43d);

			tasks.Add(Task.Run(() => DrawTask(context, adiImage, 0)));

			JAA.NC(53d);
			// The wait must finish before the three images are read, since DrawTask resizes and
			// rewrites each one in place.
			Task.WhenAll(tasks).Wait();

			var blurData = TVE.MS(mountainImage);
			var layerData = TVE.MS(adiImage);
			var erodeData = TVE.MS(esiImage);

			JAA.NC(60d);

			// The 0° and 90° results form a mask, which is then combined with the 270° result.
			var rMask = PNE.D(ref layerData, ref erodeData);
			esiImage.Dispose();
			mountainImage.Dispose();
			adiImage.Dispose();

			JAA.NC(62d);
			layer = PNE.D(ref blurData, ref rMask);

			JAA.NC(65d);
			layer = OFE.C(layer, context.Size.X, 0.25f, 0.45f, true, 0f, OFE.ZFE.S, 0.5f, 12, 0.5f, false, 2, OFE.TFE.S, OFE.AFE.C, YM("Seed") + 2, null, 0f, 45f, 0.45f);
			JAA.NC(75d);
			layer = PNE.D(layer, OFE.C(layer, context.Size.X, 0.1f, 0.3f, true, 0f, OFE.ZFE.C, 0f, 12, 0.5f, false, 1, OFE.TFE.S, OFE.AFE.C, YM("Seed") + 3, null, 0f, 45f, 0.45f));

			JAA.NC(80d);
			// Samples below 0.00001 are set to exactly zero. Each index is written only by its own
			// iteration.
			Parallel.For(0, layer.Length, IVE.E(-1), i =>
			{
				if (layer[i] < 0.00001f)
					layer[i] = 0f;
			});

			JAA.NC(84d);
			if (QM("Bulky", false))
			{
				using (var magickImage = TVE.CS(layer))
				{
					// When the image width equals context.Size.X, the factors cancel to a
					// constant. For example, 10×1024/100×512/1024 = 51.2.
					magickImage.Evaluate(Channels.All, EvaluateOperator.Log, 10f * magickImage.Width / 100d * (512d / context.Size.X));
					layer = TVE.MS(magickImage);
				}

				new YOE().E(layer, 1.5f, context.Size.X);
			}
			JAA.NC(90d);
			var height = GM("Height");
			// At the default Height of 1 this step is skipped. Below 1, the data go through TNE.E
			// with bounds 0 and Height.
			if (height < 1)
			{
				layer = TNE.E(layer, 0f, height);
			}
			JAA.NC(97d);
			RM(context, "Output", null, new Heightfield(layer), globalMap, true);
			JAA.NC(100d);
			return true;
		}

		private void DrawTask(FZA context, MagickImage target, int rotate = 0)
		{
			// Every copy is worked on at a fixed 1024×1024, whatever the target size, and is
			// resized back at the end.
			var size = 1024;
			target.Resize(size, size);
			target.Alpha(AlphaOption.Off);
			target.ColorType = ColorType.Grayscale;
			target.ColorSpace = ColorSpace.LinearGray;

			// The rotation is undone after processing with the same angle negated. Alpha is
			// removed after each turn so that the corners the rotation uncovers carry no alpha.
			if (rotate != 0)
			{
				TVE.XC(ref target, rotate, EFE.CFE.S);
				target.Alpha(AlphaOption.Remove);
			}

			var data = TVE.PS(target);

			var adjuster = new UNE();
			// This handler is raised from worker threads, so ProgressTheActionButton may run off
			// the calling thread.
			adjuster.C += ProgressTheActionButton;
			data = adjuster.M(ref data, 10, 1f, 0.03f, false, 600000);


			TVE.IS(target, data);

			if (rotate != 0)
			{
				TVE.XC(ref target, -rotate, EFE.CFE.S);
				target.Alpha(AlphaOption.Remove);
			}

			target.Resize(context.Size.X, context.Size.Y);
			target.Alpha(AlphaOption.Off);
			target.ColorType = ColorType.Grayscale;
			target.ColorSpace = ColorSpace.LinearGray;
		}

		private void ProgressTheActionButton(double e)
		{
			LC(this, new OZA(e));
		}
	}
}
