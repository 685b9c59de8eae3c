/*
 * Outputs a mask stored as a resource under the node's Id. If no resource is present, it outputs a
 * zero-filled array. Otherwise the image is made grayscale, resized to the context size, passed
 * through UUE when Power is non-zero, and passed to TNE.E with bounds 0 and 1 before being stored.
 */
using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using ImageMagick;
using A;

namespace Gaea.Layers.Primitives
{
	[Serializable]
	public class Mask : LayerBase
	{
		public Mask()
		{
			Name = "Mask";
			NodeType = NodeClass.Primitive;
			HasInstrinsicParameters = true;
			Editor = "Gaea.UI.Editors.MaskEditorEx";
			Version = 3;
			OverlayType = PQE.I;
			DisplayOverride = DisplayFormat.Mask;
		}

		public override void DC()
		{
			Parameters = new ParamList
			{
				new PTitle("Blur")
				{
					IsOpen = true
				},
				new PDouble("Power", 2, 0, 20) {Brush = KAA.EC(SliderColors.green1)}
			};

			Ports.U(false);
			base.DC();
		}

		/// <summary>
		/// Returns the same port name that YC stores its result under.
		/// </summary>
		public override string XC()
		{
			return "Output";
		}

		public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
		{
			// An image is decoded only when a resource is parented to this node's Id.
			var image = JAA.ResourceManager.IsParentedResourcePresent(Id) ? new MagickImage(JAA.ResourceManager.GetBytes(Id)) : null;
			if (image == null)
			{
				RM(context, "Output", null, new Heightfield(new float[context.Size.C()]), null, false);
				return true;
			}

			image.ColorType = ColorType.Grayscale;
			image.Alpha(AlphaOption.Off);
			image.Resize(context.Size.X, context.Size.Y);
			var data = TVE.MS(image);
			image.Dispose();
			var power = GM("Power");
			if (power != 0f)
			{
				// The third argument scales with size. Power 2 at width 1024 gives 2 × 0.005 ×
				// 1024 = 10.24, and Power 0 skips the call entirely.
				data = new UUE().U(data, context.Size.X, power * 0.005f * context.Size.X, 10);
			}

			TNE.E(ref data, 0f, 1f);
			RM(context, "Output", null, new Heightfield(data), null, true);
			return true;
		}
	}
}
