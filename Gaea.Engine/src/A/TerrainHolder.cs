/*
 * Holds one static Terrain reference shared program-wide, null until some code assigns it.
 */
using Gaea.Engine.Core.World;

namespace A;

internal sealed class TerrainHolder
{
	internal static Terrain Terrain;
}
