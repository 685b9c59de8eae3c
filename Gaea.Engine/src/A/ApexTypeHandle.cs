/*
 * Returns the runtime type handle of Gaea.Layers.Filter.Apex.
 */
using System;

namespace A
{
	internal sealed class ApexTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Filter.Apex).TypeHandle;
		}
	}
}
