/*
 * Returns the runtime type handle of Gaea.Layers.Utility.Chokepoint.
 */
using System;

namespace A
{
	internal sealed class ChokepointTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Chokepoint).TypeHandle;
		}
	}
}
