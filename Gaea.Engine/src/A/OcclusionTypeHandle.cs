/*
 * Returns the runtime type handle of Gaea.Layers.DataMaps.Occlusion.
 */
using System;

namespace A
{
	internal sealed class OcclusionTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.DataMaps.Occlusion).TypeHandle;
		}
	}
}
