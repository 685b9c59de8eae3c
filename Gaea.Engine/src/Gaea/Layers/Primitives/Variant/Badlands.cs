/*
 * Builds a badlands heightfield from a Seed, a Scale and a two-way Type choice, with no input data
 * needed. DC declares those three parameters. YC seeds one Random, hands it to LargeStructures or
 * SmallStructures, and wraps the returned array as the Output heightfield. Both builders run the
 * same fixed chain of calls with a few different constants, and each draws eleven values from the
 * shared Random.
 */
using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;

namespace Gaea.Layers.Primitives.Variant
{
	/// <summary>
	///  Primitive noise based fractal
	/// </summary>
	[Serializable]
	public class Badlands : LayerBase
	{
		/// <summary>
		/// New Badlands primitive
		/// </summary>
		public Badlands()
		{
			Name        = "Badlands";
			NodeType    = NodeClass.Primitive;
			PerceptualSpeed = 2;
			Variant     = 1;
			Keywords    = "bl";
		}
		/// <summary>
		/// Generates parameters for the noise layer
		/// </summary>
		public override void DC()
		{
			ParamList parameters = new ParamList();
			// Index 0 is Large and 1 is Small, and YC's switch relies on this order, so reordering
			// the strings swaps which builder runs.
			parameters.Add(new PChoice("Type", 0, new string[] { "Large", "Small" }));
			parameters.Add(new PDouble("Scale", 0.65f, 0.25f, 1));
			parameters.Add(A.EZA.O("Seed", 0));
			Parameters = parameters;

			Ports.U(true);
			base.DC();
		}

		/// <summary>
		/// The main execution call for terrain based layers.
		/// </summary>
		/// <param name="process">The current process information</param>
		/// <param name="inputs">The incoming data.</param>
		/// <param name="secondary">The heightfield information from a secondary source (if used)</param>
		/// <returns>False if operation was aborted due to safe mode being enabled</returns>
		public override bool YC(A.FZA process, ref Gaea.Engine.Core.Cache.Heightfield[] inputs, ref Gaea.Engine.Core.Cache.Heightfield secondary)
		{
			// Every sub-seed below comes from this one Random, so a given Seed always yields the
			// same terrain. Adding, removing or reordering any random.Next call shifts every later
			// draw and changes the result for existing seeds.
			Random rnd     = new Random(YM("Seed"));
			float  scale   = GM("Scale");
			int    size    = process.Size.X;
			float[] _data  = null;
			// The two cases match the two entries of the Type choice declared in DC.
			switch (XM("Type", 0))
			{
				case 0:
					_data  = LargeStructures(secondary, size, scale, rnd);
					break;
				case 1:
					_data = SmallStructures(secondary, size, scale, rnd);
					break;
			}
			RM(process, "Output", null, new Gaea.Engine.Core.Cache.Heightfield(_data), secondary, true);
			return true;
		}

