/*
 * Splits a square bucket of the world into a grid of equal square tiles and describes where each
 * tile sits. Sizes come from ProjectSession.CurrentBuildDefinition on every call: the bucket's
 * pixel resolution divided by the tile resolution gives the tiles per side, which
 * GetValidatedTileCountPerDimension checks before any tile is built. Each Tile then derives
 * offsets and indices from its stored positions, and crops or names itself from the same build
 * settings.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.Engine.Utilities;
using Serilog;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// A user-defined section of a world to process
    /// </summary>
    public class Bucket : WorldPortion
    {
        public BucketPosition Type { get => _type; set => _type = value; }
        private BucketPosition _type;

        public override string ToString()
        {
            return $"{Position.X}, {Position.Y}, {Type}";
        }

        /// <summary>
        /// Builds tiles in row-major order, so the array index is y * count + x. With a bucket
        /// resolution of 1024 and a tile resolution of 256, count is 4; for the bucket at (1, 2),
        /// tile (3, 0) gets pixel offset (768, 0), global position (7, 8) and index 3.
        /// </summary>
        public Tile[] GetTiles()
        {
            var tileSizePixels = ProjectSession.CurrentBuildDefinition.Tiles.Resolution;
            var tileCountPerDimension = GetValidatedTileCountPerDimension(ProjectSession.CurrentBuildDefinition.Sizing.BucketResolution, tileSizePixels);
            var tiles = new Tile[tileCountPerDimension * tileCountPerDimension];
            for (var y = 0; y < tileCountPerDimension; y += 1)
            {
                for (var x = 0; x < tileCountPerDimension; x += 1)
                {
                    var localPosition = new Int2(x, y);
                    var pixelOffset = localPosition * tileSizePixels;
                    // Global tile coordinates treat every bucket as count tiles wide, so
                    // neighbouring buckets produce contiguous tile positions.
                    var globalPosition = (Position * tileCountPerDimension) + localPosition;

                    var tile = new Tile()
                    {
                        PixelPosition = pixelOffset,
                        Position = globalPosition,
                        WorldPosition = globalPosition,
                        Type = TileMapper.ClassifyBucketPosition(x, y, tileCountPerDimension),
                    };
                    tiles[(y * tileCountPerDimension) + x] = tile;
                }
            }

            return tiles;
        }

        public int GetTileCount()
        {
            var countPerDimension = GetTileCountPerDimension();
            return countPerDimension * countPerDimension;
        }

        /// <summary>
        /// Recomputes from the current settings instead of caching, so the result follows any
        /// change to the build definition.
        /// </summary>
        public int GetTileCountPerDimension()
        {
            var tileSizePixels = ProjectSession.CurrentBuildDefinition.Tiles.Resolution;
            var tileCountPerDimension = GetValidatedTileCountPerDimension(ProjectSession.CurrentBuildDefinition.Sizing.BucketResolution, tileSizePixels);
            return tileCountPerDimension;
        }

        /// <summary>
        /// Rejects non-positive sizes and any bucket size that is not an exact multiple of the tile
        /// size; for example 1000 with tiles of 256 throws, while 1024 gives 4.
        /// </summary>
        private static int GetValidatedTileCountPerDimension(int bucketSize, int tileSize)
        {
            if (bucketSize <= 0)
            {
                throw new InvalidOperationException("Bucket size must be greater than 1.");
            }

            if (tileSize <= 0)
            {
                throw new InvalidOperationException("Tile size must be greater than 1.");
            }

            if (bucketSize % tileSize != 0)
            {
                throw new InvalidOperationException(
                    "Bucket size must be an exact multiple of tile size to avoid partial tiles or ragged edges.");
            }

            return bucketSize / tileSize;
        }
    }

    /// <summary>
    /// Little fractions of buckets
    /// </summary>
    public struct Tile
    {
        private Int2 _position;
        private Int2 _pixelPosition;
        private Int2 _worldPosition;
        private BucketPosition _type;

        public Int2 Position { get => _position; set => _position = value; }

        /// <summary>
        /// Row-major index of the tile in the whole world's tile grid, with CountPerAxis as the row
        /// length; with 16 tiles per axis, WorldPosition (7, 8) gives 8 * 16 + 7 = 135. Throws if
        /// the configured count is zero or negative.
        /// </summary>
        public int UniversalPosition {
            get
            {
                var perAxis = ProjectSession.CurrentBuildDefinition.Tiles.CountPerAxis;
                if (perAxis <= 0)
                {
                    throw new InvalidOperationException("Tile configuration must contain more than one tile per axis.");
                }

                return WorldPosition.Y * perAxis + WorldPosition.X;
            }
        }

        public Int2 PixelPosition { get => _pixelPosition; set => _pixelPosition = value; }
        public Int2 WorldPosition { get => _worldPosition; set => _worldPosition = value; }
        public BucketPosition Type { get => _type; set => _type = value; }
        public int Width => ProjectSession.CurrentBuildDefinition.Tiles.Resolution;

        /// <summary>
        /// Cuts a square of Width pixels out of the given map, starting at this tile's pixel offset
        /// inside its bucket.
        /// </summary>
        public Map Crop(Bucket bucket, Map map)
        {
            return DalsaTec.Gaea.Engine.Utilities.Transformer.CropMap(map, this.PixelPosition.X, this.PixelPosition.Y, GeneralExtensions.ToResolution(this.Width));
        }

        public string TileSuffix(string pattern = "_y%Y%_x%X%")
        {
            var idx = Position;
            var zeroIndex = !ProjectSession.CurrentBuildDefinition.Tiles.Naming.ZeroIndex;
            // When PadDigits is on, the pad width is the digit count of CountPerAxis (16 tiles
            // gives 2), otherwise 1; the ZeroIndex setting is passed to ReplaceTileTokens negated.
            var pad = ProjectSession.CurrentBuildDefinition.Tiles.Naming.PadDigits ? ProjectSession.CurrentBuildDefinition.Tiles.CountPerAxis.ToString().Length : 1;
            return TileMapper.ReplaceTileTokens(idx.X, idx.Y, pattern, zeroIndex, pad, ProjectSession.CurrentBuildDefinition.Tiles.CountPerAxis * 3, true);
        }
    }
}
