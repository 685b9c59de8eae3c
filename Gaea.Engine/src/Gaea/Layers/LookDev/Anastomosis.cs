using System;
using System.Runtime.ExceptionServices;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;

namespace Gaea.Layers.LookDev
{
	/// <summary>
	/// Terrestral river pattern from environmental satellite photo-analysis
	/// </summary>
	[Serializable]
	public class Anastomosis : LayerBase
	{
		private float[] network;
		/// <summary>
		/// These are nullable so that "nothing recorded" stays distinct from every real value,
		/// including 0 and false.
		/// </summary>
		private float? lastRainfall;
		private float? lastDowncutting;
		private float? lastQuality;
		private bool? lastOriented;
		private string lastHash;

		/// <summary>
		/// Anastomosis Layer
		/// </summary>
		public Anastomosis()
		{
			Name            = "Anastomosis";
			NodeType        = NodeClass.LookDev;
			Actuator        = true;
			NoNormalization = false;
			// PerceptualSpeed is 1 here, while Badlands, Hill, Worselands, Arboreal, Stone and
			// Canyonizer use 2.
			PerceptualSpeed = 1;
		}

		/// <summary>
		/// Create parameters
		/// </summary>
		public override void DC()
		{
		A.ZWM.C.Invoke(this);
		}
		/// <summary>
		/// Dispose of memory items that may prevent parallelized execution.
		/// </summary>
		public override void NC()
		{
		A.MWM.C.Invoke(this);
		}

		///<summary>
		/// The main execution function.
		/// </summary>
		/// <param name="process">The current process information</param>
		/// <param name="inputs">The incoming data</param>
		/// <param name="secondary">The heightfield information from a secondary source (if used)</param>
		/// <returns>False if operation was aborted due to safe mode being enabled</returns>
		[HandleProcessCorruptedStateExceptions]
		public override bool YC (A.FZA process, ref Gaea.Engine.Core.Cache.Heightfield [] inputs, ref Gaea.Engine.Core.Cache.Heightfield secondary)
		{
		// This runs under the HandleProcessCorruptedStateExceptions attribute, which lets catch
		// blocks in this method receive corrupted-state exceptions on .NET Framework 4.x.
		return A.PWM.C.Invoke(this, process, ref inputs, ref secondary);
		}
	}
}
