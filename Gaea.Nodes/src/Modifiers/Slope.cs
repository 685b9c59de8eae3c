using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;
using static DalsaTec.Gaea.Nodes.Modifiers.Utils;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    public class Slope : Modifier
    {
        /// <summary>
        /// The slope range and the falloff are both in degrees, from 0 to 90.
        /// </summary>
        [Parameter(0f, 30f, 0f, 90f)]
        [Name("Slope")]
        public Float2 Range { get; set; } = new Float2(0, 30);
        [Parameter(15f, 0.0001f, 90f)] public float Falloff { get; set; } = 15;

        internal override Map Process(Map map)
        {
            var other = Parent.In?.Copy() ?? // need to .Copy() this as we adjust it's renderintent
                        (Parent.IsHeightfield
                            ? Parent.In ?? Map.New(true,
                                1) // need to .Copy() this as we adjust it's renderintent
                            : Map.New(true,
                                1)); // this just configures the map with as required with correct renderintent etc (as a fallback)
            // Multi-channel input has no single height, so the slope mask is taken from the
            // nearest heightfield.
            var range = Utils.AdjustSlope(
                other.NumberOfChannels > 1
                    ? FindNearestHeightfield()?.Map
                    : other, Range.X, Range.Y, Falloff);
            // For an Affect intent the slope mask scales the map directly instead of blending it
            // with the input.
            if (Parent.Out.RenderIntent == RenderIntent.Affect ||
                (Parent.RenderIntentOverride ?? RenderIntent.Terrain) == RenderIntent.Affect)
            {
                return map.Multiply(range);
            }

            return CombineStandard(other, map, range);
        }
    }
}
