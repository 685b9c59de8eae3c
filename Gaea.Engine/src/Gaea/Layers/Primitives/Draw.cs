/*
 * Turns a drawn guide image, stored in ResourceManager under the node's Id, into a heightfield, or
 * outputs all zeros when no image is stored. The image is resized, blurred Sprawl times,
 * log-evaluated, optionally peak-enforced, shaped by A.YOE and displaced by A.XXE.I. Style then
 * picks the ending: the raw result, native erosion in Erode, or a product with displaced detail,
 * which is also eroded for Eroded Mountains. GC keeps slider visibility in step with Style.
 */
using System;
using ImageMagick;
using DalsaTec;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;

namespace Gaea.Layers.Primitives
{
	[Serializable]
	public class Draw : LayerBase
	{
		public Draw()
		{
			base.Name = "Draw";
			this.NodeType = NodeClass.Primitive;
			this.Editor = "Gaea.UI.Editors.DrawEditor";
			this.IsCancellable = true;
			base.Version = 2;
			this.IsHidden = true;
			this.IsPrivate = true;
		}

		public override void GC()
		{
			// Scale shows only for the mountain styles (2, 3) and Erosion only for the eroded
			// styles (1, 3).
			int num = this.XM("Style", 0);
			this.Parameters.U("Scale", 0.0).IsVisible = (num == 2 || num == 3);
			this.Parameters.U("Erosion", 0.0).IsVisible = (num == 1 || num == 3);
		}

		public override void DC()
		{
			ParamList paramList = new ParamList();
			paramList.Add(new PTitle("Guides", false)
			{
				IsOpen = true
			});
			paramList.Add(new PDouble("Height", 0.8, 0.0, 1.0, false)
			{
				Brush = A.KAA.EC(SliderColors.pink1)
			});
			paramList.Add(new PInt("Sprawl", 1, 1, 10)
			{
				Brush = A.KAA.EC(SliderColors.lavender1)
			});
			paramList.Add(new PDouble("Displacement", 0.15, 0.04, 0.4, false)
			{
				Brush = A.KAA.EC(SliderColors.blue1)
			});
			paramList.Add(new PDouble("Shape", -0.2f, -1.0, 1.0, false)
			{
				Brush = A.KAA.EC(SliderColors.teal1)
			});
			paramList.Add(new PBoolean("Enforce Peaks", true));
			paramList.Add(new PTitle("Synthesis", false)
			{
				IsOpen = true
			});
			paramList.Add(new PChoice("Style", 2, new string[]
			{
				"Simple",
				"Simple Eroded",
				"Random Mountain",
				"Eroded Mountains"
			}));
			paramList.Add(new PDouble("Scale", 0.5, 0.04, 0.6, false)
			{
				Brush = A.KAA.EC(SliderColors.blue1)
			});
			paramList.Add(new PDouble("Erosion", 0.15, 0.04, 0.5, false)
			{
				Brush = A.KAA.EC(SliderColors.green1)
			});
			paramList.Add(A.EZA.O("Seed", 0));
			this.Parameters = paramList;
			this.Ports.I(false);
			this.Ports[0].IsOptional = true;
			base.DC();
		}

