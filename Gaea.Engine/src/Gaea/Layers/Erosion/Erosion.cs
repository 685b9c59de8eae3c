/*
 * Erosion layer nodes. Each one is a LayerBase subclass whose constructor sets its display name,
 * node class and channel and cache flags. Each BuildHeightfield override takes the source
 * heightfields and a result by reference and returns a success flag. Wizard also carries array
 * helpers: ToFloatData scales a height list, and AlphaForRidges turns a ridge map into a 0-1 mask
 * through a fixed chain of curve, threshold, cap, rescale, inversion and tone steps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Gaea.Core;
using Gaea.Core.Utilities;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Render;
using Gaea.Engine.Core.Threading;
using ImageMagick;
using Hydrologic;

namespace Gaea.Layers.Erosion
{
	[Serializable]
	public class Crumble : LayerBase
	{
		private float[] data;
		private string lastAHash;

		private string lastHash;

		public Crumble()
		{
			Name = "Crumble";
			NodeClass = NodeClass.Erosion;
			CacheLevel = 2;
		}

		public override void ResetAttributes()
		{
		}

		public override void InitialSetup()
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	[Serializable]
	public class HydrologicalCorrection : LayerBase
	{
		public HydrologicalCorrection()
		{
			// The display name need not match the class: this one shows HydroFix, CE1 shows
			// Erosion and CEt shows Thermal, so search by class name when tracing a node.
			Name = "HydroFix";
			NodeClass = NodeClass.Erosion;
			UseNodePreferenceChannelSettings = false;
			ChannelIn = 2;
			Post = "hf";
		}

		public override void ResetAttributes()
		{
		}

		#region Layer Commands

		public override void Reset()
		{
		}
		#endregion

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	// === Wizard ===
	[Serializable]
	public class Wizard : LayerBase
	{
		private float[] _sr;

		public Wizard()
		{
			Name = "Wizard";
			NodeClass = NodeClass.Erosion;
			UseNodePreferenceChannelSettings = false;
			CacheLevel = 3;
			CacheLevel2 = 3;
			ShowChannelOptions = true;
		}

		public override void ResetAttributes()
		{
		}

		#region Layer Commands

		public override void Reset()
		{
			// Reset goes through ResetAttributes, so both restore the same defaults, and new
			// defaults belong in ResetAttributes.
			ResetAttributes();
		}
		#endregion

		[HandleProcessCorruptedStateExceptions]
		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}

		internal void SimpleSel(ref float Prem, ref float Dep, ref float Cut, ref float Ero, ref float Sed1, ref float Sed2, ref float H)
		{
		}

		internal void FillWizardBufferList(ref List<float[]> Gsr, float Ten = 0f, float Str = 0f, float Pres = 0f, float Det = 0f, float Spr = 0f, float ThS = 0.5f, float BLev = 0f, float BStr = 0f, float[] tmap = null, int sz = 0)
		{
		}

		internal float[] ContourRemap(float[] data, float blend, bool invert = false)
		{
			return data;
		}

		/// <summary>
		/// Builds a new array the same length as sourceData and leaves the input untouched. Each
		/// height is first flipped to 1 - height when invert is set, then multiplied by remap, so
		/// 0.2 with invert and remap 2 becomes 1.6. An empty list gives an empty array, and a null
		/// list throws on Count.
		/// </summary>
		private float[] ToFloatData(IReadOnlyList<float> sourceData, float remap, bool invert = false)
		{
			var result = new float[sourceData.Count];
			for (int i = 0; i < sourceData.Count; i++)
			{
				float height = sourceData[i];

				if (invert)
				{
					height = 1 - height;
				}

				result[i] = height * remap;
			}

			return result;
		}

		/// <summary>
		/// Returns a new mask and only reads ridges. The steps run in a fixed order (logistic and
		/// sigmoid, DCV at b, cap at ceiling, rescale, inversion, tone pass), and reordering them
		/// changes the output.
		/// </summary>
		private float[] AlphaForRidges(float[] ridges, float pow = 0.15f, float b = 0.03f, float ceiling = 0.25f, int fade = 25, bool erinvert = false, int tone = 2)
		{
			// Calculate low and high thresholds
			float lowThreshold = b;
			float highThreshold = ceiling;

			// Applying the sigmoidal equation to emphasize low height values
			var lowFiltered = new float[ridges.Length];
			// With the default pow 0.15, curve is 1.35 and then becomes -5 / 1.35 ≈ -3.70. The
			// negative slope makes the sigmoid rise with val, and the guard stops a pow near 1.5
			// from dividing by zero.
			var curve = 1.5 - pow; // Lower values will have a more slanted curve response
			if (Math.Abs(curve) < 0.0001f)
			{
				curve = 0.0001f;
			}

			curve = -5 / curve;
			float length = 1;
			// Each iteration writes only its own index of lowFiltered, so the parallel loop needs
			// no locking.
			Parallel.For(0, ridges.Length, CurrentQuality.GenParallelOptions, (i) =>
			{
				var half = -length / 2f + length / fade / 2f;
				// half is the same for every cell; with fade 25 it is -0.5 + 0.02 = -0.48. For a
				// ridge of 0, val = 1 / (1 + 25^-0.48) ≈ 0.82, and the sigmoid gives 1 / (1 +
				// e^(-3.70 × 0.32)) ≈ 0.77. Because length is a float, a fade of 0 does not throw;
				// it makes half infinite, and Math.Pow(0, infinity) is 0, so val is 1 everywhere.
				var val = (1 / (1 + Math.Pow(fade, half - ridges[i])) * length) + 0.5f - length / 2f;

				// Convert to a sigmoidal shape
				var sigmoid = 1 / (1 + Math.Exp(curve * (val - 0.5f)));

				lowFiltered[i] = (float)sigmoid;
			});

			var result = DCV(lowFiltered, lowThreshold);

			// Clamp high values to the cap
			var highRemap = highThreshold;
			result = CutPeaksV2(result, highRemap);

			// Rescale to 0-1
			result = RemapArrayV2(result, newMin: 0, newMax: 1);

			// Inversion comes before the tone pass, so the contour and threshold steps below act
			// on the inverted mask.
			if (erinvert)
			{
				result = InvertArray(result);
			}

			// Only tone 0 and tone 1 add a pass. Each one applies ContourRemap with a blend of
			// about one third or two thirds, then runs the cap and DCV again in the reverse order
			// of the first pass. The default tone 2 and any other value return the rescaled mask
			// as it is.
			if (tone == 0)
			{
				result = ContourRemap(result, .333f);
				result = CutPeaksV2(result, highThreshold);
				result = DCV(result, lowThreshold);
			}
			else if (tone == 1)
			{
				result = ContourRemap(result, .6666f);
				result = CutPeaksV2(result, highThreshold);
				result = DCV(result, lowThreshold);
			}

			return result;
		}
	}

	// === Buildup ===
	[Serializable]
	public class Buildup : LayerBase
	{
		public Buildup()
		{
			Name = "Buildup";
			NodeClass = NodeClass.Erosion;
			CacheLevel2 = 2;
		}

		public override void ResetAttributes()
		{
		}

		#region Layer Commands

		public override void Reset()
		{
		}
		#endregion

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}

		protected override void ICloseToThreadSafeMagick(RenderArgs args, ref IMagickImage<float> magickImage)
		{
		}
	}

	// === CE1 ===
	[Serializable]
	public class CE1 : LayerBase
	{
		private float[] _area;
		private float[] _sr;

		public CE1()
		{
			Name = "Erosion";
			NodeClass = NodeClass.Erosion;
			ShowChannelOptions = true;
			UseNodePreferenceChannelSettings = false;
			CacheLevel = 3;
			CacheLevel2 = 3;
		}

		public override void Reset()
		{
			ResetAttributes();
		}

		public override void ResetAttributes()
		{
		}

		#region Layer Commands

		public override void GuiUpdateAttributes()
		{
		}
		#endregion

		[HandleProcessCorruptedStateExceptions]
		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}

		internal void ErosionFillWizardBufferList(ref List<float[]> Gsr, int sz)
		{
		}

		private float[] ContourRemap(float[] data, float blend)
		{
			return data;
		}

		/// <summary>
		/// Same scaling as Wizard.ToFloatData but with no invert option, so 0.5 with remap 4 gives
		/// 2.
		/// </summary>
		private float[] ToFloatData(IReadOnlyList<float> sourceData, float remap)
		{
			var result = new float[sourceData.Count];
			for (int i = 0; i < sourceData.Count; i++)
			{
				float height = sourceData[i];
				result[i] = height * remap;
			}

			return result;
		}
	}

	[Serializable]
	public class CEt : LayerBase
	{
		public CEt()
		{
			Name = "Thermal";
			NodeClass = NodeClass.Erosion;
			ShowChannelOptions = true;
			UseNodePreferenceChannelSettings = true;
			CacheLevel = 3;
			CacheLevel2 = 3;
		}

		public override void Reset()
		{
		}

		public override void ResetAttributes()
		{
		}

		[HandleProcessCorruptedStateExceptions]
		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	[Serializable]
	public class DirectedErosion : LayerBase
	{
		/// <summary>
		/// NonSerialized keeps the mask out of the serialized layer. It is created only in the
		/// constructor, so a copy made by a serializer that skips constructors has no mask.
		/// </summary>
		[NonSerialized]
		internal StraightErosionMask _mask;

		public DirectedErosion()
		{
			Name = "Directed Erosion";
			_mask = new StraightErosionMask();
			NodeClass = NodeClass.Erosion;
			// The editor is named by a type-name string, so renaming or moving that editor class
			// breaks the link without a compile error.
			CustomAttributesGui = "Gaea.UI.Editors.StrokeEditor";
			UseNodePreferenceChannelSettings = true;
			ShowMap = true;
		}

		#region Layer Commands

		public override void ResetAttributes()
		{
		}

		#endregion

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}
}
