/*
 * Scatters stamp shapes taken from the second to fourth inputs across the first input's
 * heightfield. DC declares the settings and three extra input ports, GC shows or hides settings,
 * and HC adds a warning for high variation counts. YC first builds a set of variants by randomly
 * scaling and rotating clones of the source images. It then picks placement points by a Random,
 * Poisson or Grid layout. Each variant is composited onto a black canvas at a point and blended
 * into the running result. One Random seeded from Seed drives every random draw, so the order of
 * draws decides the output for a given seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using A;
using ImageMagick;
using Gaea.Core;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using ParameterDisplayType = Gaea.Core.Parameters.ParameterDisplayType;
using Point = A.STA;

namespace Gaea.Layers.Primitives
{
	[Serializable]
	public class Bomber : LayerBase
	{
		public Bomber()
		{
			Name = "Bomber";
			NodeType = NodeClass.Filter;
			IsCancellable = true;
			Version = 2;
			IsHeavy = true;
			IsFast = false;
			IsParallelFriendly = false;
			NodeSize = 3;
			CannotTile = true;
		}

		public override void DC()
		{
			// Hex colours tint related sliders: Clusters and Jitter share one brush, Density and
			// the two strength values share another, and the scale and rotation pairs each have
			// their own.
			var brush = KAA.SC("#f6d973");
			var brush2 = KAA.SC("#cdc172");
			var brush3 = KAA.SC("#00bda4");
			var brush4 = KAA.SC("#86b065");
			// Choice indexes are read as numbers in YC: Distribution 0, 1 and 2 select the point
			// layout, Consistency 0 means Fair, and the Blend Mode index is mapped to a blend
			// code.
			var paramList = new ParamList
			{
				new PTitle("Bombing")
				{
					IsOpen = true
				},
				new PChoice("Distribution", 0, "Random", "Poisson", "Grid")
				{
					IsOpen = true
				},
				new PInt("Clusters", 3, 1, 30) {Brush = brush},
				new PDouble("Density", 0.2, 0.01, 0.9, false) {Brush = brush2, DisplayType = ParameterDisplayType.Percentage},
				new PInt("Variations", 5, 1, 25),
				new PChoice("Consistency", 0, "Fair", "Random")
				{
					IsOpen = true
				},
				new PDouble("Jitter", 0.05, 0, 0.6, false) {Brush = brush, DisplayType = ParameterDisplayType.Percentage},
				new PChoice("Blend Mode", 2) {Choices = {"Add", "Screen", "Max", "Difference"}},

				new PTitle("Variations")
				{
					IsOpen = true
				},
				new PInt("Strength", 20, 0, 100) {Brush = brush2},
				new PInt("Strength Max", 80, 0, 100) {Brush = brush2},
				new PBoolean("Proportional", true),
				new PDouble("Minimum Scale", 0.1, 0, 1, false) {Brush = brush3},
				new PDouble("Maximum Scale", 1, 0, 1, false) {Brush = brush3},
				new PInt("Minimum Rotation", 0, 0, 360) {Brush = brush4, DisplayType = ParameterDisplayType.Angle},
				new PInt("Maximum Rotation", 360, 0, 360) {Brush = brush4, DisplayType = ParameterDisplayType.Angle},

				EZA.O("Seed")
			};

			Parameters = paramList;
			Ports.I(false);
			// YC skips inputs[0] and treats each later input as a stamp source, so these ports
			// with indexes 1 to 3 supply the stamps.
			Ports.Add(new Port("Input2", 1, PortType.In, true));
			Ports.Add(new Port("Input3", 2, PortType.In, true));
			Ports.Add(new Port("Input4", 3, PortType.In, true));
			base.DC();
		}

		public override void GC()
		{
			// Clusters is shown only for Poisson (value 1), where it sets how many point batches
			// are appended.
			Parameters.M("Clusters").IsVisible = Parameters.S("Distribution").Value == 1;
			// With Proportional on, stamp strength follows the scale percentage, so the strength
			// range is hidden.
			Parameters.M("Strength").IsVisible = Parameters.M("Strength Max").IsVisible = !QM("Proportional");
		}

		public override void HC()
		{
			base.HC();
			if (YM("Variations") > 15)
			{
				MM("Too many variations can slow down the processing. Try using 15 or fewer variations.");
			}
		}

		public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
		{
			// GC runs first so that visibility matches the settings being read.
			GC();
			if (JAA.CancellationPending)
			{
				JAA.XC();
				return false;
			}

			var size = context.Size;
			var strength = YM("Strength");
			var strengthMax = YM("Strength Max");
			var seed = YM("Seed");
			var isFair = XM("Consistency") == 0;
			var maxScale = (int) (GM("Maximum Scale") * 100);
			var minScale = (int) (GM("Minimum Scale") * 100);
			var maxRotation = YM("Maximum Rotation");
			var minRotation = YM("Minimum Rotation");
			// Each upper bound is raised to its lower bound because Random.Next(min, max) throws
			// when max < min. Its upper bound is exclusive, so scale 10..100 draws 10 to 99, and
			// equal bounds return min.
			if (maxScale < minScale)
			{
				maxScale = minScale;
			}

			if (minScale > maxScale)
			{
				minScale = maxScale;
			}

			if (maxRotation < minRotation)
			{
				maxRotation = minRotation;
			}

			if (strengthMax < strength)
			{
				strengthMax = strength;
			}

			var randomizer = new Random(seed);
			var points = new List<Point>();
			var jitter = GM("Jitter");
			// This count is used only by the Random layout. The default Density of 0.2 gives
			// (int)51.2 = 51 points.
			var pointCount = (int) (256f * GM("Density"));
			var sources = new MagickImageCollection();
			foreach (var heightfield in inputs.Skip(1))
			{
				sources.Add(heightfield.S());
			}

			var variants = new MagickImageCollection();
			var proportional = QM("Proportional");
			var variationCount = YM("Variations");
			// Fair adds one variation per source, and the first variations clone each source in
			// order, so every source is used at least once. For example, 5 Variations with 3
			// sources gives 8 variants: sources 0, 1 and 2, then 5 random picks.
			if (isFair)
			{
				variationCount += sources.Count;
			}

			for (var i = 0; i < variationCount; i++)
			{
				IMagickImage<float> variant;
				if (isFair && i < sources.Count)
				{
					variant = sources[i].Clone();
				}
				else
				{
					variant = sources[randomizer.Next(0, sources.Count)].Clone();
				}

				// Black virtual pixels make any area sampled outside the image read as zero after
				// a resize or rotation.
				variant.Interpolate = PixelInterpolateMethod.Nearest;
				variant.VirtualPixelMethod = VirtualPixelMethod.Black;
				var scale = randomizer.Next(minScale, maxScale);
				if (scale != 100)
				{
					variant.Resize(new Percentage(scale));
				}

				var rotation = randomizer.Next(minRotation, maxRotation);
				if (rotation != 0)
				{
					TVE.XC(ref variant, rotation, EFE.CFE.C);
				}

				// Only resized variants have their data passed through TNE.E and written back. The
				// factor is scale/100 when Proportional is on (scale 40 gives 0.4), or a draw in
				// [Strength, Strength Max)/100 otherwise. A variant at exactly 100% is left
				// unchanged.
				if (scale != 100)
				{
					var data = TVE.MS(variant);
					TNE.E(ref data, 0f, (proportional ? scale : randomizer.Next(strength, strengthMax)) / 100f);
					TVE.VS(variant, data);
				}

				variants.Add(variant);
				JAA.FC(i + 1, variationCount);
			}

			// The variants are clones, so the sources can be disposed here.
			sources.Dispose();
			switch (Parameters.S("Distribution").Value)
			{
				// Coordinates fall in hundredths from -0.10 to 1.09, so stamps can straddle the
				// edges.
				case 0:
					for (var j = 0; j < pointCount; j++)
					{
						points.Add(new Point(randomizer.Next(-10, 110) / 100f, randomizer.Next(-10, 110) / 100f));
					}

					break;

				// XNE is seeded with the same Seed. Each cluster appends the points returned for
				// the box from -0.3 to 1.3, with 1 - Density as an argument.
				case 1:
				{
					var poisson = new XNE();
					poisson.U(seed);
					for (var k = 0; k < YM("Clusters"); k++)
					{
						points.AddRange(poisson.W(new Point(-0.3f, -0.3f), new Point(1.3f, 1.3f),
							1 - GM("Density"), 1));
					}

					break;
				}
				// The step is 1 - Density, and rows run from one step below 0 while below 1 +
				// step. Density 0.5 gives the values -0.5, 0, 0.5 and 1.0 on each axis, which
				// makes 16 points added row by row.
				case 2:
				{
					var spacing = 1 - GM("Density");
					var gridX = 0 - spacing;
					var gridY = 0 - spacing;
					while (gridY < 1.0 + spacing)
					{
						while (gridX < 1.0 + spacing)
						{
							points.Add(new Point(gridX, gridY));
							gridX += spacing;
						}

						gridX = 0 - spacing;
						gridY += spacing;
					}

					break;
				}
			}

			var width = context.Size.X;
			var result = QPE.MC(inputs[0].Data);
			int blendMode;
			// Maps UI indexes to codes for PNE.C: Add is 1, Max is 6, Difference is 10, and Screen
			// or anything else is 2.
			switch (XM("Blend Mode"))
			{
				case 0:
					blendMode = 1;
					break;

				case 2:
					blendMode = 6;
					break;

				case 3:
					blendMode = 10;
					break;

				default:
					blendMode = 2;
					break;
			}

			// No more than 128 points are stamped, taken in list order. A dense grid that goes
			// over the cap loses its later, higher-Y rows.
			var count = Math.Min(points.Count, 128);
			for (var l = 0; l < count; l++)
			{
				var stamp = variants[randomizer.Next(0, variants.Count)];
				// The point is shifted up and left by a random fraction of jitter, then scaled by
				// width on both axes and centred on the stamp. With point 0.5, no jitter, width
				// 1024 and a 200-pixel stamp, the offset is 512 - 100 = 412.
				var offsetX = (int) ((points[l].X - randomizer.NextDouble() * jitter) * width) - stamp.Width / 2;
				var offsetY = (int) ((points[l].Y - randomizer.NextDouble() * jitter) * width) - stamp.Height / 2;
				// Each stamp goes onto a fresh full-size black canvas, which is blended into
				// result with weight 1 and disposed before the next stamp.
				using (var canvas = new MagickImage(MagickColors.Black, size.X, size.Y))
				{
					canvas.ColorType = ColorType.Grayscale;
					canvas.Composite(stamp, offsetX, offsetY);
					var layer = TVE.MS(canvas);
					result = PNE.C(ref result, ref layer, 1f, blendMode);
					JAA.FC(l, count + variationCount);
				}

				// Cancellation is checked after every stamp, and the variants are disposed before
				// returning false.
				if (JAA.CancellationPending)
				{
					JAA.XC();
					variants.Dispose();
					return false;
				}
			}

			variants.Dispose();
			RM(context, "Output", null, new Heightfield(result), output, true);
			return true;
		}
	}
}
