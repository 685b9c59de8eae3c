/*
 * Returns the runtime type handle of Gaea.Layers.Water.Lake.
 */
using System;

namespace A
{
	internal sealed class LakeTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Water.Lake).TypeHandle;
		}
	}
}
