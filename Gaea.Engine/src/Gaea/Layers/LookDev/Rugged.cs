using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;

namespace Gaea.Layers.LookDev
{
	/// <summary>
	/// Creates rugged edges on defined reliefs
	/// </summary>
	[Serializable]
	public class Rugged : LayerBase
	{
		/// <summary>
		/// These fields share names with Stone's but are separate per type and per instance.
		/// </summary>
		private float[] canyonData;
		private string lastHash;

		/// <summary>
		/// Rider ridge noise layer
		/// </summary>
		public Rugged()
		{
			Name            = "Rugged";
			NodeType        = NodeClass.LookDev;
			Actuator        = true;
		}

		/// <summary>
		/// Re-create parameters
		/// </summary>
		public override void DC()
		{
		A.VWM.C.Invoke(this);
		}

		/// <summary>
		/// Streaming event pass thru
		/// </summary>
		public override void NC()
		{
		A.IWM.C.Invoke(this);
		}
		/// <summary>
		/// The main execution function for ridgenoise layers.
		/// </summary>
		/// <param name="process">The current process information</param>
		/// <param name="inputs">The incoming data</param>
		/// <param name="secondary">The heightfield information from a secondary source (if used)</param>
		/// <returns>False if operation was aborted due to safe mode being enabled</returns>
		public override bool YC(A.FZA process, ref Gaea.Engine.Core.Cache.Heightfield[] inputs, ref Gaea.Engine.Core.Cache.Heightfield secondary)
		{
			return A.QWM.C.Invoke(this, process, ref inputs, ref secondary);
		}

		/// <summary>
		/// Internal, so it can be called from elsewhere in the assembly. The delegate receives this
		/// instance along with data.
		/// </summary>
		internal float[] Transform(float[] data)
		{
			return A.DWM.C.Invoke(this, data);
		}

		private void bound()
		{
		A.GWM.C.Invoke(this);
		}

		/// <summary>
		/// Unlike Canyonizer.sShape, this adds lodevel (default 3) and isNew (default false). seeds
		/// stays null unless passed.
		/// </summary>
		internal float[] sShape(int s, float sc=0.81f ,float strength = 0.4f , float redis = 0.8f, bool ROTATE = false, int[] seeds = default(int[]), float simVal = 0f, int lodevel = 3, bool isNew = false)
		{
			return A.YWM.C.Invoke(this, s, sc, strength, redis, ROTATE, seeds, simVal, lodevel, isNew);
		}
	}
}
