/*
 * Two plain data holders for terrain data. TileHolder pairs a tile type and a grid position with a
 * rectangular heightmap. HeightField keeps jagged arrays for heights, flow and a per-cell boolean
 * mask. Neither class allocates or checks its arrays, so callers must set them through the
 * properties.
 */
using Gaea.Engine.Core.Gui;
using Gaea.Engine.Core.Painter;

namespace Gaea.Engine.Core.Layer
{
    using System;
    using System.Drawing;
    using Unmanaged;
    using Cache;
    using Gaea.UI.Graph;
    using nvoid = System.Nullable<System.Guid>;
    using Node;
    using ExtensionMethods;
    using Gaea.Engine.Core.World;
    using Services.Unity;


    internal class TileHolder
    {
        private TileType _type;
        private Types.Point _position;
        /// <summary>
        /// This is a rectangular float[,] array, unlike the jagged rows in HeightField, and stays
        /// null until a caller assigns it.
        /// </summary>
        private float[,] _heightmap;

        public TileHolder() {

        }

        internal TileType TileType
        {
            get { return _type; }
            set { _type = value; }
        }

        internal Types.Point Position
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


    internal class HeightField
    {
        /// <summary>
        /// Nothing checks that Heightfield, Flow and BitMask have the same row count or row
        /// lengths.
        /// </summary>
        private float[][] _heightfield;
        private float[][] _flow;
        private bool[][] _bitmask;

        public HeightField() {
            
        }

        internal float[][] Heightfield {
            get => _heightfield;
            set => _heightfield = value;
        }

        internal float[][] Flow {
            get => _flow;
            set => _flow = value;
        }

        internal bool[][] BitMask {
            get => _bitmask;
            set => _bitmask = value;
        }
        
        internal void Save(string path) {
        }
    }
}
