/*
 * Generates a fractal heightfield through one of three XKE routines, chosen by Version: RC for 1,
 * CC for 2 and SC for 3. DC declares the Fractal, Variation and Warp groups, and GC hides settings
 * that the current choices do not use. YC reads the settings, passes them in a fixed positional
 * order, and returns false if the routine throws.
 */
using System;
using A;
using Gaea.Core;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Layers.Primitives
{
	[Serializable]
	public class MultiFractal : LayerBase
	{
		public MultiFractal()
		{
			Name = "MultiFractal";
			NodeType = NodeClass.Primitive;
			IsCancellable = false;
			Version = 3;
			Keywords = "mf";
		}

		public override void DC()
		{
			// The Noise type and Variation type indexes are cast to XKE.TKE and XKE.AKE in YC, so
			// the order of these choices must match those enums.
			var paramList = new ParamList
			{
				new PTitle("Fractal")
				{
					IsOpen = true
				},
				new PChoice("Noise type", 0, "FBM", "Billowy", "Ridged"),
				new PBoolean("Auto octaves", true),
				new PInt("Octaves", 10, 1, 14),
				new PDouble("Size", 0.5, 0, 1) {DisplayName = "Largescale size"},
				new PDouble("Feature size", 0.5, 0, 1),
				new PDouble("Fractal gain", 0.5, 0, 1) {DisplayName = "Roughness"},
				new PDouble("Edge smoothing", 0.1f, 0, 1),
				EZA.O("Seed"),

				new PTitle("Variation")
				{
					IsOpen = true
				},
				new PChoice("Variation type", 0, "Secondary fractal", "Self-modulation"),
				new PDouble("Variation", 2, -5, 5),
				new PDouble("Smoothness", 0, -1, 1),
				new PDouble("Variation contrast", 0.3f, 0, 1),
				new PDouble("Damping", 0.25, 0, 1),
				new PDouble("Bias", 0.5, -1, 1),

				new PTitle("Warp")
				{
					IsOpen = true
				},
				new PChoice("Perturb", 0, "None", "Simple", "Complex"),
				new PDouble("Relative warp size", 1, 0.25, 4),
				new PDouble("Warp strength", 0.5, 0, 1),
				new PInt("Warp complexity", 3, 1, 14),
				new PDouble("Warp roughness", 0.4, 0, 0.5),
				new PDouble("Warp attenuation", 0.5, 0, 1),
				new PInt("Warp iterations", 3, 1, 20)
			};

			Parameters = paramList;
			Ports.U(true);
			base.DC();
		}

		public override void GC()
		{
			// Perturb is 0 for None, 1 for Simple and 2 for Complex. Complexity and roughness
			// apply only to Complex, while the other warp settings apply to both warps.
			var isComplexWarp = Parameters.S("Perturb").Value == 2;
			var hasWarp = Parameters.S("Perturb").Value > 0;
			Parameters.M("Octaves").IsVisible = !QM("Auto octaves");
			Parameters.U("Bias").IsVisible = Parameters.S("Variation type").Value == 0;
			Parameters.U("Edge smoothing").IsVisible = Parameters.S("Noise type").Value > 0;
			Parameters.M("Warp complexity").IsVisible = isComplexWarp;
			Parameters.U("Warp roughness").IsVisible = isComplexWarp;
			Parameters.U("Relative warp size").IsVisible = hasWarp;
			Parameters.U("Warp strength").IsVisible = hasWarp;
			Parameters.M("Warp iterations").IsVisible = hasWarp;
			Parameters.U("Warp attenuation").IsVisible = Parameters.S("Perturb").Value > 0;
		}

		/// <summary>
		/// On .NET Framework this attribute lets the catch below also receive corrupted-state
		/// exceptions such as access violations.
		/// </summary>
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
		{
			var size = context.Size.X;
			float[] data = null;
			try
			{
				switch (Version)
				{
					case 1:
						// With Auto octaves on, 0 is passed as the octave count. Bias is passed
						// only for the Secondary fractal variation type and is 0 otherwise.
						data = XKE.RC(size,
							QM("Auto octaves") ? 0 : YM("Octaves"),
							GM("Size"),
							GM("Fractal gain"),
							(XKE.AKE)Parameters.S("Variation type").Value,
							GM("Variation"),
							GM("Smoothness"),
							Parameters.S("Variation type").Value == 0 ? GM("Bias") : 0,
							GM("Contrast"),
							GM("Offset"),
							QM("Clamp"),
							YM("Seed"));
						break;
					case 2:
					{
						var perturb = Parameters.S("Perturb").Value;
						// Besides the perturb > 0 flag, the routine gets Warp complexity for
						// Complex, or the Perturb index itself otherwise, so Simple passes 1 and
						// None passes 0.
						data = XKE.CC(size,
							(XKE.TKE)Parameters.S("Noise type").Value,
							QM("Auto octaves") ? 0 : YM("Octaves"),
							GM("Size"),
							GM("Feature size"),
							GM("Fractal gain"),
							GM("Edge smoothing"),
							(XKE.AKE)Parameters.S("Variation type").Value,
							GM("Variation"),
							GM("Smoothness"),
							Parameters.S("Variation type").Value == 0 ? GM("Bias") : 0,
							GM("Variation contrast"),
							GM("Damping"),
							perturb > 0,
							perturb == 2 ? YM("Warp complexity") : perturb,
							GM("Relative warp size"),
							GM("Warp strength"),
							GM("Warp roughness"),
							GM("Warp attenuation"),
							YM("Warp iterations"),
							YM("Seed"));
						break;
					}
					case 3:
					{
						var perturb = Parameters.S("Perturb").Value;
						// Takes the same argument list as version 2, routed to SC.
						data = XKE.SC(size,
							(XKE.TKE)Parameters.S("Noise type").Value,
							QM("Auto octaves") ? 0 : YM("Octaves"),
							GM("Size"),
							GM("Feature size"),
							GM("Fractal gain"),
							GM("Edge smoothing"),
							(XKE.AKE)Parameters.S("Variation type").Value,
							GM("Variation"),
							GM("Smoothness"),
							Parameters.S("Variation type").Value == 0 ? GM("Bias") : 0,
							GM("Variation contrast"),
							GM("Damping"),
							perturb > 0,
							perturb == 2 ? YM("Warp complexity") : perturb,
							GM("Relative warp size"),
							GM("Warp strength"),
							GM("Warp roughness"),
							GM("Warp attenuation"),
							YM("Warp iterations"),
							YM("Seed"));
						break;
					}
				}
			}
			catch (Exception)
			{
				// A failure returns false and stores no output.
				return false;
			}

			RM(context, "Output", null, new Heightfield(data), output, true);
			return true;
		}
	}
}
