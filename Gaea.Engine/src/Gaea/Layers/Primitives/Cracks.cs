/*
 * Produces a cracks heightfield. DC declares the parameters and the output port, YC reads them,
 * and EZ sums one field per octave into a single array. The sum is passed through TNE.M with a
 * Depth-dependent value and then through TNE.S. Style then decides the finish: Classic keeps the
 * result as is, Hard cuts it to 0 or 1 at 0.5, and Normal also runs the binary field through A.POE
 * and TNE.S again.
 */
using System;
using System.Threading.Tasks;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using ImageMagick;
using DalsaTec;
using DalsaTec.Noise;

namespace Gaea.Layers.Primitives
{
	[Serializable]
	public class Cracks : LayerBase
	{
		public Cracks()
		{
			base.Name = "Cracks";
			this.NodeType = NodeClass.Primitive;
			this.IsCancellable = true;
			base.Version = 2;
			base.UpgradeMessage = "Extra functionality (Slight adjustment needed)";
		}

		public override void DC()
		{
			this.Parameters = new ParamList
			{
				new PTitle("Cracks", false)
				{
					IsOpen = true
				},
				new PChoice("Style", 1, new string[]
				{
					"Normal",
					"Hard",
					"Classic"
				}),
				new PInt("Octaves", 1, 1, 10),
				new PDouble("Scale", 0.25, 0.0, 1.0, false),
				new PDouble("Depth", 0.35, 0.0, 1.0, false),
				new PDouble("Jitter", 0.5, 0.0, 1.0, false),
				new PDouble("Warp Strength", 0.2f, 0.0, 1.0, false),
				new PDouble("Warp Size", 0.35f, 0.0, 1.0, false),
				A.EZA.O("Seed", 0),
				new PTitle("Advanced settings", false)
				{
					IsOpen = false
				},
				new PDouble("Scale X", 2.0, 0.0, 100.0, false),
				new PDouble("Scale Y", 2.0, 0.0, 100.0, false)
			};
			this.Ports.U(true);
			base.DC();
		}

		public override bool YC(A.FZA context, ref Heightfield[] inputs, ref Heightfield output)
		{
			int num = this.XM("Style", 0);
			int num2 = this.YM("Octaves");
			float num3 = this.GM("Warp Size");
			float num4 = this.GM("Warp Strength");
			int num5 = this.YM("Seed");
			float num6 = this.GM("Jitter");
			// Scale is inverted before use: the default 0.25 passes 0.75 to EZ, so a higher Scale
			// setting gives a smaller number.
			float scale = 1f - this.GM("Scale");
			float num7 = this.GM("Scale X");
			float num8 = this.GM("Scale Y");
			float num9 = this.GM("Depth");
			float[] array = Cracks.EZ(context, num2, scale, num5, num7, num8, num6, num3, num4, num, num9);
			this.RM(context, "Output", null, new Heightfield(array), output, true);
			return true;
		}

		internal static float[] EZ(A.FZA context, int octaves, float scale, int seed, float scaleX, float scaleY, float jitter, float warpSize, float warpStrength, int style, float depth)
		{
			float[] cracks = new float[context.M];
			for (int i = 0; i < octaves; i++)
			{
				// Each octave gets its own seeds, seed + 2i for this field and seed + i for its
				// warp; with Seed 5 and three octaves this call sees 5, 7 and 9.
				float[] array = A.XKE.J(context.Size, scale, 0, 7, 0, 0f, 0f, 0, seed + i * 2, 0, 0, scaleX, scaleY, jitter);
				// Warping is skipped when either Warp Size or Warp Strength is 0.
				if (warpSize > 0f && warpStrength > 0f)
				{
					array = A.OFE.C(array, context.Size.X, warpSize, warpStrength, true, 0f, A.OFE.ZFE.S, 0.85f, 12, 0.5f, false, 1, A.OFE.TFE.S, A.OFE.AFE.C, seed + i, null, 0f, 45f, 0.45f);
				}
				cracks = A.PNE.U(cracks, array);
			}
			cracks = A.TNE.M(cracks, 1f - 0.3f * A.EZA.D(depth, 0f, 2f), 1f);
			cracks = A.TNE.S(cracks, context.Size.X);
			if (style < 2)
			{
				// Each index is written only by its own iteration, so the threshold runs in
				// parallel without locking.
				Parallel.For(0, cracks.Length, A.IVE.E(-1), delegate(int index)
				{
					cracks[index] = ((cracks[index] > 0.5f) ? 1f : 0f);
				});
				if (style == 0)
				{
					cracks = new A.POE().SC(cracks, context.Size.X, (float)context.Size.X * 0.5f, 0.5f, true, false, true);
					cracks = A.TNE.S(cracks, context.Size.X);
				}
			}
			return cracks;
		}
	}
}
