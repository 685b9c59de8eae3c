using System;
using System.Runtime.ExceptionServices;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
namespace Gaea.Layers.LookDev
{
	/// <summary>
	/// Ridged data formed from gradient shifts in the surface noise.
	/// </summary>
	[Serializable]
	public class Canyonizer : LayerBase
	{
		private Random r;

		/// <summary>
		/// New ridge noise. Use nodes to create instances of this, not called directly.
		/// </summary>
		public Canyonizer()
		{
			Name            = "Canyonizer";
			NodeType        = NodeClass.LookDev;
			NoNormalization = false;
			PerceptualSpeed = 2;
			Actuator        = true;
			A.RJA.S(this, true);
		}

		/// <summary>
		/// Creates parameters list
		/// </summary>
		public override void DC()
		{
		A.CWM.C.Invoke(this);
		}
		/// <summary>
		/// The main execution function for simplex noise layers.
		/// </summary>
		/// <param name="process">The current process information</param>
		/// <param name="inputs">The incoming data</param>
		/// <param name="secondary">The heightfield information from a secondary source</param>
		/// <returns>False if operation was aborted due to safe mode being enabled</returns>
		[HandleProcessCorruptedStateExceptions]
		public override bool YC(A.FZA process, ref Gaea.Engine.Core.Cache.Heightfield[] inputs, ref Gaea.Engine.Core.Cache.Heightfield secondary)
		{
			// The HandleProcessCorruptedStateExceptions attribute on YC lets catch blocks within
			// YC receive corrupted-state exceptions, such as access violations, under .NET
			// Framework 4.x.
			return A.SWM.C.Invoke(this, process, ref inputs, ref secondary);
		}

		private void bound ()
		{
		A.EWM.C.Invoke(this);
		}

		/// <summary>
		/// default(int[]) is null, so seeds stays null unless the caller passes an array. Other
		/// omitted values take the defaults shown.
		/// </summary>
		internal float[] sShape(int s, float sc=0.81f ,float strength = 0.4f , float redis = 0.8f, bool ROTATE = false, int[] seeds = default(int[]), float simVal = 0f)
		{
			return A.AWM.C.Invoke(this, s, sc, strength, redis, ROTATE, seeds, simVal);
		}
		/// <summary>
		/// Takes the same defaults as sShape, without sc and redis. The input array is forwarded
		/// together with this instance.
		/// </summary>
		internal float[] sRot(float[] input, int s, float strength = 0.4f, bool ROTATE = false, int[] seeds = default(int[]), float simVal = 0f)
		{
			return A.TWM.C.Invoke(this, input, s, strength, ROTATE, seeds, simVal);
		}


	}
}
