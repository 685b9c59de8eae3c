/*
 * Logic nodes Route and Switch, whose constructors set matching channel, command and preview
 * flags. Their BuildHeightfield overrides return a success flag.
 */
using System;
using Gaea.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Render;

namespace Gaea.Layers.Logic
{
	// === Route ===
	[Serializable]
	public class Route : LayerBase
	{
		/// <summary>
		/// Static, so a single value is shared by every Route instance and is not part of any
		/// instance's serialized state.
		/// </summary>
		private static int i;

		public Route()
		{
			Name = "Route";
			NodeClass = NodeClass.Logic;
			UseNodePreferenceChannelSettings = false;
			ShowCommands = false;
			PreviewOptimize = false;
			CacheLevel = 3;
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

	// === Switch ===
	[Serializable]
	public class Switch : LayerBase
	{
		public Switch()
		{
			Name = "Switch";
			NodeClass = NodeClass.Logic;
			UseNodePreferenceChannelSettings = false;
			ShowCommands = false;
			PreviewOptimize = false;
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
