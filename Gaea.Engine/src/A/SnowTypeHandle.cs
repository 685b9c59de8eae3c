/*
 * Returns the runtime type handle of Gaea.Layers.Snow.Snow.
 */
using System;

namespace A
{
	internal sealed class SnowTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Snow.Snow).TypeHandle;
		}
	}
}
