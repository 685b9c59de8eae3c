/*
 * Loads a stored float resource, chosen by the Resource Guid parameter, as the node's output,
 * resized to the build size, grayscale and without alpha.
 */
using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using ImageMagick;

namespace Gaea.Layers.Primitives
{
	[Serializable]
	public class Resource : LayerBase
	{
		public Resource()
		{
			base.Name = "Resource";
			this.NodeType = NodeClass.Primitive;
			this.Editor = "Gaea.UI.Editors.ResourceEditor";
		}

		public override void DC()
		{
			this.Parameters = new ParamList
			{
				new PGuid("Resource")
			};
			this.Ports.U(false);
			base.DC();
		}

		public override bool YC(A.FZA context, ref Heightfield[] inputs, ref Heightfield output)
		{
			// A missing resource fails the build with false and writes no output.
			if (!A.JAA.ResourceManager.IsResourcePresent(this.Parameters.W("Resource").Value))
			{
				return false;
			}
			// The image from TVE.CS is disposed when the using block ends, after its floats have
			// been read back.
			using (MagickImage magickImage = A.TVE.CS(A.JAA.ResourceManager.GetFloats(this.Parameters.W("Resource").Value)))
			{
				magickImage.AdaptiveResize(context.Size.X, context.Size.Y);
				magickImage.ColorType = ColorType.Grayscale;
				magickImage.Alpha(AlphaOption.Off);
				this.RM(context, "Output", null, new Heightfield(A.TVE.MS(magickImage)), null, true);
			}
			return true;
		}
	}
}
