/*
 * Returns the runtime type handle of Gaea.Layers.Color.SatMaps.
 */
using System;

namespace A
{
	internal sealed class SatMapsTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.SatMaps).TypeHandle;
		}
	}
}
