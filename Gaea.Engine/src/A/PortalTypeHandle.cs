/*
 * Returns the runtime type handle of Gaea.Layers.Portals.Portal.
 */
using System;

namespace A
{
	internal sealed class PortalTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Portals.Portal).TypeHandle;
		}
	}
}
