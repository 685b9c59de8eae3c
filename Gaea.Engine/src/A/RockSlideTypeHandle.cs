/*
 * Returns the runtime type handle of Gaea.Layers.Erosion.RockSlide.
 */
using System;

namespace A
{
	internal sealed class RockSlideTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Erosion.RockSlide).TypeHandle;
		}
	}
}
