using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;

namespace Gaea.Layers.LookDev
{
	/// <summary>
	/// Layer that uses sqrt formula to remove upheaving low-slope terrain to produce a breakaway cliff effect
	/// </summary>
	[Serializable]
	public class Shear : LayerBase
	{

		/// <summary>
		/// New upheaval removal layer
		/// </summary>
		public Shear ()
		{
			Name            = "Shear";
			NodeType        = NodeClass.LookDev;
			// NoNormalization is set explicitly to false, as in Canyonizer and Anastomosis.
			NoNormalization = false;
		}

		/// <summary>
		/// Resets the parameters
		/// </summary>
		public override void DC()
		{
		A.ALM.C.Invoke(this);
		}

		/// <summary>
		/// Custom widget management
		/// </summary>
		public override void GC()
		{
		A.TLM.C.Invoke(this);
		}

		/// <summary>
		/// The main execution function for shear layers.
		/// </summary>
		/// <param name="process">The current process information</param>
		/// <param name="inputs">The incoming data</param>
		/// <param name="secondary">The heightfield information from a secondary source (if used)</param>
		/// <returns>False if operation was aborted due to safe mode being enabled</returns>
		public override bool YC(A.FZA process, ref Gaea.Engine.Core.Cache.Heightfield[] inputs, ref Gaea.Engine.Core.Cache.Heightfield secondary)
		{
			// inputs and secondary go by ref, so the delegate can swap the caller's references.
			// The returned bool is passed on unchanged.
			return A.ZLM.C.Invoke(this, process, ref inputs, ref secondary);
		}

	}
}
