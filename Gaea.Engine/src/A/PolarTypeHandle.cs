/*
 * Returns the runtime type handle of Gaea.Layers.Filter.Polar.
 */
using System;

namespace A
{
	internal sealed class PolarTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Polar).TypeHandle;
		}
	}
}
