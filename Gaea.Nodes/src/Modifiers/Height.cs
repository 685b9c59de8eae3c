/*
 * Confines a modifier's result to a height band of the parent's input. A band weight comes from
 * the input, or for multichannel input from the nearest heightfield, and may be warped. With
 * Affect render intent the result is just multiplied by that weight; otherwise CombineStandard
 * blends base and result through it.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;
using Float2 = DalsaTec.Gaea.Engine.Fx.Float2;
using static DalsaTec.Gaea.Nodes.Modifiers.Utils;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    public class Height : Modifier
    {
        [Parameter(0.45f, 0.65f, 0f, 1f)] [Name("Height")] public Float2 Range { get; set; } = new Float2(0.45f, 0.65f);
        [Parameter(0.15f, 0.0001f, 1f)] public float Falloff { get; set; } = 0.15f;
        [Parameter(0f, 0f, 1f)]
        public float Distort { get; set; } = 0f;
        internal override Map Process(Map map)
        {
            var other = Parent.In?.Copy() ?? // need to .Copy() this as we adjust it's renderintent
                        Map.New(true, 1);
            // Only a heightfield parent supplies its input as the base; any other parent gets a
            // fresh single-channel map.
            var baseMap = Parent.IsHeightfield
                            ? Parent.In?.Copy() ?? Map.New(true,
                                1) // need to .Copy() this as we adjust it's renderintent
                            : Map.New(true,
                                1); // this just configures the map with as required with correct renderintent etc (as a fallback)
            // Multichannel input isn't read as heights: the nearest heightfield's map is used
            // instead, and null is passed if none is found.
            var range = Utils.AdjustHeight(
                other.NumberOfChannels > 1
                    ? FindNearestHeightfield()?.Map
                    : other, Range.X, Range.Y, Falloff);
            if (Distort > 0)
            {
                // Runs only for a positive Distort, which fills the same argument slot as Strength
                // in the Warp modifier; edges wrap here.
                range = range.FractalWarp(0.5f, Distort, true, 0, WarpNoiseType.Simplex, 0.5f, 213, 0.5f,
                    false, 1, IterativeWarpMode.Streaming, EdgeBehaviour.Wrap, Parent.Id);
            }

            // A null override counts as Terrain, so only an explicit Affect override, or an Affect
            // output, takes this branch.
            if (Parent.Out.RenderIntent == RenderIntent.Affect ||
                (Parent.RenderIntentOverride ?? RenderIntent.Terrain) == RenderIntent.Affect)
            {
                return map.Multiply(range);
            }

            return CombineStandard(baseMap, map, range);
        }
    }
}
