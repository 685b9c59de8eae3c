/*
 * Returns the runtime type handle of Gaea.Layers.DataMaps.VelocityMap.
 */
using System;

namespace A
{
	internal sealed class VelocityMapTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.DataMaps.VelocityMap).TypeHandle;
		}
	}
}
