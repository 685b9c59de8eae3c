/*
 * Returns the runtime type handle of Gaea.Layers.Filter.Recurve.
 */
using System;

namespace A
{
	internal sealed class RecurveTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Recurve).TypeHandle;
		}
	}
}
