/*
 * Returns the runtime type handle of Gaea.Layers.Color.HSL.
 */
using System;

namespace A
{
	internal sealed class HSLTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.HSL).TypeHandle;
		}
	}
}
