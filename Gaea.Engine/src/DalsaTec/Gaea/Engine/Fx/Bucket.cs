/*
 * Splits the generated world into square buckets and each bucket into square tiles, reading all
 * sizes from EngineSession.CurrentBuildDefinition at the moment of each call. WorldPortion turns a
 * grid position into pixel coordinates and world-relative bounds, and Bucket adds a position type
 * and builds its Tile array. Tile records local, pixel and world grid positions, and can crop a
 * map and build a file-name suffix. The bucket resolution must be a positive multiple of the tile
 * resolution, and the proportional values throw until a positive world resolution is set.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.Engine.Utilities;
using EngineSession = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.Fx
{
	//--------------------------------------------------------------------

	public class Bucket : WorldPortion
	{
		/// <summary>
		/// Where this bucket sits relative to the world
		/// </summary>
		private BucketPosition _type;

		//--------------------------------------------------------------------

		/// <summary>
		/// Where does this bucket sit relative to the world
		/// </summary>
		public BucketPosition Type
		{
			get => _type;
			set => _type = value;
        }

		public override string ToString()
		{
			return $"{Position.X}, {Position.Y}] = {Type}";
		}

		/// <summary>
		/// Returns the collection of tiles that make up the this bucket
		/// </summary>
		/// <returns>Tile[]</returns>
		public Tile[] GetTiles()
		{
			int tileSizePerDimension = EngineSession.CurrentBuildDefinition.Tiles.Resolution;
			int tileCount = GetValidatedTileCountPerDimension(EngineSession.CurrentBuildDefinition.Sizing.BucketResolution, tileSizePerDimension);
			Tile[] info = new Tile[tileCount * tileCount];
			// Tiles are filled row by row at index y * tileCount + x. Example: bucket resolution
			// 512 and tile resolution 256 give tileCount 2. For a bucket at (1,3), tile x=1, y=0
			// gets pixel position (256,0), world position (1*2+1, 3*2+0) = (3,6) and index 1.
			for (int y = 0; y < tileCount; y++) {
				for (int x = 0; x < tileCount; x++) {
					Int2 localPos = new Int2(x, y);
					Int2 pixelPos = localPos * tileSizePerDimension;
					Int2 worldPos = (Position * tileCount) + localPos;
					Tile newInfo = new() {
						PixelPosition = pixelPos,
						Position = localPos,
						WorldPosition = worldPos,
						Type = TilingHelpers.ClassifyBucketPosition(x, y, tileCount)
					};
					info[y * tileCount + x] = newInfo;
				}
			}

			return info;

		}

		/// <summary>
		/// Returns the number of tiles within this bucket
		/// </summary>
		/// <returns>count</returns>
		/// <exception cref="InvalidOperationException"></exception>
		public int GetTileCount() {
			// Squares the per-side count, e.g. 2 per side gives 4; invalid sizes throw in the same
			// way as GetTileCountPerDimension.
			int sideCount = GetTileCountPerDimension();
			return sideCount * sideCount;
		}

		/// <summary>
		/// Returns the number of tiles per side of the bucket square
		/// </summary>
		/// <returns></returns>
		/// <exception cref="InvalidOperationException"></exception>
		public int GetTileCountPerDimension()
		{
			int tileSizePerDimension = EngineSession.CurrentBuildDefinition.Tiles.Resolution;
			return GetValidatedTileCountPerDimension(EngineSession.CurrentBuildDefinition.Sizing.BucketResolution, tileSizePerDimension);
		}

		/// <summary>
		/// Calculates the number of tiles per bucket dimension; the bucket size must be evenly divisible by the tile size.
		/// </summary>
		/// <param name="bucketSize">The side of the bucket</param>
		/// <param name="tileSize">The side of the tiles</param>
		/// <returns>Number of tiles</returns>
		/// <exception cref="InvalidOperationException"></exception>
		private static int GetValidatedTileCountPerDimension(int bucketSize, int tileSize)
		{
			// Rejects non-positive sizes and uneven splits: 512 and 256 give 2, while 512 and 384
			// throw because 512 % 384 is 128.
			if (bucketSize <= 0) throw new InvalidOperationException("Active bucket boundary is undefined or invalid.");
			if (tileSize <= 0) throw new InvalidOperationException("Active tile boundary is undefined or invalid.");
			if (bucketSize % tileSize != 0) throw new InvalidOperationException("Bucket boundary is not evenly divisible by the tile boundary.");

			return bucketSize / tileSize;
		}
	}

	//--------------------------------------------------------------------

	public struct Tile {
		/// <summary>
		/// Local position within the bucket
		/// </summary>
		private Int2 _position;

		/// <summary>
		/// where this info refers (0,0) -> (1, 0) where the bucket resolution is 512, and the tile is 256
		/// </summary>
		private Int2 _pixelPosition;

		private Int2 _worldPosition;
		private BucketPosition _type;

		/// <summary>
		/// Local position within the bucket
		/// </summary>
		public Int2 Position
		{
			readonly get => _position;
			set => _position = value;
        }

		/// <summary>
		/// Calculated from the WorldPosition
		/// </summary>
		public int UniversalPosition
		{
			get {
				// Row-major index from the WorldPosition and the session's tiles per axis, e.g. 4
				// per axis and world position (1,2) give 2*4+1 = 9; throws while the count is not
				// positive.
				int countPerAxis = EngineSession.CurrentBuildDefinition.Tiles.CountPerAxis;
				if (countPerAxis <= 0) {
					throw new InvalidOperationException("Physical tile size has not been generated.");
				}

				return WorldPosition.Y * countPerAxis + WorldPosition.X;
			}
		}

		/// <summary>
		/// where this info refers (0,0) -> (1, 0) where the bucket resolution is 512, and the tile is 256
		/// </summary>
		public Int2 PixelPosition
		{
			readonly get => _pixelPosition;
			set => _pixelPosition = value;
        }

		/// <summary>
		/// Base position of this tile in the overall world
		/// </summary>
		public Int2 WorldPosition
		{
			readonly get => _worldPosition;
			set => _worldPosition = value;
        }

		public BucketPosition Type
		{
			readonly get => _type;
			set => _type = value;
        }

		/// <summary>
		/// Returns the local width of this tile based on the current tile size
		/// </summary>
		public readonly int Width => EngineSession.CurrentBuildDefinition.Tiles.Resolution;

		/// <summary>
		/// Crops the given map to local bucket position and size, relative to (0,0)
		/// </summary>
		/// <param name="bucket">The parent bucket</param>
		/// <param name="map">The map to crop</param>
		/// <returns></returns>
		public Map Crop(Bucket bucket, Map map)
		{
			// Cuts a square of Width pixels starting at this tile's PixelPosition out of the map,
			// so the map is read in bucket-local pixels.
			return Transformer.ExtractRegion(map, PixelPosition.X, PixelPosition.Y, GeneralExtensions.ToResolution(Width));
		}

		/// <summary>
		/// Returns a file formatted suffix based on current tile position
		/// </summary>
		/// <param name="pattern">% delimited substitutions</param>
		/// <returns>string</returns>
		public readonly string TileSuffix(string pattern = "_y%Y%_x%X%")
		{
			Int2 pos = Position;
			// Only an explicit true enables zero-based numbering.
			bool zeroIndexed = EngineSession.CurrentBuildDefinition.Tiles.Naming.ZeroIndex == true;
			// Padding width is the digit count of tiles per axis, e.g. 16 gives 2; it is 0 when
			// PadDigits is off.
			int pad = EngineSession.CurrentBuildDefinition.Tiles.Naming.PadDigits ? EngineSession.CurrentBuildDefinition.Tiles.CountPerAxis.ToString().Length : 0;
			// Expansion is done by TilingHelpers.ExpandTilePattern from the X and Y of the local
			// Position; the default pattern puts %Y% before %X%.
			return TilingHelpers.ExpandTilePattern(pos.X, pos.Y, pattern, zeroIndexed, pad, EngineSession.CurrentBuildDefinition.Tiles.CountPerAxis * 4, (EngineSession.CurrentBuildDefinition.Tiles.Naming.OptimizeX4 == true) ? true : false);
		}
	}

	//--------------------------------------------------------------------
	
	public class WorldPortion {
		/// <summary>
		/// Name of the item
		/// </summary>
		private string _name;

		/// <summary>
		/// Bucket position
		/// </summary>
		private Int2 _position;

		/// <summary>
		/// True if this bucket is marked for world generation
		/// </summary>
		private bool _isEnabled;

		/// <summary>
		/// Width relative to the world size
		/// </summary>
		private int _width;

		/// <summary>
		/// Name of the item
		/// </summary>
		public string Name
		{
			get => _name;
            set => _name = value;
        }

		/// <summary>
		/// Bucket position
		/// </summary>
		public Int2 Position
		{
			get => _position;
			set => _position = value;
        }

		/// <summary>
		/// True if this bucket is marked for world generation
		/// </summary>
		public bool IsEnabled
		{
			get => _isEnabled;
			set => _isEnabled = value;
        }

		/// <summary>
		/// Width relative to the world size
		/// </summary>
		public int Width
		{
			get => _width;
			set => _width = value;
        }

		/// <summary>
		/// Width of the bucket proportionate to the world size
		/// </summary>
		public float WidthScalar {
			get {
				// Example: Width 512 in a world of width 2048 gives 0.25.
				int worldWidth = WorldWidth;
				if (worldWidth <= 0)
					throw new InvalidOperationException("World size undefined.");
				return (float)Width / worldWidth;
			}
		}

		/// <summary>
		/// Returns the current world width
		/// </summary>
		public int WorldWidth => EngineSession.CurrentBuildDefinition.Tiles.WorldResolution;

		/// <summary>
		/// Returns the x pixel coordinate of this bucket
		/// </summary>
		public int X => Position.X * EngineSession.CurrentBuildDefinition.Sizing.BucketResolution;

		/// <summary>
		/// Returns the y pixel coordinate of this bucket
		/// </summary>
		public int Y => Position.Y * EngineSession.CurrentBuildDefinition.Sizing.BucketResolution;

		/// <summary>
		/// Minx, Miny, Maxx, Maxy
		/// </summary>
		public Float4 Bounds {
			get {
				var tl = TopLeft;
				var br = BottomRight;
				// Packs TopLeft and BottomRight as min X, min Y, max X, max Y, and throws wherever
				// they throw.
				return new(tl.X, tl.Y, br.X, br.Y);
			}
		}

		/// <summary>
		/// Returns the top left corner of this bucket in proportion of the the world
		/// </summary>
		public Vector2 TopLeft {
            get {
				int worldWidth = WorldWidth;
				if (worldWidth <= 0) {
					throw new InvalidOperationException("World size is not defined.");
				}
				// Pixel origin divided by world width, e.g. Position (1,0), bucket resolution 512
				// and world width 2048 give (0.25, 0).
				return new Vector2((float)X / worldWidth, (float)Y / worldWidth);
            }
        }

		/// <summary>
		/// Returns the bottom right corner of this bucket in proportion of the world
		/// </summary>
		public Vector2 BottomRight {
			get {
				int worldWidth = WorldWidth;
				if (worldWidth <= 0) {
					throw new InvalidOperationException("World size is not defined.");
				}
				// Adds Width / world width to both axes, so the portion is treated as square; with
				// Width 512 the example above gives (0.5, 0.25). X and Y come from
				// BucketResolution while the extent comes from Width, so the two must agree for
				// the bounds to line up with the bucket grid.
				return new Vector2((float)X / worldWidth + (float)Width / worldWidth, (float)Y / worldWidth + (float)Width / worldWidth);
			}
		}
	}
}
