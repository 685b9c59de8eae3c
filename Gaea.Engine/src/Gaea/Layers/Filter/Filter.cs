/*
 * Adjustment, filter and data-map layer nodes. Each constructor only sets inherited metadata such
 * as display name, node class, channel, tiling, cache and version flags. Each BuildHeightfield
 * override receives the source heightfields and a result by reference and returns a success flag.
 * The node classes share no state. Where Reset is overridden it calls ResetAttributes, so the
 * defaults written there are also what Reset restores.
 */
using System;
using System.Numerics;
using System.Runtime.ExceptionServices;
using Gaea.Core;
using Gaea.Core.Enums;
using Gaea.Core.Utilities;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Preference;
using Gaea.Engine.Core.Render;
using Gaea.Engine.Core.Threading;
using ImageMagick;

namespace Gaea.Layers.Filter
{
	[Serializable]
	public class SlopeBlurNode : LayerBase
	{
		public SlopeBlurNode()
		{
			Name = "SlopeBlur";
			// SlopeBlurNode, SlopeWarp and Sine are classed as Adjustment, not Filter, even though
			// they sit in this filter namespace.
			NodeClass = NodeClass.Adjustment;
			ShowChannelOptions = false;
			UseNodePreferenceChannelSettings = false;
			CacheLevel = 2;
			Post = "sblur sb";
		}

		public override void ResetAttributes()
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	[Serializable]
	public class SlopeWarp : LayerBase
	{
		public SlopeWarp()
		{
			// The display name is the shortened SWarp, not the class name.
			Name = "SWarp";
			NodeClass = NodeClass.Adjustment;
			ShowChannelOptions = false;
			UseNodePreferenceChannelSettings = false;
			// Version is an inherited setting. Several filters here set it to 1 while the others
			// keep the base value, so check the base layer before changing it.
			Version = 1;
			CacheLevel = 2;
		}

		public override void ResetAttributes()
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	// === Dilate ===
	[Serializable]
	public class Dilate : LayerBase
	{
		public Dilate()
		{
			Name = "Dilate";
			NodeClass = NodeClass.Filter;
			ShowChannelOptions = false;
			UseNodePreferenceChannelSettings = false;
		}

		#region Layer Commands

		public override void Reset()
		{
			ResetAttributes();
		}
		#endregion

		public override void ResetAttributes()
		{
		}

		/// <summary>
		/// On .NET Framework this attribute lets catch blocks in the method observe corrupted-state
		/// exceptions such as access violations; later .NET runtimes ignore it.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	[Serializable]
	public class Distance : LayerBase
	{
		public Distance()
		{
			Name = "Distance";
			NodeClass = NodeClass.Filter;
			ShowChannelOptions = false;
			UseNodePreferenceChannelSettings = false;
			Version = 1;
		}

		public override void ResetAttributes()
		{
		}

		[HandleProcessCorruptedStateExceptions]
		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}

		private float[] MakeDist(float[] heights, float[] weights, int w, bool Classic)
		{
			return null;
		}
	}

	// === Repeat ===
	[Serializable]
	public class Repeat : LayerBase
	{
		public Repeat()
		{
			Name = "Repeat";
			NodeClass = NodeClass.Filter;
			UseNodePreferenceChannelSettings = true;
			// Repeat, Seamless, Polar, Repulse, Swirl and Whorl are the layers in this file that
			// turn UseTiling on; its effect is handled by the base layer.
			UseTiling = true;
		}

		public override void ResetAttributes()
		{
		}

		#region Layer Commands

		public override void Reset()
		{
			ResetAttributes();
		}
		#endregion

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	[Serializable]
	public class Seamless : LayerBase
	{
		public Seamless()
		{
			Name = "Seamless";
			NodeClass = NodeClass.Filter;
			UseNodePreferenceChannelSettings = true;
			// As with the stroke editor on DirectedErosion, this editor is bound by a type-name
			// string that the compiler cannot check.
			CustomAttributesGui = "Gaea.UI.Editors.SeamlessEditor";
			UseTiling = true;
		}

		public override void ResetAttributes()
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}

		private float HorizontalBlend(float v0, float v1, float r)
		{
			return 0f;
		}

		private Vector3 HorizontalSegment(Vector3 v0, Vector3 v2, float r)
		{
			return Vector3.Zero;
		}

		private float Bias(float v)
		{
			return 0f;
		}
	}

