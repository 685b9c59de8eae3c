/*
 * Returns the runtime type handle of Gaea.Layers.Filter.Swirl.
 */
using System;

namespace A
{
	internal sealed class SwirlTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Swirl).TypeHandle;
		}
	}
}
