/*
 * Returns the runtime type handle of Gaea.Layers.Utility.Displace.
 */
using System;

namespace A
{
	internal sealed class DisplaceTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Utility.Displace).TypeHandle;
		}
	}
}
