/*
 * Returns the runtime type handle of Gaea.Layers.Erosion.Talus.
 */
using System;

namespace A
{
	internal sealed class TalusTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.Talus).TypeHandle;
		}
	}
}
