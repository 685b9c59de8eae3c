/*
 * Linearly remaps the result from 0–1 onto Value.X–Value.Y, e.g. Value (0.2, 0.8) sends 1 to 0.8.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    public class Multiplier : Modifier
    {
        [Name("Height Remap")]
        [Parameter(0f, 1f, 0f, 4f)]
        public Float2 Value { get; set; } = new Float2(0, 1);

        internal override Map Process(Map map)
        {
            // A Value equal to new Float2() skips the remap and returns the map as is.
            if (Value != new Float2())
            {
                map = map.Remap(0, 1, Value.X, Value.Y);
            }
            return map;
        }
    }
}
