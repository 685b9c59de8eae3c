/*
 * Returns the runtime type handle of Gaea.Layers.Utility.Switch.
 */
using System;

namespace A
{
	internal sealed class SwitchTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Switch).TypeHandle;
		}
	}
}