	[Serializable]
	public class SoftClip : LayerBase
	{
		public SoftClip()
		{
			Name = "SoftClip";
			NodeClass = NodeClass.Filter;
			ShowChannelOptions = false;
			UseNodePreferenceChannelSettings = false;
			Version = 1;
			CacheLevel = 2;
			Post = "sc";
		}

		public override void ResetAttributes()
		{
		}

		#region Layer Commands

		public override void Reset()
		{
			ResetAttributes();
		}
		#endregion

		[HandleProcessCorruptedStateExceptions]
		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}

		private static float Filter(float h, bool reverseTerrace, float step, float power, float smoothness)
		{
			return 0f;
		}
	}

	// === Fractal Terraces ===
	[Serializable]
	public class FractalTerraces : LayerBase
	{
		public FractalTerraces()
		{
			Name = "FractalTerraces";
			NodeClass = NodeClass.Filter;
			ShowChannelOptions = false;
			UseNodePreferenceChannelSettings = false;
			Version = 1;
			CacheLevel = 2;
			Post = "ft";
		}

		public override void ResetAttributes()
		{
		}

		#region Layer Commands

		public override void Reset()
		{
			ResetAttributes();
		}

		#endregion

		[HandleProcessCorruptedStateExceptions]
		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	// === Details ===
	[Serializable]
	public class Details : LayerBase
	{
		/// <summary>
		/// Details and Distribution are the two data-map nodes here. Details also sets ChannelIn to
		/// 2, as Recurve and HydrologicalCorrection do.
		/// </summary>
		public Details()
		{
			Name = "Details";
			NodeClass = NodeClass.DataMap;
			CacheLevel2 = 2;
			ChannelIn = 2;
		}

		public override void ResetAttributes()
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	// === Shapes ===
	[Serializable]
	public class Shaper : LayerBase
	{
		public Shaper()
		{
			Name = "Shaper";
			NodeClass = NodeClass.Filter;
			ShowChannelOptions = false;
			UseNodePreferenceChannelSettings = false;
			Version = 1;
		}

		public override void ResetAttributes()
		{
		}

		#region Layer Commands

		public override void Reset()
		{
			ResetAttributes();
		}
		#endregion

		[HandleProcessCorruptedStateExceptions]
		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	[Serializable]
	public class Distribution : LayerBase
	{
		public Distribution()
		{
			Name = "Distribution";
			NodeClass = NodeClass.DataMap;
			UseNodePreferenceChannelSettings = true;
		}

		public override void ResetAttributes()
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	// === Aperture ===
	[Serializable]
	public class Aperture : LayerBase
	{
		/// <summary>
		/// No NodeClass is set here, so Aperture keeps whatever LayerBase assigns; the same holds
		/// for Cells, Swirl and Whorl.
		/// </summary>
		public Aperture()
		{
			Name = "Aperture";
			UseNodePreferenceChannelSettings = true;
			// Aperture is the only layer in this file that sets ChannelAll.
			ChannelAll = true;
			CacheLevel2 = 2;
		}

		public override void ResetAttributes()
		{
		}

		#region Layer Commands

		public override void Reset()
		{
			ResetAttributes();
		}
		#endregion

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}

		/// <summary>
		/// This override has an empty body and no base call, so nothing the base version of this
		/// hook does runs for Aperture; Buildup does the same.
		/// </summary>
		protected override void ICloseToThreadSafeMagick(RenderArgs args, ref IMagickImage<float> magickImage)
		{
		}
	}

	[Serializable]
	public class Apex : LayerBase
	{
		public Apex()
		{
			Name = "Apex";
			NodeClass = NodeClass.Filter;
		}

		public override void ResetAttributes()
		{
		}

		#region Layer Commands

		public override void Reset()
		{
			ResetAttributes();
		}
		#endregion

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	// === Cells ===
	[Serializable]
	public class Cells : LayerBase
	{
		public Cells()
		{
			Name = "Cells";
			UseNodePreferenceChannelSettings = true;
		}

		public override void ResetAttributes()
		{
			// Height is the only attribute this override assigns, resetting it to 0.5.
			Height = 0.5f;
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}

		/// <summary>
		/// Scrambles x in place through ref. It XORs the value with itself shifted right 16 bits,
		/// folding the high half into the low half, then multiplies by a fixed odd constant. On an
		/// int the shift is arithmetic, so a negative x shifts in ones. In an unchecked context the
		/// product wraps instead of throwing. Traced: 0 stays 0, and 1 becomes 1597334677 because 1
		/// &gt;&gt; 16 is 0.
		/// </summary>
		internal static void HashOneIn(ref int x)
		{
			x = 1597334677 * (x ^ (x >> 16));
		}

