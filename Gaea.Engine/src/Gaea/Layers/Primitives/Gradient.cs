using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using ImageMagick;
using Gaea.Core;
using Gaea.Core.Enums;
using Gaea.Core.Parameters;
using A;

namespace Gaea.Layers.Primitives
{
	/// <summary>
	/// A gradient command generates linear, radial or helix gradient into the output.
	/// </summary>
	[Serializable]
	public class Gradient : LayerBase
	{
		public Gradient()
		{
			Name = "Gradient";
			NodeType = NodeClass.Primitive;
			IsCancellable = true;
			Version = 2;
			AllowViewportPicker = PickerMode.Placement;
		}

		/// <summary>
		/// Sets all the parameters and their various modules including the outputs.
		/// You normally do not need it as the default provides all needed functionality.
		/// </summary>
		public override void DC()
		{
			var scaleBrush = KAA.SC("#00bda4");
			var directionBrush = KAA.SC("#635a96");
			Parameters = new ParamList
			{
				new PChoice("Type", 0)
				{
					Choices =
					{
						"Linear",
						"Radial",
						"Helix"
					}
				},
				new PDouble("Scale", 1, 0, 4, false)
				{
					Brush = scaleBrush
				},
				new PInt("Direction", 0, 0, 360)
				{
					Brush = directionBrush,
					DisplayType = ParameterDisplayType.Angle
				},
				new PChoice("Edge Behavior", 1)
				{
					Choices =
					{
						"None",
						"Mirror",
						"Repeat",
						"Edge"
					}
				},
				new PDouble("X", 0.5, 0, 1, false),
				new PDouble("Y", 0.5, 0, 1, false),
				new PInt("Start", 0,0, 360),
				new PInt("End", 360,0, 360)
			};

			Ports.U(true);
			base.DC();
		}

		public override void GC()
		{
			Parameters.M("Direction", 0).IsVisible = Parameters.S("Type", 0).Value == 0;
			Parameters.U("X", 0).IsVisible = Parameters.S("Type", 0).Value != 0;
			Parameters.U("Y", 0).IsVisible = Parameters.S("Type", 0).Value != 0;
			Parameters.M("Start", 0).IsVisible = Parameters.S("Type", 0).Value == 2;
			Parameters.M("End", 0).IsVisible = Parameters.S("Type", 0).Value == 2;
		}

		internal override void KC(float x, float y)
		{
			Parameters.U("X", 0).Value = x;
			Parameters.U("Y", 0).Value = y;
		}

		public override bool YC(FZA context, ref Heightfield[] sources, ref Heightfield globalMap)
		{
			GC();

			// Version 1 nodes always take the image-based path, whatever the chosen type.
			if (Version == 1)
			{
				return ProcessImage(context, globalMap);
			}

			OKE.HKE edgeType;
			// Edge Behavior 0 and 3 (None and Edge) both map to the same edge type here; only the
			// image path tells them apart.
			switch (Parameters.S("Edge Behavior", 0).Value)
			{
				case 1: edgeType = OKE.HKE.E; break;
				case 2: edgeType = OKE.HKE.S; break;
				default: edgeType = OKE.HKE.C; break;
			}

			switch (Parameters.S("Type", 0).Value)
			{
				case 0:
					// The linear gradient is always centred and only its length scales with Scale
					// times the width; X and Y are not used here.
					var gradient = OKE.S(context.Size.X, context.Size.X / 2f, context.Size.X / 2f, GM("Scale") * context.Size.X, YM("Direction"), edgeType);
					RM(context, "Output", null, new Heightfield(gradient), globalMap, true);

					break;
				case 1:
					// The radius is Scale times half the width, so at Scale 1 on a 1024 build it
					// reaches 512 pixels from the picked centre.
					var radialGradient = OKE.C(context.Size.X, (context.Size.X * GM("X")), (context.Size.X * GM("Y")), GM("Scale") * (context.Size.X * 0.5f));
					RM(context, "Output", null, new Heightfield(radialGradient), globalMap, true);

					break;

				default:
					return ProcessImage(context, globalMap);
			}

			return true;
		}