		/// <summary>
		/// Same chain as LargeStructures with different constants. The last shape pass takes 0.33 +
		/// scale / 3 and 0f where Large uses 0.5f twice, so Scale 0.65 gives about 0.547. The
		/// ridge, crack, warp and erosion amounts are 0.25, 0.05, 0.3 and 0.2 against 0.3, 0.1,
		/// 0.35 and 0.5, and detail uses 0.33 instead of 0.26.
		/// </summary>
		private float[] SmallStructures(Gaea.Engine.Core.Cache.Heightfield source, int size, float scale, Random random)
		{
			// C# evaluates arguments left to right, so the innermost A.OKE.S call draws its seed
			// first and the three wrapping A.OFE.C calls draw theirs outward. A.OKE.S gets size /
			// 2 twice and scale * size, so size 1024 with Scale 0.65 gives 512, 512 and 665.6.
			float[] shape = A.OFE.C(A.OFE.C(A.OFE.C(A.TNE.E(A.OKE.S(size, size / 2f, size / 2f, scale * size, random.Next(65000), A.OKE.HKE.E), 0f, 0.38f), size, 0.5f, 0.5f, true, 0f, A.OFE.ZFE.S, 0.5f, 12, 0.4f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, random.Next(65000), null, 0f, 45f, 0.45f), size, 0.5f, 0.5f, true, 0f, A.OFE.ZFE.E, 0.5f, 12, 0.4f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, random.Next(65000), null, 0f, 45f, 0.45f), size, 0.5f, 0.33f + scale / 3f, true, 0f, A.OFE.ZFE.C, 0f, 12, 0.5f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, random.Next(65000), null, 0f, 45f, 0.45f);
			float[] ridges = A.XKE.RC(size, 10, 0.5f, 0.25f, A.XKE.AKE.C, -3f, 0f, 0f, 1f, 0f, false, random.Next(65000));
			ridges = A.COE.C(ridges, size, 0.05f, 10, 0.6f, random.Next(65000));
			float[] warped = A.OFE.U(shape, ridges, size, 0.3f, 45f, A.OFE.AFE.S);
			warped = A.PNE.D(shape, warped);
			float[] eroded = A.OFE.C(warped, size, 0.75f, 0.2f, true, 0f, A.OFE.ZFE.M, 0.5f, 12, 0.5f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, random.Next(65000), null, 0f, 45f, 0.45f);
			float[] detail = A.XKE.J(new Vector2D(size, size), 0.33f, 2, 3, 2, 0.3f, 0.1f, 12, random.Next(65000), 0, 0, 8f, 8f, 1f);
			// detail comes from two A.XKE.J calls that differ only in their last three arguments
			// (8, 8, 1 versus 1, 1, 0.45), which are then joined by A.PNE.U.
			detail = A.PNE.U(A.XKE.J(new Vector2D(size, size), 0.33f, 2, 3, 2, 0.3f, 0.1f, 12, random.Next(65000), 0, 0, 1f, 1f, 0.45f), detail);
			detail = A.TNE.S(detail, size);
			detail = A.TNE.M(detail, 0.28f, 1f);
			detail = A.TNE.E(detail, 0f, 0.05f);
			detail = A.OFE.C(detail, size, 0.07f, 0.5f, true, 0f, A.OFE.ZFE.M, 0.5f, 12, 0.4f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, random.Next(65000), null, 0f, 45f, 0.45f);
			float[] cracks = A.COE.C(detail, size, 0.05f, 10, 0.6f, random.Next(65000));
			// Two nested A.PNE.C calls: eroded is joined with cracks using 0.25, then that result
			// with detail using 0.5.
			return A.PNE.C(A.PNE.C(eroded, cracks, 0.25f, 3, true), detail, 0.5f, 3, true);
		}

		private float[] LargeStructures(Gaea.Engine.Core.Cache.Heightfield source, int size, float scale, Random random)
		{
			float[] shape = A.OFE.C(A.OFE.C(A.OFE.C(A.TNE.E(A.OKE.S(size, size / 2f, size / 2f, scale * size, random.Next(65000), A.OKE.HKE.E), 0f, 0.38f), size, 0.5f, 0.5f, true, 0f, A.OFE.ZFE.S, 0.5f, 12, 0.4f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, random.Next(65000), null, 0f, 45f, 0.45f), size, 0.5f, 0.5f, true, 0f, A.OFE.ZFE.E, 0.5f, 12, 0.4f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, random.Next(65000), null, 0f, 45f, 0.45f), size, 0.5f, 0.5f, true, 0f, A.OFE.ZFE.C, 0.5f, 12, 0.5f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, random.Next(65000), null, 0f, 45f, 0.45f);
			float[] ridges = A.XKE.RC(size, 10, 0.5f, 0.3f, A.XKE.AKE.C, -3f, 0f, 0f, 1f, 0f, false, random.Next(65000));
			ridges = A.COE.C(ridges, size, 0.1f, 10, 0.6f, random.Next(65000));
			float[] warped = A.OFE.U(shape, ridges, size, 0.35f, 45f, A.OFE.AFE.S);
			warped = A.PNE.D(shape, warped);
			float[] eroded = A.OFE.C(warped, size, 0.75f, 0.5f, true, 0f, A.OFE.ZFE.M, 0.5f, 12, 0.5f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, random.Next(65000), null, 0f, 45f, 0.45f);
			float[] detail = A.XKE.J(new Vector2D(size, size), 0.26f, 2, 3, 2, 0.3f, 0.1f, 12, random.Next(65000), 0, 0, 8f, 8f, 1f);
			detail = A.PNE.U(A.XKE.J(new Vector2D(size, size), 0.26f, 2, 3, 2, 0.3f, 0.1f, 12, random.Next(65000), 0, 0, 1f, 1f, 0.45f), detail);
			detail = A.TNE.S(detail, size);
			detail = A.TNE.M(detail, 0.28f, 1f);
			detail = A.TNE.E(detail, 0f, 0.05f);
			detail = A.OFE.C(detail, size, 0.07f, 0.5f, true, 0f, A.OFE.ZFE.M, 0.5f, 12, 0.4f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, random.Next(65000), null, 0f, 45f, 0.45f);
			float[] cracks = A.COE.C(detail, size, 0.05f, 10, 0.6f, random.Next(65000));
			float[] data = A.PNE.C(A.PNE.C(eroded, cracks, 0.25f, 3, true), detail, 0.5f, 3, true);
			return data;
		}

	}
}
