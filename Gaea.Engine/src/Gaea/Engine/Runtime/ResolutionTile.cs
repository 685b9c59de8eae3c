/*
 * ResolutionTile is a mutable holder for one tile: its TileType, its GridCoord position on the
 * tile grid and its two-dimensional float heightmap. The heightmap stays null until assigned.
 */
using Gaea.Core;
using Gaea.Core.World;
using Gradient = Gaea.Core.Gradient;
using Color = System.Windows.Media.Color;
using Gaea.Engine.Core.FileNameFormats;


namespace Gaea.Engine.Runtime
{
    class ResolutionTile
    {
        private Gaea.TileType _tileType;
        private GridCoord _position;
        private float[,] _heightmap;


        internal TileType TileType
        {
            get { return _tileType; }
            set { _tileType = value; }
        }


        internal GridCoord Position
        {
            get { return _position; }
            set { _position = value; }
        }


        internal float[,] Heightmap
        {
            get { return _heightmap; }
            set { _heightmap = value; }
        }
    }
}
