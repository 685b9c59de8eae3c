using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;

namespace Gaea.Layers.LookDev
{
	/// <summary>
	/// Perlin noise layer for stratified cliff faces
	/// </summary>
	[Serializable]
	public class Stone : LayerBase
	{
		private float[] canyonData;
		private string lastHash;
		private string lastHash2;
		private float[] ruggedData;

		/// <summary>
		/// New stratification creation layer. Not typically called, use nodes
		/// to invoke these.
		/// </summary>
		public Stone()
		{
			// The display name is Outcrops while the type is Stone, so lookups by Name must use
			// Outcrops.
			Name            = "Outcrops";
			NodeType        = NodeClass.LookDev;
			PerceptualSpeed = 2;
			Actuator        = true;
		}

		/// <summary>
		/// Generate the parameters
		/// </summary>
		public override void DC()
		{
		A.OBM.C.Invoke(this);
		}

		/// <summary>
		/// Disposal call.
		/// </summary>
		public override void NC()
		{
		A.NBM.C.Invoke(this);
		}

		/// <summary>
		/// UI streaming registration point
		/// </summary>
		public override void GC()
		{
		A.BBM.C.Invoke(this);
		}

		/// <summary>
		/// The main execution function for simplex noise layers.
		/// </summary>
		/// <param name="process">The current process information</param>
		/// <param name="inputs">The incoming data</param>
		/// <param name="secondary">The heightfield information from a secondary source (if used)</param>
		/// <returns>False if operation was aborted due to safe mode being enabled</returns>
		public override bool YC(A.FZA process, ref Gaea.Engine.Core.Cache.Heightfield[] inputs, ref Gaea.Engine.Core.Cache.Heightfield secondary)
		{
			return A.WBM.C.Invoke(this, process, ref inputs, ref secondary);
		}

		/// <summary>
		/// Omitted arguments default to strength 0.03, detail 0.10 and offset 0.
		/// </summary>
		private float[] Distort(A.FZA process, float[] input, float[] mask, float amount, float strength = 0.03f, float detail = 0.10f, float offset = 0f)
		{
			return A.LBM.C.Invoke(this, process, input, mask, amount, strength, detail, offset);
		}

		/// <summary>
		/// This is static and uses no instance state; weight defaults to 0.5 when omitted.
		/// </summary>
		private static float[] Blend(float[] first, float[] second, float weight = 0.5f)
		{
			return A.JBM.C.Invoke(first, second, weight);
		}

		/// <summary>
		/// This is static and instance-free. GenerateBase(process) alone means type 0, scale 0.3,
		/// amount 0.5, shape 0.5, detail 0.25 and seed 0.
		/// </summary>
		private static float[] GenerateBase(A.FZA process, int type = 0, float scale = 0.3f, float amount = 0.5f, float shape = 0.5f, float detail = 0.25f, int seed = 0)
		{
			return A.RWM.C.Invoke(process, type, scale, amount, shape, detail, seed);
		}
	}

}
