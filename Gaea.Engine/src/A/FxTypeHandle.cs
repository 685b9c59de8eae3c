/*
 * Returns the runtime type handle of Gaea.Layers.Utility.Fx.
 */
using System;

namespace A
{
	internal sealed class FxTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Fx).TypeHandle;
		}
	}
}
