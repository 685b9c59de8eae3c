/*
 * Returns the runtime type handle of Gaea.Layers.Utility.Denoise.
 */
using System;

namespace A
{
	internal sealed class DenoiseTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Denoise).TypeHandle;
		}
	}
}
