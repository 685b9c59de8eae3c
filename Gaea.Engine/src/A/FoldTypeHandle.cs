/*
 * Returns the runtime type handle of Gaea.Layers.Erosion.Fold.
 */
using System;

namespace A
{
	internal sealed class FoldTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.Fold).TypeHandle;
		}
	}
}
