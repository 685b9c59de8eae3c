/*
 * Returns the runtime type handle of Gaea.Layers.Utility.Invert.
 */
using System;

namespace A
{
	internal sealed class InvertTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Invert).TypeHandle;
		}
	}
}
