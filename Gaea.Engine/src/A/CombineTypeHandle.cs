/*
 * Returns the runtime type handle of Gaea.Layers.Utility.Combine.
 */
using System;

namespace A
{
	internal sealed class CombineTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Combine).TypeHandle;
		}
	}
}
