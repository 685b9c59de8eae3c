/*
 * Returns the runtime type handle of Gaea.Engine.Core.World.Terrain.
 */
using System;

namespace A
{
	internal sealed class TerrainTypeHandle
	{
		internal static RuntimeTypeHandle Get()
		{
			return typeof(Gaea.Engine.Core.World.Terrain).TypeHandle;
		}
	}
}
