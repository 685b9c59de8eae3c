/*
 * Returns the runtime type handle of Gaea.Layers.Erosion.CEt.
 */
using System;

namespace A
{
	internal sealed class CEtTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.CEt).TypeHandle;
		}
	}
}
