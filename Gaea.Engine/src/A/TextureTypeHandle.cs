/*
 * Returns the runtime type handle of Gaea.Layers.DataMaps.Texture.
 */
using System;

namespace A
{
	internal sealed class TextureTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Layers.DataMaps.Texture).TypeHandle;
		}
	}
}
