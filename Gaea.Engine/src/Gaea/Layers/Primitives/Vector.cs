/*
 * Declares a vector node's parameters and ports; its build step produces no heightfield and only
 * reports whether vector data exists.
 */
using System;
using System.IO;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Layers.Primitives
{
	[Serializable]
	public class Vector : LayerBase
	{
		public Vector()
		{
			base.Name = "Vector";
			this.NodeType = NodeClass.Primitive;
			this.IsFast = true;
			this.IsCancellable = false;
			this.Editor = "Gaea.UI.Editors.VectorEditor";
		}

		public override void DC()
		{
			this.Parameters = new ParamList
			{
				new PString("Vector", ""),
				new PBoolean("Peak", false),
				new PBoolean("Distort", false),
				new PDouble("Distort Amount", 0.33, 0.0, 1.0, false),
				new PBoolean("Smooth", false),
				new PBoolean("Invert", false)
			};
			this.Ports.U(true);
			base.DC();
		}

		public override bool YC(A.FZA context, ref Heightfield[] inputs, ref Heightfield output)
		{
			// Succeeds when a .bin file named after the node's Id exists under the path from
			// JAA.IS, or else when the Vector string holds non-blank text; the file check runs
			// first.
			return File.Exists(string.Format("{0}\\{1:D}.bin", A.JAA.IS(), this.Id)) || !string.IsNullOrEmpty(this.Parameters.N("Vector").Value.Trim());
		}
	}
}
