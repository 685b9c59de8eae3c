/*
 * Returns the runtime type handle of Gaea.Layers.Filter.Cells.
 */
using System;

namespace A
{
	internal sealed class CellsTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Cells).TypeHandle;
		}
	}
}
