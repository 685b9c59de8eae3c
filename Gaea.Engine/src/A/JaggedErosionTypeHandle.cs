/*
 * Returns the runtime type handle of Gaea.Layers.Erosion.JaggedErosion.
 */
using System;

namespace A
{
	internal sealed class JaggedErosionTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.JaggedErosion).TypeHandle;
		}
	}
}
