/*
 * Generates a mountain range heightfield along one of two Style paths. High Altitude multiplies a
 * TNE.S-processed mask field by a detail field whose integer argument follows Definition, and on
 * Version 1 it smooths the product with a wavelet denoise. With Base sums four fields of rising
 * scale, passed to TNE.E with halving factors, and warps the sum through A.OFE.C. GC hides Scale,
 * Height and Definition for With Base, which never reads them, and YC calls GC before building.
 */
using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using ImageMagick;
using DalsaTec;
using DalsaTec.Noise;

namespace Gaea.Layers.Primitives
{
	[Serializable]
	public class Range : LayerBase
	{
		public Range()
		{
			base.Name = "Range";
			this.NodeType = NodeClass.Primitive;
			this.IsCancellable = true;
			base.Variant = 1;
			base.Version = 2;
		}

		public override void DC()
		{
			System.Windows.Media.SolidColorBrush solidColorBrush = A.KAA.SC("#00bda4");
			this.Parameters = new ParamList
			{
				new PTitle("Mountain Range", false)
				{
					IsOpen = true
				},
				new PChoice("Style", 0)
				{
					Choices = new System.Collections.Generic.List<string>
					{
						"High Altitude",
						"With Base"
					}
				},
				new PDouble("Scale", 0.6, 0.0, 1.0, false)
				{
					Brush = A.KAA.SC("#f6d973")
				},
				new PDouble("Height", 0.65, 0.0, 1.0, false)
				{
					Brush = A.KAA.SC("#52a779")
				},
				new PDouble("Definition", 0.65, 0.25, 1.0, false)
				{
					Brush = A.KAA.SC("#1683b1")
				},
				new PDouble("Chaos", 0.65, 0.0, 1.0, false),
				A.EZA.O("Seed", 0),
				new PTitle("Advanced settings", false)
				{
					IsOpen = false
				},
				new PDouble("Scale X", 1.0, 0.01, 2.5, false)
				{
					Brush = solidColorBrush
				},
				new PDouble("Scale Y", 1.0, 0.01, 2.5, false)
				{
					Brush = solidColorBrush
				}
			};
			this.Ports.U(true);
			base.DC();
		}

		public override void GC()
		{
			this.Parameters.U("Scale", 0.0).IsVisible = (this.Parameters.S("Style", 0).Value != 1);
			this.Parameters.U("Height", 0.0).IsVisible = (this.Parameters.S("Style", 0).Value != 1);
			this.Parameters.U("Definition", 0.0).IsVisible = (this.Parameters.S("Style", 0).Value != 1);
		}

