/*
 * Returns the runtime type handle of Gaea.Layers.Primitives.Ridge.
 */
using System;

namespace A
{
	internal sealed class RidgeTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Ridge).TypeHandle;
		}
	}
}
