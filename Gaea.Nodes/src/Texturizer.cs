/*
 * Builds a base texture from the input using the Flows, Slope and Soil weights with fixed chaos
 * and patch values. It then blends that texture through Profiles.Sine with one of twelve generated
 * surfaces chosen by Style. Factor feeds both the surface settings and the blend amount, each
 * through LinearInterpolation with pairs that differ per style. Each style's surface seed is Seed
 * plus a small offset. A positive Secondary blends the result once more with itself.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using static DalsaTec.Gaea.Nodes.NodeInputs;

namespace DalsaTec.Gaea.Nodes
{
	[Family("Texture")]
	[Name("Texturizer")]
	[Classification(Classification.Terraform)]
	[Toolbox(NodeCategory.Lists)]
	[ShortCode("tz")]
	public class Texturizer: Node
	{
		private QuickTexture _quickTexture;
		private float _secondary;
		private float _factor = 0.5f;

		public Texturizer()
		{
			Name = "Texturizer";
			Version = 2;
		}

		[Parameter(Parameters.Gallery)]
		public QuickTexture Style
		{
			get { return _quickTexture; }
			set { _quickTexture = value; }
		}

		[Parameter(0.5f, 0f, 1f)]
		public float Factor
		{
			get { return _factor; }
			set { _factor = value; }
		}

        [Parameter(0f, 0f, 1f)]
		public float Secondary
		{
			get { return _secondary; }
			set { _secondary = value; }
		}

		[Parameter(Parameters.Seed)]
		public int Seed { get; set; } = Global.GetRandomSeed();

		/// <summary>
		/// Flows, Slope and Soil sit in an advanced Components group and each default to 0.33.
		/// </summary>
		[Group("Components", GroupType.Advanced, true)]
		[Parameter(0.33f, 0f, 1f)]
		public float Flows { get; set; } = 0.33f;

		[Parameter(0.33f, 0f, 1f)]						
		public float Slope { get; set; } = 0.33f;

		[Parameter(0.33f, 0f, 1f)]
		public float Soil { get; set; } = 0.33f;

		internal override void Build()
		{
			this.RenderAsMask();
			
			// Flows takes the scale slot of the texture call, chaos and patches are fixed at 0.5
			// and 5, and no second map is passed.
			Map Output = Texturize.TextureBase(Check<Map>(In).Copy()
					, Slope, Flows
					, Soil, 0.5f, 5f, Seed
					, null);
			
			switch (Style)
			{
			case QuickTexture.A:
				// Styles A to C blend with a Slump surface sized to the context width and differ
				// only in seed offset and in the pair Factor goes through for the blend amount.
				Output = Profiles.Sine(Output,
					Landscapes.Slump(context.Resolution.X, Factor.LinearInterpolation(0.4f, 0.5f), ABC.A,ABC.A, Seed + 4),
					Factor.LinearInterpolation(0.6f, 1f), 
					false);
				break;
			case QuickTexture.B:
				Output = Profiles.Sine(Output,
					Landscapes.Slump(context.Resolution.X, Factor.LinearInterpolation(0.4f, 0.5f), ABC.A,ABC.A, Seed + 41),
					Factor.LinearInterpolation(0.75f,0.8f), 
					false);
				break;
				
			case QuickTexture.C:
				Output = Profiles.Sine(Output,
					Landscapes.Slump(context.Resolution.X, Factor.LinearInterpolation(0.4f, 0.5f), ABC.A,ABC.A, Seed + 2), 
					Factor.LinearInterpolation(0.5f, 0.75f), 
					false);
				break;
				
			case QuickTexture.D:
				// D and E blend with a Ridge surface; they differ only in seed offset and in the
				// blend pair.
				Output = Profiles.Sine(Output,
					Landscapes.Ridge(context.Resolution.X, Factor.LinearInterpolation(0.4f, 0.5f), 0.6f, 0.4f, 
									Seed + 2, 5, 5), 
					Factor.LinearInterpolation(0.6f, 0.75f), 
					false);
				break;
			case QuickTexture.E:
				Output = Profiles.Sine(Output,
					Landscapes.Ridge(context.Resolution.X, Factor.LinearInterpolation(0.4f, 0.5f), 0.6f, 0.4f, 
									Seed + 7, 5, 5), 
					Factor.LinearInterpolation(0.6f, 1f), 
					false);
				break;
			case QuickTexture.F:
				// F is the only style whose surface takes the whole resolution rather than just
				// its X component.
				Output = Profiles.Sine(Output,
					Landscapes.MountainRange(context.Resolution, Factor.LinearInterpolation(0.4f, 0.5f), 0.5f, MountainRangeStyle.Eroded, MountainBulk.Eroded, 
											Seed + 7), 
					Factor.LinearInterpolation(0.6f, 0.5f), 
					false);
				break;
			case QuickTexture.G:
				// G to L use the M surfaces with Seed + 7 and the same blend pair. G passes 0.6
				// and 0.5 to the first LinearInterpolation, while H to L start that pair at 14, or
				// at 8 for J.
				Output = Profiles.Sine(Output,
					Surfaces.M2(context.Resolution.X, Factor.LinearInterpolation(0.6f, 0.5f), Seed + 7), 
					Factor.LinearInterpolation(0.6f, 0.5f), 
					false);
				break;
			case QuickTexture.H:
				Output = Profiles.Sine(Output,
					Surfaces.M2(context.Resolution.X, Factor.LinearInterpolation(14.0f, 0.5f), Seed + 7), 
					Factor.LinearInterpolation(0.6f, 0.5f), 
					false);
				break;
			case QuickTexture.I:
				Output = Profiles.Sine(Output,
					Surfaces.M4(context.Resolution.X, Factor.LinearInterpolation(14.0f, 0.5f), Seed + 7), 
					Factor.LinearInterpolation(0.6f, 0.5f), 
					false);
				break;
			case QuickTexture.J:
				Output = Profiles.Sine(Output,
					Surfaces.M3(context.Resolution.X, Factor.LinearInterpolation(8.0f, 0.5f), Seed + 7), 
					Factor.LinearInterpolation(0.6f, 0.5f), 
					false);
				break;
			case QuickTexture.K:
				Output = Profiles.Sine(Output,
					Surfaces.M5(context.Resolution.X, Factor.LinearInterpolation(14.0f, 0.5f), Seed + 7) , 
					Factor.LinearInterpolation(0.6f, 0.5f), 
					false);
				break;
			case QuickTexture.L:
				Output = Profiles.Sine(Output,
					Surfaces.M6(context.Resolution.X, Factor.LinearInterpolation(14.0f, 0.5f), Seed + 7) , 
					Factor.LinearInterpolation(0.6f, 0.5f), 
					false);
				break;

			default:
				// A Style value outside A to L stops the build with an exception, so nothing is
				// committed.
				throw new ArgumentOutOfRangeException();
			}

			if (Secondary > 0)
			{
				// Secondary is used directly as the blend amount of the output with itself,
				// without any LinearInterpolation.
				Output = Profiles.Sine(Output, Output, Secondary, false);
			}

			Commit(Output);
		}
	}
}
