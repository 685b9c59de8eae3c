/*
 * Holds a tile's type, a position and a two-dimensional float heightmap behind plain properties.
 * The heightmap setter stores the caller's array reference, not a copy.
 */
using Gaea.Engine.Core.Types;

namespace A
{
	internal sealed class TerrainTile
	{
		private NNF tileType;

		private Point position;
		private float[,] heightmap;
		
		internal NNF TileType
		{
			get
			{
				return tileType;
			}
			set
			{
				tileType = value;
			}
		}
		
		internal Point Position
		{
			get
			{
				return position;
			}
			set
			{
				position = value;
			}
		}
		
		internal float[,] Heightmap
		{
			get
			{
				return heightmap;
			}
			set
			{
				heightmap = value;
			}
		}
	}
}
