/*
 * Returns the runtime type handle of Gaea.Layers.Primitives.Variant.Worselands.
 */
using System;

namespace A
{
	internal sealed class WorselandsTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Variant.Worselands).TypeHandle;
		}
	}
}