		internal static float ToSpectrum(double noise, float cullingLevel = 0.0001f)
		{
			return 0f;
		}
	}

	// === Noise ===
	[Serializable]
	public class Noise : LayerBase
	{
		public Noise()
		{
			Name = "Noise";
			NodeClass = NodeClass.Filter;
			UseNodePreferenceChannelSettings = true;
		}

		public override void ResetAttributes()
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	// === Origami ===
	[Serializable]
	public class Origami : LayerBase
	{
		public Origami()
		{
			Name = "Origami";
			NodeClass = NodeClass.Filter;
			UseNodePreferenceChannelSettings = true;
		}

		public override void ResetAttributes()
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	[Serializable]
	public class Polar : LayerBase
	{
		public Polar()
		{
			Name = "Polar";
			NodeClass = NodeClass.Filter;
			UseNodePreferenceChannelSettings = true;
			UseTiling = true;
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

	[Serializable]
	public class Recurve : LayerBase
	{
		public Recurve()
		{
			Name = "Recurve";
			NodeClass = NodeClass.Filter;
			ChannelIn = 2;
			UseNodePreferenceChannelSettings = true;
			Version = 1;
		}

		public override void ResetAttributes()
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}

		public void MagickArcWarp(RenderArgs args, MagickImage magick, int channel)
		{
		}

		private void ApplyBlur(double blur)
		{
		}
	}

	[Serializable]
	public class Repulse : LayerBase
	{
		public Repulse()
		{
			Name = "Repulse";
			NodeClass = NodeClass.Filter;
			UseNodePreferenceChannelSettings = true;
			// Repulse and Swirl both pick by height and both override LockPosition.
			PickerBehavior = PickerMode.Height;
			UseTiling = true;
		}

		/// <summary>
		/// Defaults: X and Y at 0.5, Circle off, Distance 10 and Intensity 1.
		/// </summary>
		public override void ResetAttributes()
		{
			X = 0.5f;
			Y = 0.5f;
			Circle = false;
			// Inside Repulse, Distance binds to the layer's own member rather than to the Distance
			// class in this namespace, because member lookup is tried first.
			Distance = 10;
			Intensity = 1f;
		}

		/// <summary>
		/// An empty override with no base call, so none of the base LockPosition logic runs for
		/// Repulse; Swirl does the same.
		/// </summary>
		internal override void LockPosition(float x, float y)
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	// === Sine ===
	[Serializable]
	public class Sine : LayerBase
	{
		public Sine()
		{
			Name = "Sine";
			NodeClass = NodeClass.Adjustment;
			UseNodePreferenceChannelSettings = true;
		}

		public override void ResetAttributes()
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	// === Swirl ===
	[Serializable]
	public class Swirl : LayerBase
	{
		public Swirl()
		{
			Name = "Swirl";
			UseNodePreferenceChannelSettings = true;
			PickerBehavior = PickerMode.Height;
			UseTiling = true;
		}

		#region Layer Commands

		public override void ResetAttributes()
		{
		}
		#endregion

		internal override void LockPosition(float x, float y)
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	// === Tau ===
	[Serializable]
	public class Tau : LayerBase
	{
		public Tau()
		{
			// The display name is Subterrace, not the class name.
			Name = "Subterrace";
			NodeClass = NodeClass.Filter;
			UseNodePreferenceChannelSettings = true;
			// Tau is the only layer in this file that sets FlipEffect.
			FlipEffect = true;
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

	// === Terrace ===
	[Serializable]
	public class Terrace : LayerBase
	{
		public Terrace()
		{
			Name = "Terrace";
			NodeClass = NodeClass.Filter;
			UseNodePreferenceChannelSettings = true;
			CacheLevel = 2;
			Version = 1;
		}

		public override void ResetAttributes()
		{
		}

		public override bool BuildHeightfield(RenderArgs args, ref Heightfield[] sources, ref Heightfield result)
		{
			return true;
		}
	}

	// === Whorl ===
	[Serializable]
	public class Whorl : LayerBase
	{
		public Whorl()
		{
			Name = "Whorl";
			UseNodePreferenceChannelSettings = true;
			UseTiling = true;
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
