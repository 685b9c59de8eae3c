/*
 * Returns the runtime type handle of Gaea.Layers.DataMaps.FlowMap.
 */
using System;

namespace A
{
	internal sealed class FlowMapTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.DataMaps.FlowMap).TypeHandle;
		}
	}
}