		public override bool YC(A.FZA context, ref Heightfield[] inputs, ref Heightfield output)
		{
			this.GC();
			if (this.XM("Style", 0) == 0)
			{
				// Chaos is inverted into the last argument, so the default 0.65 passes 0.35; Scale
				// is halved first, so 0.6 gives 0.3.
				float[] mask = A.XKE.J(context.Size, this.GM("Scale") * 0.5f, 3, 2, 2, 0.3f, 0.1f, 12, this.YM("Seed"), 0, 0, this.GM("Scale X", 1f), this.GM("Scale Y", 1f), 1f - this.GM("Chaos"));
				if (A.JAA.CancellationPending)
				{
					return false;
				}
				float num = this.GM("Definition");
				float[] detail;
				if (base.Version == 2)
				{
					// Definition sets the integer argument: (int)(14 × 0.65) + 1 = 10 at the
					// default, from 4 at 0.25 up to 15 at 1.0; Version 1 keeps a fixed 14.
					detail = A.XKE.W(context.Size, A.FKE.S, 0.5f, (int)(14f * num) + 1, 2, 0.5f, 0.05f, 12, this.YM("Seed") + 1, 0, 0, this.GM("Scale X", 1f), this.GM("Scale Y", 1f));
				}
				else
				{
					detail = A.XKE.W(context.Size, A.FKE.S, 0.5f, 14, 2, 0.5f, 0.05f, 12, this.YM("Seed") + 1, 0, 0, this.GM("Scale X", 1f), this.GM("Scale Y", 1f));
				}
				mask = A.TNE.S(mask, context.Size.X);
				if (A.JAA.CancellationPending)
				{
					return false;
				}
				float num2 = this.GM("Height");
				float[] result = A.TNE.E(mask, 0f, num2);
				// detail's second limit rises with Height: 0.3 + 0.2 × 0.65 = 0.43 at the default.
				detail = A.TNE.E(detail, 0f, 0.3f + 0.2f * num2);
				// Every element of result is overwritten with detail × mask, and each index is
				// written by only one iteration.
				System.Threading.Tasks.Parallel.For(0, detail.Length, A.IVE.E(-1), delegate(int index)
				{
					result[index] = detail[index] * mask[index];
				});
				if (base.Version == 1)
				{
					if (A.JAA.CancellationPending)
					{
						return false;
					}
					MagickImage magickImage = A.TVE.CS(result);
					// Denoise threshold and softness follow Definition: at 0.65 the threshold is 4
					// + 2.6 = 6.6 percent and the softness is 0.65.
					magickImage.WaveletDenoise(new Percentage((double)(4f + 4f * num)), (double)num);
					if (A.JAA.CancellationPending)
					{
						magickImage.Dispose();
						return false;
					}
					magickImage.ColorType = ColorType.Grayscale;
					magickImage.Alpha(AlphaOption.Off);
					this.RM(context, "Output", null, new Heightfield(A.TVE.MS(magickImage)), output, true);
					magickImage.Dispose();
				}
				else
				{
					this.RM(context, "Output", null, new Heightfield(result), output, true);
				}
			}
			else
			{
				float num3 = this.GM("Scale X", 1f);
				float num4 = this.GM("Scale Y", 1f);
				int num5 = this.YM("Seed");
				float num6 = this.GM("Chaos");
				float[] array = A.XKE.J(context.Size, 0.3f, 2, 3, 2, 0.3f, 0.1f, 12, num5, 0, 0, num3, num4, 1f - num6);
				float[] array2 = A.XKE.J(context.Size, 0.6f, 2, 2, 2, 0.3f, 0.12f, 12, num5, 0, 0, num3, num4, 1f - num6);
				float[] array3 = A.XKE.J(context.Size, 1f, 2, 2, 2, 0.3f, 0.15f, 12, num5, 0, 0, num3, num4, 1f - num6);
				// The fourth field doubles Scale X and Scale Y on top of its fixed scale of 1; all
				// four fields share Seed and the inverted Chaos.
				float[] array4 = A.XKE.J(context.Size, 1f, 2, 5, 2, 0.3f, 0.1f, 12, num5, 0, 0, num3 * 2f, num4 * 2f, 1f - num6);
				Range.Normalize(ref array);
				Range.Normalize(ref array2);
				Range.Normalize(ref array3);
				Range.Normalize(ref array4);
				array2 = A.TNE.E(array2, 0f, 0.5f);
				array3 = A.TNE.E(array3, 0f, 0.25f);
				array4 = A.TNE.E(array4, 0f, 0.125f);
				// Blend weights are 0.5, 0.5 and 0.25, applied in order onto the base field with
				// the Add mode.
				float[] array5 = A.PNE.C(A.PNE.C(A.PNE.C(array, array2, 0.5f, NoiseMath.BlendingModes.Add, true), array3, 0.5f, NoiseMath.BlendingModes.Add, true), array4, 0.25f, NoiseMath.BlendingModes.Add, true);
				// The warp is seeded with Seed + 5, apart from the plain Seed that all four fields
				// use.
				array5 = A.OFE.C(array5, context.Size.X, 0.25f, 0.25f, true, 0f, A.OFE.ZFE.C, 0f, 12, 0.5f, false, 1, A.OFE.TFE.S, A.OFE.AFE.C, num5 + 5, null, 0f, 45f, 0.45f);
				this.RM(context, "Output", null, new Heightfield(array5), output, true);
			}
			return true;
		}

		/// <summary>
		/// Derives the side length from the array length, which assumes a square field: 1048576
		/// values give 1024.
		/// </summary>
		private static void Normalize(ref float[] values)
		{
			values = A.TNE.S(values, (int)Math.Sqrt((double)values.Length));
		}
	}
}
