using System;
using ImageMagick;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Core;
using A;

namespace Gaea.Layers.Primitives
{
	/// <summary>
	/// Create a broken-up island shape as a mask.
	/// </summary>
	[Serializable]
	public class Island : LayerBase
	{
		public Island()
		{
			Name = "Island";
			NodeType = NodeClass.Primitive;
			HasInstrinsicParameters = false;
			Editor = "Gaea.UI.Editors.IslandEditor";
			CanMask = false;
			Version = 2;
			Variant = 1;
		}

		/// <summary>
		/// Sets all the parameters and their various modules including the outputs.
		/// You normally do not need it as the default provides all needed functionality.
		/// </summary>
		public override void DC()
		{
			Parameters = new ParamList
			{
				new PTitle("Blur", false){IsOpen = true},
				new PInt("Breakage", 2,1, 6)
				{
					Brush = KAA.EC(SliderColors.green1)
				},
				new PInt("Complexity", 4,1, 4)
				{
					Brush = KAA.EC(SliderColors.teal1)
				},
				EZA.O("Seed", 0)
			};

			Ports.U(false);
			Ports.O("Output").DisplayFormat = DisplayFormat.Mask;
			base.DC();
		}

		public override bool YC(FZA context, ref Heightfield[] sources, ref Heightfield globalMap)
		{
			MagickImage layer;
			if (JAA.ResourceManager.IsParentedResourcePresent(Id))
			{
				// A stored resource for this node is used as the base image instead of a black
				// canvas, and is then resized to the build size.
				layer = new MagickImage(JAA.ResourceManager.GetBytes(Id));
			}
			else
			{
				layer = new MagickImage(MagickColors.Black, context.Size.X, context.Size.Y);
			}

			layer.ColorType = ColorType.Grayscale;
			layer.Alpha(AlphaOption.Off);
			layer.AdaptiveResize(context.Size.X, context.Size.Y);

			// Determine breakage first, storing in a temporary variable and overriding if we're on the legacy version
			var breakage = 0.25f;
			var complexity = 4;

			// The Complexity slider values 1 to 4 map to 4, 6, 8 and 14.
			switch (YM("Complexity"))
			{
				case 1: complexity = 4; break;
				case 2: complexity = 6; break;
				case 3: complexity = 8; break;
				case 4: complexity = 14; break;
			}

			if (Version == 1)
			{
				switch (YM("Breakage"))
				{
					case 1: breakage = 0.05f; break;
					case 2: breakage = 0.1f; break;
					case 3: breakage = 0.15f; break;
					case 4: breakage = 0.25f; break;
					case 5: breakage = 0.35f; break;
					case 6: breakage = 0.45f; break;
				}
			}
			else
			{
				switch (YM("Breakage"))
				{
					case 1: breakage = 0.05f; break;
					case 2: breakage = 0.25f; break;
					case 3: breakage = 0.45f; break;
				}
			}

			XXE.I(ref layer, breakage, 0f, complexity, 0.2f, 0.035f, YM("Seed"));

			RM(context, "Output", null, new Heightfield(TVE.MS(layer)), null, false);

			layer.Dispose();
			return true;
		}
	}
}
