/*
 * Returns the runtime type handle of Gaea.Layers.Primitives.LineNoise.
 */
using System;

namespace A
{
	internal sealed class LineNoiseTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Primitives.LineNoise).TypeHandle;
		}
	}
}
