/*
 * Returns the runtime type handle of Gaea.Layers.Color.QuickColor.
 */
using System;

namespace A
{
	internal sealed class QuickColorTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.QuickColor).TypeHandle;
		}
	}
}
