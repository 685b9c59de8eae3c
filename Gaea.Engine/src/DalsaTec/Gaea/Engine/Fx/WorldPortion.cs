/*
 * Places a square portion of the world on the bucket grid and converts it to pixel and normalized
 * coordinates. Position counts buckets, X and Y scale it by the bucket resolution into pixels, and
 * TopLeft, BottomRight and WidthScalar divide pixels by the world resolution, so a portion inside
 * the world maps into 0 to 1; each of these reads the current build definition on every access.
 */
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Utilities;
using System;
using System.Numerics;
using System.Text.Json.Serialization;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// Anything that encapsulates a portion of the world (like buckets and macros)
    /// </summary>
    public class WorldPortion
    {
        // User-defined name for the region or bucket
        public string Name { get; set; }

        // Bucket Position
        public Int2 Position { get; set; }
        /// <summary>
        /// Packs the corners as left, top, right, bottom.
        /// </summary>
        public Float4 Bounds {
            get
            {
                var tl = TopLeft;
                var br = BottomRight;
                return new Float4(tl.X, tl.Y, br.X, br.Y);
            }
        }
        public Vector2 TopLeft {
            get
            {
                var worldWidth = WorldWidth;
                if (worldWidth <= 0)
                {
                    throw new InvalidOperationException("World width must be greater than 1.");
                }

                return new Vector2(
                    (float)X / worldWidth,
                    (float)Y / worldWidth);
            }
        }
        /// <summary>
        /// The single Width is added on both axes, so the portion is always square. With Position
        /// (1, 2), bucket resolution 1024, world resolution 4096 and Width 1024, TopLeft is (0.25,
        /// 0.5) and BottomRight is (0.5, 0.75).
        /// </summary>
        public Vector2 BottomRight {
            get
            {
                var worldWidth = WorldWidth;
                if (worldWidth <= 0)
                {
                    throw new InvalidOperationException("World width must be greater than 1.");
                }

                return new Vector2(
                    (float)X / worldWidth + ((float)Width / worldWidth),
                    (float)Y / worldWidth + ((float)Width / worldWidth));
            }
        }
        public bool IsEnabled { get; set; }
        public int Width { get; set; }
        public float WidthScalar {
            get
            {
                var worldWidth = WorldWidth;
                if (worldWidth <= 0)
                {
                    throw new InvalidOperationException("World width must be greater than 1.");
                }

                return (float)Width / worldWidth;
            }
        }
        public int WorldWidth => ProjectSession.CurrentBuildDefinition.Tiles.WorldResolution;
        public int X => Position.X * ProjectSession.CurrentBuildDefinition.Sizing.BucketResolution;
        public int Y => Position.Y * ProjectSession.CurrentBuildDefinition.Sizing.BucketResolution;
    }
}
