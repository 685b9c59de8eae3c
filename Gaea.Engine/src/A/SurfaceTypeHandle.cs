/*
 * Returns the runtime type handle of Gaea.Layers.LookDev.Surface.
 */
using System;

namespace A
{
	internal sealed class SurfaceTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.LookDev.Surface).TypeHandle;
		}
	}
}
