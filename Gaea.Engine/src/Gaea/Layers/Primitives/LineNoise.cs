using System;
using System.Collections.Generic;
using ImageMagick;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Core;
using Gaea.Engine.Core.Types;
using A;

namespace Gaea.Layers.Primitives
{
	/// <summary>
	/// Generates a line of noise of the specified type.
	/// </summary>
	[Serializable]
	public class LineNoise : LayerBase
	{
		public LineNoise()
		{
			Name = "LineNoise";
			NodeType = NodeClass.Primitive;
			IsCancellable = true;
			Keywords = "ln";
		}

		/// <summary>
		/// Sets all the parameters and their various modules including the outputs.
		/// You normally do not need it as the default provides all needed functionality.
		/// </summary>
		public override void DC()
		{
			Parameters = new ParamList
			{
				new PChoice("Type", 0)
				{
					Choices =
					{
						"Random",
						"Gaussian",
						"Impulse",
						"Uniform",
					}
				},
				EZA.O("Seed", 0)
			};

			Ports.U(true);
			base.DC();
		}

		public override bool YC(FZA context, ref Heightfield[] sources, ref Heightfield globalMap)
		{
			MagickColor color = MagickColors.White;
			float[] rawData;

			Vector2D v = context.Size;
			// One row of noise is made at the build width and then repeated for every row, so
			// every column is constant down the image.
			using (var image = new MagickImage(color, v.X, 1) { ColorType = ColorType.Grayscale })
			{

				// Seeding Magick's random generator makes the noise repeat for the same seed; the
				// seed is process-wide, so other Magick work running at the same time shares it.
				MagickNET.SetRandomSeed(YM("Seed"));

				switch (Parameters.S("Type", 0).Value)
				{
					case 1: image.AddNoise(NoiseType.Gaussian); break;
					case 2: image.AddNoise(NoiseType.Impulse); break;
					case 3: image.AddNoise(NoiseType.Uniform); break;
					default: image.AddNoise(NoiseType.Random); break;
				}

				image.Alpha(AlphaOption.Remove);

				rawData = TVE.MS(image);
			}

			var lines = new List<float>();
			for (var y = 0; y < context.Size.Y; y++)
				lines.AddRange(rawData);

			RM(context, "Output", null, new Heightfield(lines.ToArray()), globalMap, true);

			return true;
		}
	}
}
