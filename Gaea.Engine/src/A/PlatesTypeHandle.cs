/*
 * Returns the runtime type handle of Gaea.Layers.Primitives.Plates.
 */
using System;

namespace A
{
	internal sealed class PlatesTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Plates).TypeHandle;
		}
	}
}
