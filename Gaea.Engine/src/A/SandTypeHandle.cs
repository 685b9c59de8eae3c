/*
 * Returns the runtime type handle of Gaea.Layers.Primitives.Sand.
 */
using System;

namespace A
{
	internal sealed class SandTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.Sand).TypeHandle;
		}
	}
}
