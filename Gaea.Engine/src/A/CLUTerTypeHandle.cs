/*
 * Returns the runtime type handle of Gaea.Layers.Color.CLUTer.
 */
using System;

namespace A
{
	internal sealed class CLUTerTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.CLUTer).TypeHandle;
		}
	}
}
