/*
 * Returns the runtime type handle of Gaea.Layers.Color.RGBMixer.
 */
using System;

namespace A
{
	internal sealed class RGBMixerTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.Color.RGBMixer).TypeHandle;
		}
	}
}
