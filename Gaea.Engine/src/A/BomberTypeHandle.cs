/*
 * Returns the runtime type handle of Gaea.Layers.Primitives.Bomber.
 */
using System;

namespace A
{
	internal sealed class BomberTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Bomber).TypeHandle;
		}
	}
}
