/*
 * Returns the runtime type handle of System.MulticastDelegate, the delegate base type.
 */
using System;

namespace A
{
	internal sealed class MulticastDelegateTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(MulticastDelegate).TypeHandle;
		}
	}
}
