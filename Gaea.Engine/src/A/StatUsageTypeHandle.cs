/*
 * Returns the runtime type handle of Gaea.Services.Statistics.StatUsage.
 */
using System;

namespace A
{
	internal sealed class StatUsageTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Services.Statistics.StatUsage).TypeHandle;
		}
	}
}
