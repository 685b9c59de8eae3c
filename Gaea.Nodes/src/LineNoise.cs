/*
 * Generates stripe noise: a single row of seeded random values is stretched over the whole map by
 * nearest-neighbour resizing, so each value becomes a band. The map is then blurred or processed
 * according to Style, rotated by Direction, and multiplied by the main input when connected.
 * BucketSize picks how many values the row holds, and Clamp caps those values and scales the
 * results.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;
using static DalsaTec.Gaea.Engine.Global;

namespace DalsaTec.Gaea.Nodes
{
    [ShortCode("ln")]
    [Toolbox(NodeCategory.Basic)]
    [Classification(Classification.TerrainTool)]
    [RequiresBaking]
    [Name("LineNoise")]
    [Family("Basic")]
    [Keywords(new []
    {
        "noise lines stripe"
    })]
    public class LineNoise : Node
    {
        private LineNoiseSize adx = LineNoiseSize.X1;
        private LineNoiseStyle ady;
        private float adz = 1;
        private int aea = 0;
        private int aeb = GetRandomSeed();

        public LineNoise()
        {
            Name = "Line Noise";
        }

        [Parameter(Parameters.Options, LineNoiseSize.X1, 0, 1)]
        public LineNoiseSize BucketSize
        {
            get { return adx; }
            set { adx = value; }
        }

        [Parameter(Parameters.Options, LineNoiseStyle.Sharp, 0, 1)]
        public LineNoiseStyle Style
        {
            get { return ady; }
            set { ady = value; }
        }

        [Parameter(1, .0001f, 1)]
        public float Clamp
        {
            get { return adz; }
            set { adz = value; }
        }

        [Parameter(0, 0, 360)]
        public int Direction
        {
            get { return aea; }
            set { aea = value; }
        }

        [Parameter(Parameters.Seed)]
        public int Seed
        {
            get { return aeb; }
            set { aeb = value; }
        }

        internal override void Build()
        {
            Map result;
            int height;
            // BucketSize sets the number of bands; unknown values fall back to 41, the same as X1.
            switch (BucketSize)
            {
                case LineNoiseSize.X1:
                    height = 41;
                    break;
                case LineNoiseSize.X2:
                    height = 23;
                    break;
                case LineNoiseSize.X3:
                    height = 59;
                    break;
                case LineNoiseSize.X4:
                    height = 77;
                    break;
                default:
                    height = 41;
                    break;
            }

            result = new Map(new Resolution(height, 1));
            var rand = new XorShift64Star(Seed);
            // Each cell gets a random value between 0 and Clamp from the seeded generator, so the
            // same Seed gives the same stripes.
            for (int x = 0; x < result.Resolution.X; x++)
            {
                result[x, 0] = rand.Next(0, Clamp);
            }
            // Stretching 41 cells over a 1024-wide map makes bands about 25 pixels wide, each
            // constant along the other axis.
            result = Transformer.Resize(result, context.Resolution, Transformer.ResizeMethod.NearestNeighbor);

            // A style outside these three leaves the resized row unblurred.
            switch (Style)
            {
                case LineNoiseStyle.Sharp:
                    result = result.BlurGaussianFast(2f.ToPixels());
                    break;
                case LineNoiseStyle.Circus:
                    result = result.BlurGaussianFast(2f.ToPixels()).TileableBlurFast();
                    // The noise seed is the generator's next draw after the row values, so it also
                    // follows from Seed.
                    result = result.TileableNoise(rand.Next());
                    result *= Clamp;
                    break;
                case LineNoiseStyle.Cyclone:
                    result = result.BlurGaussianFast(128f.ToPixels()).TileableBlurFast();
                    // Values are multiplied by 256 and then by Clamp, a combined factor of 128
                    // when Clamp is 0.5.
                    result *= 256;
                    result *= Clamp;
                    break;
            }



            // Rotation is skipped at zero degrees, leaving the bands in their resized orientation.
            if (Direction != 0)
            {
                result = Transformer.Rotate(result, Direction, false);
            }

            if (In.IsConnected)
            {
                result *= In.Primary;
            }
            Commit(result);
        }
    }
}
