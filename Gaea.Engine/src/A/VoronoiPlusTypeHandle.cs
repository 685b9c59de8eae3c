/*
 * Returns the runtime type handle of Gaea.Layers.Primitives.VoronoiPlus.
 */
using System;

namespace A
{
	internal sealed class VoronoiPlusTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.VoronoiPlus).TypeHandle;
		}
	}
}
