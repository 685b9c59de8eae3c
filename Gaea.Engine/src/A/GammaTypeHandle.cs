/*
 * Returns the runtime type handle of Gaea.Layers.Utility.Gamma.
 */
using System;

namespace A
{
	internal sealed class GammaTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Gamma).TypeHandle;
		}
	}
}
