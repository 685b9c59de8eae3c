/*
 * Returns the runtime type handle of Gaea.Layers.Utility.FractalWarp.
 */
using System;

namespace A
{
	internal sealed class FractalWarpTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.FractalWarp).TypeHandle;
		}
	}
}
