/*
 * Returns the runtime type handle of the Gaea.Core.Plugin.IPlugin interface.
 */
using System;

namespace A
{
	internal sealed class PluginTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Core.Plugin.IPlugin).TypeHandle;
		}
	}
}
