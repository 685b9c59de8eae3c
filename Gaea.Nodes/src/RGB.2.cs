/*
 * Builds a color or grayscale result from color inputs in one of three modes: Split, Merge or
 * Splat. Split breaks a color map into red, green and blue grayscale outputs plus a converted
 * grayscale main output. Merge builds a color map from up to three channel inputs. Splat scales a
 * tint and up to three more maps by the R, G, B and A sliders, and can normalize each pixel's
 * channel sum. UpdateUI shows only the chosen mode's parameters and retypes the inputs. Build
 * dispatches on Mode, and each builder copies its inputs before changing them and then commits the
 * result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
// ReSharper disable InconsistentNaming
namespace DalsaTec.Gaea.Nodes
{
	/// <summary>
	/// The RGB node is used to split, merge, or manipulate a color map
	/// </summary>
	[New(NewNodeType.Real), Name("RGB"), Family("Utilities"), Toolbox(NodeCategory.Color), ShortCode("rsp"), Keywords("split splat merge mix gray grayscale greyscale monochrome"), Classification(Classification.Medium | Classification.Master)]
	public class RGB : Node
	{
		private RGBOperation _mode = RGBOperation.Merge;
		private GrayscaleConversion _grayscaleConversion = default;
		private bool _autolevelChannels;
		private ProcessInput _enhanceR;
		private ProcessInput _enhanceG;
		private ProcessInput _enhanceB;
		private float _r = 1.0f;
		private float _g = 1.0f;
		private float _b = 1.0f;
		private float _a = 1.0f;
		private bool _autolevel;
		private bool _clampProduct;

		/// <summary>
		/// Node constructor
		/// </summary>
		public RGB()
		{
			Name = "RGB";

			// These five ports are typed Color, and the four after them are typed Data; UpdateUI
			// later changes the flags on the first five entries of Ins.
			Ports.Add(new Port("Color", PortType.Color) { DisplayName = "Color" });
			Ports.Add(new Port("R", PortType.Color) { DisplayName = "R" });
			Ports.Add(new Port("G", PortType.Color) { DisplayName = "G" });
			Ports.Add(new Port("B", PortType.Color) { DisplayName = "B" });
			Ports.Add(new Port("A", PortType.Color) { DisplayName = "A" });

			Ports.Add(new Port("Color", PortType.Data));
			Ports.Add(new Port("R", PortType.Data));
			Ports.Add(new Port("G", PortType.Data));
			Ports.Add(new Port("B", PortType.Data));
		}

		/// <summary>
		/// Split, merge, or splat a map
		/// </summary>
		[IsPrime, Parameter(Parameters.Choice, RGBOperation.Merge)]
		public RGBOperation Mode
		{
			get => _mode;
			set => _mode = value;
		}

		/// <summary>
		/// The color to grayscale conversion method to use
		/// </summary>
		[Parameter(Parameters.Dropdown, GrayscaleConversion.HSL)]
		public GrayscaleConversion Method
		{
			get => _grayscaleConversion;
			set => _grayscaleConversion = value;
		}

		/// <summary>
		/// Auto levels each channel 
		/// </summary>
		[Parameter(false)]
		public bool AutolevelChannels
		{
			get => _autolevelChannels;
			set => _autolevelChannels = value;
		}

		/// <summary>
		/// The processing to apply to the red channel
		/// </summary>
		[Parameter(Parameters.Choice, ProcessInput.None)]
		public ProcessInput EnhanceR
		{
			get => _enhanceR;
			set => _enhanceR = value;
		}

		/// <summary>
		/// The processing to apply to the green channel
		/// </summary>
		[Parameter(Parameters.Choice, ProcessInput.None)]
		public ProcessInput EnhanceG
		{
			get => _enhanceG;
			set => _enhanceG = value;
		}

		/// <summary>
		/// The processing to apply to the blue channel
		/// </summary>
		[Parameter(Parameters.Choice, ProcessInput.None)]
		public ProcessInput EnhanceB
		{
			get => _enhanceB;
			set => _enhanceB = value;
		}

		/// <summary>
		/// Sets intensity of the red channel
		/// </summary>
		[Parameter(1.0f, 0.0f, 1.0f)]
		public float R
		{
			get => _r;
			set => _r = value;
		}

		/// <summary>
		/// Sets intensity of the green channel
		/// </summary>
		[Parameter(1.0f, 0.0f, 1.0f)]
		public float G
		{
			get => _g;
			set => _g = value;
		}

		/// <summary>
		/// Sets intensity of the blue channel
		/// </summary>
		[Parameter(1.0f, 0.0f, 1.0f)]
		public float B
		{
			get => _b;
			set => _b = value;
		}

		/// <summary>
		/// Sets intensity of the alpha channel
		/// </summary>
		[Parameter(1.0f, 0.0f, 1.0f)]
		public float A
		{
			get => _a;
			set => _a = value;
		}

		/// <summary>
		/// Auto levels the incoming maps
		/// </summary>
		[Parameter(false)]
		public bool Autolevel
		{
			get => _autolevel;
			set => _autolevel = value;
		}

		/// <summary>
		/// Scale the output to prevent multiplied pixel values from going above 1
		/// </summary>
		[Parameter(false)]
		public bool ClampProduct
		{
			get => _clampProduct;
			set => _clampProduct = value;
		}

		internal override void UpdateUI()
		{
			bool split = Mode == RGBOperation.Split;
			bool merge = Mode == RGBOperation.Merge;
			bool splat = Mode == RGBOperation.Splat;

			VisibilityTable[nameof(Method)] = split;
			VisibilityTable[nameof(AutolevelChannels)] = split;
			VisibilityTable[nameof(EnhanceR)] = merge;
			VisibilityTable[nameof(EnhanceG)] = merge;
			VisibilityTable[nameof(EnhanceB)] = merge;
			VisibilityTable[nameof(Autolevel)] = splat;
			VisibilityTable[nameof(ClampProduct)] = splat;
			VisibilityTable[nameof(R)] = splat;
			VisibilityTable[nameof(G)] = splat;
			VisibilityTable[nameof(B)] = splat;
			VisibilityTable[nameof(A)] = splat;

			// The Outputs flags are cleared on all five inputs first, so switching modes never
			// leaves stale flags from the previous mode. Then exactly one input gets Color and
			// Data added: the main input in Split, and Ins[1] in Merge and Splat.
			In.Type &= ~PortType.Outputs;
			Ins[1].Type &= ~PortType.Outputs;
			Ins[2].Type &= ~PortType.Outputs;
			Ins[3].Type &= ~PortType.Outputs;
			Ins[4].Type &= ~PortType.Outputs;
			if (split)
			{
				In.Type |= PortType.Color | PortType.Data;
			}
			else
			{
				Ins[1].Type |= PortType.Color | PortType.Data;
			}
		}

		internal override void Build()
		{
			switch (Mode)
			{
				case RGBOperation.Split:
					BuildSplit();
					break;
				case RGBOperation.Merge:
					BuildMerge();
					break;
				case RGBOperation.Splat:
					BuildSplat();
					break;
			}
		}

		private void BuildSplit()
		{
			RenderAsMask(true);
			// Copying means the autolevel and conversion steps below never change the upstream
			// node's map.
			var incoming = In?.GetMap()?.Copy();
			// A missing input or one with fewer than three channels returns without committing
			// anything, so a grayscale map cannot be split.
			if (incoming == null || incoming.NumberOfChannels < 3)
			{
				return;
			}

			// Each channel is copied so that autolevelling one channel leaves the incoming map's
			// channels intact for the grayscale conversion.
			var r = incoming[0].Copy();
			var g = incoming[1].Copy();
			var b = incoming[2].Copy();
			if (AutolevelChannels)
			{
				r = r.Autolevel();
				g = g.Autolevel();
				b = b.Autolevel();
			}
			// The channels are committed to the named R, G and B outputs, and the converted
			// grayscale map becomes the main output.
			Commit(nameof(R), r);
			Commit(nameof(G), g);
			Commit(nameof(B), b);
			var grayscale = incoming.Copy(Method);
			if (AutolevelChannels)
			{
				grayscale = grayscale.Autolevel();
			}

			Commit(grayscale, true, true);
		}

		private void BuildMerge()
		{
			RenderAsColor(true);
			var incomingR = Ins[1]?.GetMap()?.Copy();
			var incomingG = Ins[2]?.GetMap()?.Copy();
			var incomingB = Ins[3]?.GetMap()?.Copy();
			// Only the red input is required; green and blue may be missing.
			if (incomingR == null)
			{
				return;
			}

			if (incomingR != null && EnhanceR != ProcessInput.None)
			{
				incomingR = Enhance(incomingR, EnhanceR);
			}

			if (incomingG != null && EnhanceG != ProcessInput.None)
			{
				incomingG = Enhance(incomingG, EnhanceG);
			}

			if (incomingB != null && EnhanceB != ProcessInput.None)
			{
				incomingB = Enhance(incomingB, EnhanceB);
			}

			// Enhancement runs before this substitution, so a missing channel is never
			// autolevelled or tone-mapped. Its placeholder keeps the merged map at three channels.
			incomingG ??= new Map(true);
			incomingB ??= new Map(true);

			var merged = new Map(incomingR, incomingG, incomingB);
			merged.Info.RenderIntent = RenderIntent.Color;

			Commit(merged, true, true);
		}

		private void BuildSplat()
		{
			RenderAsColor(true);
			var incomingTint = Ins[1]?.GetMap()?.Copy();
			var incomingR = Ins[2]?.GetMap()?.Copy();
			var incomingG = Ins[3]?.GetMap()?.Copy();
			var incomingB = Ins[4]?.GetMap()?.Copy();
			// The tint on Ins[1] is required, while the three maps after it are optional.
			if (incomingTint == null)
			{
				return;
			}

			// Presence is recorded before the placeholders replace nulls, so autolevel and the
			// alpha channel apply only to maps that are actually connected.
			var hasR = incomingR != null;
			var hasG = incomingG != null;
			var hasB = incomingB != null;
			incomingR ??= new Map(true);
			incomingG ??= new Map(true);
			if (Autolevel)
			{
				incomingTint = incomingTint.Autolevel();

				if (hasR)
				{
					incomingR = incomingR.Autolevel();
				}

				if (hasG)
				{
					incomingG = incomingG.Autolevel();
				}

				if (hasB)
				{
					incomingB = incomingB.Autolevel();
				}
			}

			// The sliders are offset by one from the inputs: R scales the tint, G scales Ins[2], B
			// scales Ins[3], and A scales Ins[4]. For example, a tint pixel of 0.8 with R at 0.5
			// becomes 0.4.
			incomingTint *= R;
			incomingR *= G;
			incomingG *= B;
			if (hasB)
			{
				incomingB *= A;
			}


			// A fourth channel exists only when Ins[4] is connected; otherwise the result has
			// three channels.
			var merged = hasB ? new Map(incomingTint, incomingR, incomingG, incomingB) : new Map(incomingTint, incomingR, incomingG);
			if (ClampProduct)
			{
				ClampChannelSum(merged, hasB);
			}

			merged.Info.RenderIntent = RenderIntent.Color;
			Commit(merged, true, true);
		}

		private static Map Enhance(Map map, ProcessInput enhancement)
		{
			// Any value other than AutoLevel tone-maps the map; callers already skip
			// ProcessInput.None.
			return enhancement == ProcessInput.AutoLevel ? map.Autolevel() : map.ToneMap();
		}

		/// <summary>
		/// Where a pixel's channel sum exceeds 1, every channel is divided by that sum so the
		/// channels add up to exactly 1. Sums of 1 or less are left untouched. For example, 0.6,
		/// 0.6 and 0.3 sum to 1.5 and become 0.4, 0.4 and 0.2. The alpha flag must match the
		/// channel count, because map[3] is read only when it is set.
		/// </summary>
		private static void ClampChannelSum(Map map, bool alpha)
		{
			if (alpha)
			{
				// Each iteration reads and writes only its own index, so pixels can be processed
				// in parallel without sharing state.
				Parallel.For(0, map.R.Data.Length, i =>
				{
					var r = map.R.Data[i];
					var g = map.G.Data[i];
					var b = map.B.Data[i];
					var a = map[3].Data[i];
					var length = r + g + b + a;
					if (length <= 1.0)
					{
						return;
					}

					var invLength = 1.0f / length;
					map.R.Data[i] = r * invLength;
					map.G.Data[i] = g * invLength;
					map.B.Data[i] = b * invLength;
					map[3].Data[i] = a * invLength;
				});
			}
			else
			{
				Parallel.For(0, map.R.Data.Length, i =>
				{
					var r = map.R.Data[i];
					var g = map.G.Data[i];
					var b = map.B.Data[i];
					var length = r + g + b;
					if (length <= 1.0)
					{
						return;
					}
					
					var invLength = 1.0f / length;
					map.R.Data[i] = r * invLength;
					map.G.Data[i] = g * invLength;
					map.B.Data[i] = b * invLength;
				});
			}
		}
	}
}
