/*
 * Returns the runtime type handle of Gaea.Layers.DataMaps.AMapErosion.
 */
using System;

namespace A
{
	internal sealed class AMapErosionTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.DataMaps.AMapErosion).TypeHandle;
		}
	}
}
