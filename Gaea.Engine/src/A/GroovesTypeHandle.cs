/*
 * Returns the runtime type handle of Gaea.Layers.Erosion.Grooves.
 */
using System;

namespace A
{
	internal sealed class GroovesTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.Grooves).TypeHandle;
		}
	}
}
