/*
 * Returns the runtime type handle of Gaea.Layers.DataMaps.Surfacer.
 */
using System;

namespace A
{
	internal sealed class SurfacerTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.DataMaps.Surfacer).TypeHandle;
		}
	}
}
