/*
 * Roughens a map by passing each channel through Warps.FractalWarp Iterations times, so each pass
 * warps the previous pass's output. It starts from clones of the input's channel data, and the
 * seed for each warp is offset by channel and pass. The warped channels are rebuilt into one Map
 * and committed as a mask, and the per-channel maps are disposed after Commit.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes
{
    [NewAttribute(NewNodeType.New)]
    [FamilyAttribute("Structure")]
    [NameAttribute("Fuzz")]
    [ShortCodeAttribute("fz")]
    [ToolboxAttribute(NodeCategory.Drainage)]
    [ClassificationAttribute(Classification.UseCasePreferred)]
    public class Fuzz : Node
    {
        #region Public

        /// <summary>
        /// Number of warp passes, from 1 to 50. Each pass warps every channel once.
        /// </summary>
        private int _iterations = 1;
        [ParameterAttribute(1f, 1, 50)]
        public int Iterations
        {
            get { return _iterations; }
            set { _iterations = value; }
        }

        /// <summary>
        /// Mapped to 0.2 + 0.82 * Size, so 0 gives 0.2, the default 0.5 gives 0.61 and 1 gives
        /// 1.02.
        /// </summary>
        private float _size = 0.5f;
        [ParameterAttribute(0.5f, 0, 1)]
        public float Size
        {
            get { return _size; }
            set { _size = value; }
        }

        /// <summary>
        /// Mapped to 0.19 + 0.82 * Roughness, so 0 gives 0.19, the default 0.5 gives 0.6 and 1
        /// gives 1.01.
        /// </summary>
        private float _roughness = 0.5f;
        [ParameterAttribute(0.5f, 0, 1)]
        public float Roughness
        {
            get { return _roughness; }
            set { _roughness = value; }
        }

        private int _seed = Global.GetRandomSeed();
        [ParameterAttribute(Parameters.Seed)]
        public int Seed
        {
            get { return _seed; }
            set { _seed = value; }
        }

        #endregion

        public Fuzz()
        {
            Name = "Fuzz";
        }

        internal override void Build()
        {
            Map input = In;

            var maps = new Map[input.NumberOfChannels];
            for (var i = 0; i < input.NumberOfChannels; i++)
            {
                maps[i] = input[i].AsHeightMap();
            }
            
            // The seed per call is Seed + j + i, so channel 1 on pass 0 and channel 0 on pass 1
            // both use Seed + 1.
            for (var i = 0; i < Iterations; i++)
            {
                for (var j = 0; j < input.NumberOfChannels; j++)
                {
                    // Each call warps the channel's current map, which is released once the result
                    // replaces maps[j] for the next pass.
                    Map previous = maps[j];
                    maps[j] = Warps.FractalWarp(
                        previous,
                        1.4f,
                        0.2f + 0.82f * Size,
                        true,
                        0,
                        WarpNoiseType.Simplex,
                        0.5f,
                        1,
                        0.19f + 0.82f * Roughness,
                        false,
                        1,
                        IterativeWarpMode.Linear,
                        EdgeBehaviour.Wrap,
                        Seed + j + i);
                    previous.Dispose();
                }
            }

            RenderAsMask(true);
            // new Map(maps) combines the warped channels. Commit runs before the loop below
            // disposes those channel maps.
            Commit(new Map(maps), true, true);

            // cleanup
            foreach (var m in maps)
            {
                m.Dispose();
            }
        }

    }
}
