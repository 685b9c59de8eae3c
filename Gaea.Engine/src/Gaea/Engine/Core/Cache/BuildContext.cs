/*
 * Carries the target grid size, cache level and soft-update flag for a build, and derives buffer
 * lengths from the size.
 */
using Gaea.Engine.Core.Types;

namespace Gaea.Engine.Core.Cache
{
    /// <summary>
    /// As a struct it is copied on assignment and when passed by value, so setting a property on a
    /// copy leaves the caller's context unchanged.
    /// </summary>
    public struct BuildContext
    {
        private bool softUpdate;

        private Vector2D size;

        private CacheLevel level;

        public BuildContext(Vector2D size, CacheLevel level = CacheLevel.Preview, bool softUpdate = false)
        {
            this.size = size;
            this.level = level;
            this.softUpdate = softUpdate;
        }

        public bool SoftUpdate
        {
            get
            {
                return softUpdate;
            }
            set
            {
                softUpdate = value;
            }
        }

        public Vector2D Size
        {
            get
            {
                return size;
            }
            set
            {
                size = value;
            }
        }

        public CacheLevel Level
        {
            get
            {
                return level;
            }
            set
            {
                level = value;
            }
        }

        public int ArraySize
        {
            get
            {
                // One element per cell, so a 1024×1024 size gives 1,048,576.
                return Size.X * Size.Y;
            }
        }

        public int ArraySizeRGB
        {
            get
            {
                // Three values per cell, so a 1024×1024 size gives 3,145,728.
                return Size.X * Size.Y * 3;
            }
        }
    }
}
