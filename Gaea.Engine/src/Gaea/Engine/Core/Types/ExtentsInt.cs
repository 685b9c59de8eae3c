namespace Gaea.Engine.Core.Types
{
    /// <summary>
    /// Extents
    /// </summary>
    internal class ExtentsInt
    {
        /// <summary>
        /// Holds corner points, not sizes. Width and Height are computed from them.
        /// </summary>
        private KeyTwo topLeft;
        private KeyTwo bottomRight;

        /// <summary>
        /// Both corners are null here, so Width, Height and Intersect fail until the corners are
        /// assigned.
        /// </summary>
        internal ExtentsInt() { }

        internal ExtentsInt(KeyTwo tl, KeyTwo br)
        {
            topLeft = tl;
            bottomRight = br;
        }

        internal ExtentsInt(int minw, int minh, int maxw, int maxh)
        {
            topLeft = new KeyTwo(minw, minh);
            bottomRight = new KeyTwo(maxw, maxh);
        }

        /// <summary>
        /// Top left point
        /// </summary>
        internal KeyTwo TopLeft { get => topLeft; set => topLeft = value; }

        /// <summary>
        /// Bottom right point
        /// </summary>
        internal KeyTwo BottomRight { get => bottomRight; set => bottomRight = value; }

        /// <summary>
        /// Width of the extents
        /// </summary>
        internal int Width => bottomRight.X - topLeft.X;

        /// <summary>
        /// Height of the extents;
        /// </summary>
        internal int Height => bottomRight.Y - topLeft.Y;

        /// <summary>
        /// Determines whether these extents overlap the given extents.
        /// </summary>
        /// <param name="bounds">The extents</param>
        /// <returns>True if they overlap</returns>
        internal bool Intersect(ExtentsInt bounds)
        {
            // Are the bounds sharing a block of space?
            return ((BottomRight.X >= bounds.TopLeft.X) && (TopLeft.X <= bounds.BottomRight.X)
                    && (BottomRight.Y >= bounds.TopLeft.Y) && (TopLeft.Y <= bounds.BottomRight.Y));
        }
    }
}
