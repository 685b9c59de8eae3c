/*
 * Returns the runtime type handle of Gaea.Layers.Erosion.CE1.
 */
using System;

namespace A
{
	internal sealed class CE1TypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.CE1).TypeHandle;
		}
	}
}
