/*
 * Produces a primitive output in one of three modes chosen by the Output setting: a flat height, a
 * solid colour, or accumulated ImageMagick noise. GC shows only the settings for the chosen mode.
 * YC calls GC, then branches on the same index. Each branch sets NodeType and the output port's
 * display format before storing its result through RM.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using A;
using Gaea.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Color = System.Windows.Media.Color;
using ImageMagick;

namespace Gaea.Layers.Primitives
{
	[Serializable]
	public class Constant : LayerBase
	{
		public Constant()
		{
			Name = "Constant";
			NodeType = NodeClass.Primitive;
			IsCancellable = true;
			Keywords = "k";
		}

		public override void DC()
		{
			// The Output choice indexes 0, 1 and 2 match the switch cases in GC and YC.
			var paramList = new ParamList
			{
				new PChoice("Output", 0)
				{
					Choices = new List<string>
					{
						"Height",
						"Color",
						"Noise"
					}
				},
				new PDouble("Height", 0.5, 0, 1, false),
				new PColor("Color", Colors.Black),
				new PChoice("Noise", 0, "Random", "Gaussian", "Impulse", "Laplacian"),
				new PInt("Iterations", 1, 1, 50),
				EZA.O("Seed")
			};

			Parameters = paramList;
			Ports.U(true);
			base.DC();
		}

		public override void GC()
		{
			var mode = XM("Output");
			// Any index other than 0 or 1 is treated as Noise.
			switch (mode)
			{
				case 0:
					Parameters.U("Height").IsVisible = true;
					Parameters.E("Color").IsVisible = false;
					Parameters.S("Noise").IsVisible = false;
					Parameters.M("Iterations").IsVisible = false;
					Parameters.M("Seed").IsVisible = false;
					break;

				case 1:
					Parameters.U("Height").IsVisible = false;
					Parameters.E("Color").IsVisible = true;
					Parameters.S("Noise").IsVisible = false;
					Parameters.M("Iterations").IsVisible = false;
					Parameters.M("Seed").IsVisible = false;
					break;

				default:
					Parameters.U("Height").IsVisible = false;
					Parameters.E("Color").IsVisible = false;
					Parameters.S("Noise").IsVisible = true;
					Parameters.M("Iterations").IsVisible = true;
					Parameters.M("Seed").IsVisible = true;
					break;
			}
		}

		public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
		{
			GC();
			var mode = XM("Output");
			switch (mode)
			{
				case 0:
				{
					// Every one of the context.M cells gets the same value. Height 0.5 gives a
					// field that is 0.5 everywhere.
					var heights = new float[context.M];
					var height = GM("Height");
					for (var i = 0; i < heights.Length; i++)
					{
						heights[i] = height;
					}

					if (JAA.CancellationPending)
					{
						return false;
					}

					// NodeType and the display format live on the instance, and colour mode
					// changes them, so height mode has to set them back.
					NodeType = NodeClass.Primitive;
					Ports.O("Output").DisplayFormat = DisplayFormat.Terrain;
					RM(context, "Output", null, new Heightfield(heights), output, true);
					break;
				}

				case 1:
				{
					NodeType = NodeClass.Color;
					Ports.O("Output").DisplayFormat = DisplayFormat.Bitmap;
					// Three floats are written per cell, interleaved R, G, B. They are raw Color
					// bytes from 0 to 255, not 0 to 1, so orange is stored as 255, 165, 0.
					var pixels = new float[context.I];
					var red = (float) Parameters.E("Color").Underlying.R;
					var green = (float) Parameters.E("Color").Underlying.G;
					var blue = (float) Parameters.E("Color").Underlying.B;
					var index = 0;
					for (var j = 0; j < context.M; j++)
					{
						pixels[index] = red;
						index++;
						pixels[index] = green;
						index++;
						pixels[index] = blue;
						index++;
					}

					RM(context, "Output", null, new Heightfield(pixels), null, false);
					break;
				}

				case 2:
				{
					NodeType = NodeClass.Primitive;
					Ports.O("Output").DisplayFormat = DisplayFormat.Terrain;
					var image = new MagickImage(MagickColors.Black, context.Size.X, context.Size.Y);
					var seed = YM("Seed");
					image.Progress += LayerBase.TM;
					image.Interpolate = PixelInterpolateMethod.Catrom;
					// Magick.NET's random seed is global and is reset to seed + k on each pass.
					// Passes therefore differ from each other, while the whole run repeats for a
					// given Seed.
					for (var k = 0; k < YM("Iterations"); k++)
					{
						MagickNET.SetRandomSeed(seed + k);
						switch (Parameters.S("Noise").Value)
						{
							// Gaussian noise is made on a separate black image and blended in,
							// while the other types add noise to the accumulating image directly.
							case 1:
								using (var noise = new MagickImage(MagickColors.Black, context.Size.X, context.Size.Y))
								{
									noise.AddNoise(NoiseType.Gaussian);
									image.Composite(noise, CompositeOperator.Blend);
									noise.Dispose();
								}

								break;
							case 2:
								image.AddNoise(NoiseType.Impulse);
								break;
							case 3:
								image.AddNoise(NoiseType.Laplacian);
								break;
							default:
								image.AddNoise(NoiseType.Random);
								break;
						}
					}

					// The image is made grayscale with alpha off before its data is read out by
					// TVE.MS.
					image.ColorType = ColorType.Grayscale;
					image.Alpha(AlphaOption.Off);
					RM(context, "Output", null, new Heightfield(TVE.MS(image)), output, true);
					image.Dispose();
					break;
				}
			}

			// Every mode, including an unmatched index, reports success.
			return true;
		}
	}
}
