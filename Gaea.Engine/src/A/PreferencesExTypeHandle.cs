/*
 * Returns the runtime type handle of Gaea.Services.PreferencesEx.
 */
using System;

namespace A
{
	internal sealed class PreferencesExTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Services.PreferencesEx).TypeHandle;
		}
	}
}