		private bool ProcessImage(FZA context, Heightfield globalMap)
		{
			var layer = new MagickImage(MagickColors.Black, context.Size.X, context.Size.Y);
			switch (Parameters.S("Edge Behavior", 0).Value)
			{
				case 0: layer.VirtualPixelMethod = VirtualPixelMethod.Black; break;
				case 1: layer.VirtualPixelMethod = VirtualPixelMethod.Mirror; break;
				case 2: layer.VirtualPixelMethod = VirtualPixelMethod.Tile; break;
				case 3: layer.VirtualPixelMethod = VirtualPixelMethod.Edge; break;
			}

			switch (Parameters.S("Type", 0).Value)
			{
				case 0:
					var gradient = new MagickImage("gradient:", layer.Width, (int)(context.Size.Y * GM("Scale")))
					{
						VirtualPixelMethod = layer.VirtualPixelMethod
					};
					layer.ColorType = ColorType.Grayscale;
					gradient.ColorType = ColorType.Grayscale;

					try
					{
						if (GM("Scale") == 1)
						{
							layer.Composite(gradient, layer.Width / 2 - gradient.Width / 2, layer.Height / 2 - gradient.Height / 2);
						}
						else
						{
							// Determine how many tiles we must put down
							int height = gradient.Height;
							// Repeats the band down the image. For example, 1024 high at Scale 0.3
							// gives bands 307 high and round(3.34)+1 = 4 tiles, enough to cover
							// the last partial band.
							int numTiles = (int)Math.Round(context.Size.Y / (double)height, MidpointRounding.ToEven) + 1;

							for (int y = 0; y < numTiles; y++)
							{
								layer.Composite(gradient, 0, height * y);
							}
						}
					}
					catch (Exception)
					{
						// If tiling throws, a single centred band is used instead.
						layer.Composite(gradient, layer.Width / 2 - gradient.Width / 2, layer.Height / 2 - gradient.Height / 2);
					}


					if (YM("Direction") != 0)
					{
						// Rotate our gradient
						layer.Distort(DistortMethod.ScaleRotateTranslate, YM("Direction"));
					}

					// Cleanup
					gradient.Dispose();

					break;

				case 1:
					var circle = CSA.N(GM("Scale") < 1);
					circle.GaussianBlur(33, 33);

					// Resize our circle factoring in the scale. It should already be square... and if it isn't this won't work out as well
					var size = (int)(context.Size.X * GM("Scale"));
					circle.AdaptiveResize(size, size);

					// Composite our radial gradient on top of the existing image
					layer.Composite(circle, (int)(GM("X") * context.Size.X) - circle.Width / 2, (int)(GM("Y") * context.Size.Y) - circle.Height / 2);

					circle.Dispose();

					break;

				case 2:
					// Destroy our image preemptively to save memory...
					layer.Dispose();


					// The gradient is generated in a Cartesian system, and imported into the Polar space of Magick's radial distortion. 
					// By default, gradients will read in top-down into the image, in that the 0.0 vertex will start at the top of the image, and run clockwise,
					// in a 360 degree path, ending at the top of the image once more. 
					// The center of the image indicates what vertex point the image wraps around... So if we wish to spiral into the center, 
					// we must spiral towards 0.0
					//
					// To do this, we rotate the default gradient 90 degrees to the left... so the 0.0 vertex seems like it is halfway around the image
					layer = new MagickImage(MagickColors.Black, 512, 512);
					layer.Read("gradient:");

					// Gradients, being gradients, are not grayscale, and thus the radial won't generate properly. 
					layer.ColorType = ColorType.Grayscale;

					// Rotate our components on the Cartesian plane
					layer.Distort(DistortMethod.ScaleRotateTranslate, -90);

					layer.Distort(DistortMethod.Polar,
						-1,
						0,
						layer.Width * GM("X"), layer.Height * GM("Y"),
						YM("Start"), YM("End")
					);

					// Maximize data integrity of the polar transform
					layer.Interpolate = PixelInterpolateMethod.Average9;
					layer.FilterType = FilterType.Gaussian;
					layer.AdaptiveResize(context.Size.X, context.Size.Y);
					break;
			}

			layer.ColorType = ColorType.Grayscale;
			layer.Alpha(AlphaOption.Off);

			RM(context, "Output", null, new Heightfield(TVE.MS(layer)), globalMap, true);

			layer.Dispose();
			return true;
		}
	}
}
