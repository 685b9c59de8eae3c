/*
 * Returns the runtime type handle of Gaea.Layers.Primitives.Crater.
 */
using System;

namespace A
{
	internal sealed class CraterTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Crater).TypeHandle;
		}
	}
}
