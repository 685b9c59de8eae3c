/*
 * Warps each channel of the map on its own with a fractal simplex warp set by Size and Strength,
 * then joins the warped channels into a new map.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    public class Warp : Modifier
    {
        [Parameter(0.5f, 0f, 1f)]
        [Name("Warp Size")]
        public float Size { get; set; } = 0.5f;
        [Parameter(0.5f, 0, 1)] public float Strength { get; set; } = 0.5f;

        internal override Map Process(Map map)
        {
            var maps = new Map[map.NumberOfChannels];
            for (var i = 0; i < map.NumberOfChannels; i++)
            {
                // Each channel's data becomes a map of its own so the warp sees one channel at a
                // time; edges clamp here, unlike the wrapping warp in Height.
                maps[i] = map[i].Data.ToMap().FractalWarp(
                    Size, Strength, true, 0f, WarpNoiseType.Simplex, 0.5f, 213, 0.5f,
                    false, 1, IterativeWarpMode.Streaming, EdgeBehaviour.Clamp, Parent.Id
                );
            }

            return new Map(maps);
        }
    }
}
