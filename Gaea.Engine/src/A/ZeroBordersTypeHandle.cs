/*
 * Returns the runtime type handle of Gaea.Layers.Erosion.ZeroBorders.
 */
using System;

namespace A
{
	internal sealed class ZeroBordersTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.ZeroBorders).TypeHandle;
		}
	}
}
