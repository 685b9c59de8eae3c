/*
 * Returns the runtime type handle of Gaea.Layers.Filter.FractalTerraces.
 */
using System;

namespace A
{
	internal sealed class FractalTerracesTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.FractalTerraces).TypeHandle;
		}
	}
}
