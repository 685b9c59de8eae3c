/*
 * Declares painter value types: PaintSample bundles a cell position with its value, weight,
 * strength and falloff, and PaintRegion is a rectangle stored as two corner coordinates.
 */
using System.IO.MemoryMappedFiles;
using Gaea.Core;
using Gaea.Engine.Services;
using ImageMagick;
using NLog;

namespace Gaea.Engine.Core.Painter
{
    internal struct PaintSample
    {
        internal int X;

        internal int Y;

        internal float Value;

        internal float Weight;

        internal float Strength;

        internal float Falloff;

        internal PaintSample(int x, int y, float value, float weight, float strength, float falloff)
        {
            X = x;
            Y = y;
            Value = value;
            Weight = weight;
            Strength = strength;
            Falloff = falloff;
        }
    }

    internal class PaintRegion
    {
        internal PaintRegion()
        {
        }

        internal PaintRegion(Coord topLeft, Coord bottomRight)
        {
            TopLeft = topLeft;
            BottomRight = bottomRight;
        }

        /// <summary>
        /// w and h are stored as the bottom-right corner, not as sizes, so (10, 10, 50, 50) gives a
        /// Width and Height of 40.
        /// </summary>
        internal PaintRegion(int x, int y, int w, int h)
        {
            TopLeft = new Coord(x, y);
            BottomRight = new Coord(w, h);
        }

        internal Coord TopLeft { get; set; }

        internal Coord BottomRight { get; set; }

        /// <summary>
        /// Width and Height go negative when BottomRight lies left of or above TopLeft.
        /// </summary>
        internal int Width => BottomRight.X - TopLeft.X;

        internal int Height => BottomRight.Y - TopLeft.Y;

        /// <summary>
        /// Returns true as soon as any single edge of this region lies strictly between the other
        /// region's matching edges on that axis. Each axis is tested on its own, and edges equal to
        /// the other region's bounds do not count.
        /// </summary>
        internal bool Overlaps(PaintRegion other)
        {
            if (TopLeft.X > other.TopLeft.X && TopLeft.X < other.BottomRight.X)
            {
                return true;
            }
            if (BottomRight.X > other.TopLeft.X && BottomRight.X < other.BottomRight.X)
            {
                return true;
            }
            if (TopLeft.Y > other.TopLeft.Y && TopLeft.Y < other.BottomRight.Y)
            {
                return true;
            }
            if (BottomRight.Y > other.TopLeft.Y && BottomRight.Y < other.BottomRight.Y)
            {
                return true;
            }
            return false;
        }
    }
}
