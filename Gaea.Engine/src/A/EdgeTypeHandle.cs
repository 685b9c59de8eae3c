/*
 * Returns the runtime type handle of Gaea.Layers.Filter.Edge.
 */
using System;

namespace A
{
	internal sealed class EdgeTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Edge).TypeHandle;
		}
	}
}