		public override bool YC(A.FZA context, ref Heightfield[] inputs, ref Heightfield output)
		{
			this.GC();
			if (!A.JAA.ResourceManager.IsParentedResourcePresent(this.Id))
			{
				this.RM(context, "Output", null, new Heightfield(new float[context.M]), null, false);
				return true;
			}
			MagickImage magickImage = new MagickImage(A.JAA.ResourceManager.GetBytes(this.Id));
			magickImage.ColorType = ColorType.Grayscale;
			int num2;
			int num3;
			float[] array;
			MagickImage magickImage2;
			// The loaded image is wrapped in a using block under a second name, so it is disposed
			// once its float array has been read out.
			using (MagickImage magickImage3 = magickImage)
			{
				magickImage3.Alpha(AlphaOption.Off);
				magickImage3.AdaptiveResize(context.Size.X, context.Size.Y);
				// num2 rises by one before each JAA.FC call, which also gets num3: 8, or 12 when
				// Style is Simple Eroded (1).
				num2 = 0;
				num3 = 8;
				if (this.XM("Style", 0) == 1)
				{
					num3 = 12;
				}
				// Blur radius and sigma scale with the build width: at 1024 pixels num is 2, which
				// gives radius 100 and sigma 10 on each Sprawl pass.
				float num = (float)context.Size.X / 512f;
				for (int i = 0; i < this.YM("Sprawl"); i++)
				{
					magickImage3.Blur((double)(50f * num), (double)(5f * num));
				}
				// The width cancels out of the log constant: with a resized width of 1024 it is 10
				// × 1024 / 100 × 0.5 = 51.2, the same value as at 512, so the curve does not
				// change with resolution.
				magickImage3.Evaluate(Channels.All, EvaluateOperator.Log, 10.0 * magickImage3.Width / 100.0 * (512.0 / (double)context.Size.X));
				if (this.QM("Enforce Peaks", false))
				{
					// The untouched clone is kept so that the distance field built from the
					// thresholded image can be bump-mapped back over it.
					using (IMagickImage<float> magickImage4 = magickImage3.Clone())
					{
						magickImage3.AutoLevel();
						magickImage3.BlackThreshold(new Percentage(10.0));
						magickImage3.Morphology(MorphologyMethod.Distance, Kernel.Euclidean, "4,1");
						magickImage3.AutoLevel();
						magickImage3.Composite(magickImage4, CompositeOperator.Bumpmap);
					}
				}
				magickImage3.ColorType = ColorType.Grayscale;
				magickImage3.Alpha(AlphaOption.Off);
				array = A.TVE.MS(magickImage3);
			}
			num2++;
			A.JAA.FC(num2, num3);
			A.YOE yoe = new A.YOE();
			// Shape is negated and scaled, so the default -0.2 passes 2 to yoe.E.
			float num4 = this.GM("Shape") * -10f;
			yoe.E(array, num4, context.Size.X);
			array = A.TNE.E(array, 0f, this.GM("Height") * 0.2f);
			num2++;
			A.JAA.FC(num2, num3);
			magickImage2 = A.TVE.CS(array);
			// XXE.I takes the image by ref and can replace it, so magickImage2 is disposed only
			// after the switch or on cancellation.
			A.XXE.I(ref magickImage2, (double)this.GM("Displacement"), this.GM("Scale"), 12, this.YM("Seed"));
			num2++;
			A.JAA.FC(num2, num3);
			switch (this.XM("Style", 0))
			{
			case 1:
				this.RM(context, "Output", null, new Heightfield(this.Erode(A.TVE.MS(magickImage2))), null, true);
				break;
			case 2:
			case 3:
			{
				magickImage2.AutoLevel();
				// shape is read after AutoLevel but before TVE.VS and the second displacement
				// change magickImage2, so it keeps the guide's form.
				float[] shape = A.TVE.MS(magickImage2);
				num2++;
				A.JAA.FC(num2, num3);
				float[] detail = A.XKE.J(context.Size, this.GM("Scale") * 1.4f, 2, 3, 2, 0.3f, 0.1f, 14, this.YM("Seed") + 5, 0, 0, 1f, 1f, 0.45f);
				num2++;
				A.JAA.FC(num2, num3);
				// JAA.XC runs and the image is disposed before returning false, because the
				// dispose after the switch is skipped on this path.
				if (A.JAA.CancellationPending)
				{
					A.JAA.XC();
					magickImage2.Dispose();
					return false;
				}
				A.TVE.VS(magickImage2, detail);
				magickImage2.AutoLevel();
				magickImage2.Clamp();
				num2++;
				A.JAA.FC(num2, num3);
				// The second displacement is weaker and reseeded: two thirds of Displacement, 0.4
				// × Scale (0.2 at the default 0.5), and Seed + 3.
				A.XXE.I(ref magickImage2, (double)(this.GM("Displacement") * 0.66f), this.GM("Scale") * 0.4f, 14, this.YM("Seed") + 3);
				num2++;
				A.JAA.FC(num2, num3);
				if (A.JAA.CancellationPending)
				{
					A.JAA.XC();
					magickImage2.Dispose();
					return false;
				}
				detail = A.TVE.MS(magickImage2);
				float[] combined = new float[detail.Length];
				System.Threading.Tasks.Parallel.For(0, shape.Length, A.IVE.E(-1), delegate(int index)
				{
					combined[index] = detail[index] * shape[index];
				});
				combined = A.TNE.E(combined, 0f, this.GM("Height") * 0.5f);
				if (this.XM("Style", 0) == 3)
				{
					this.RM(context, "Output", null, new Heightfield(this.Erode(combined)), null, true);
				}
				else
				{
					this.RM(context, "Output", null, new Heightfield(combined), null, false);
				}
				break;
			}
			default:
				this.RM(context, "Output", null, new Heightfield(A.TVE.MS(magickImage2)), null, true);
				break;
			}
			magickImage2.Dispose();
			return true;
		}

		private float[] Erode(float[] heights)
		{
			CppEvent cppEvent = new CppEvent();
			ErosionWrapper erosionWrapper = new ErosionWrapper();
			erosionWrapper.SetEvent(cppEvent);
			// Terrain Scale and Height are truncated to int before they are passed as doubles. The
			// side length assumes a square field, so 1048576 heights give 1024.
			int scale = (int)A.JAA.Terrain.Definition.Scale;
			int height = (int)A.JAA.Terrain.Definition.Height;
			erosionWrapper.SetVars((int)Math.Sqrt((double)heights.Length), this.YM("Seed"), (double)scale, 1000.0, (double)this.GM("Erosion"), 0.4, 1.5, 3.0, 0.0, 0.004999999888241291, false, 0.0, 45.0, 30.0, 0.0, 0.0, false, false, 3, false, 0, false, 0.0, 10.0, 0.25, 1.0, false, 0.0, 0.0, 0.0, false, 0.0, (double)height);
			float[] array = heights;
			float[] array2 = new float[heights.Length];
			try
			{
				// Any exception from the native erosion is passed on to the caller rather than
				// using the results buffer.
				erosionWrapper.ErodeTerrain(ref array, ref array2, false);
			}
			catch (Exception)
			{
				throw;
			}
			return A.TNE.E(A.QPE.MC(erosionWrapper.results), 0f, 1f);
		}
	}
}
