/*
 * Raises each map value to PowerMod and multiplies it by Scale, changing the map in place.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    public class Power : Modifier
    {
        [Parameter(1f, 0.1f, 20f)]
        [Name("Power")]
        public float PowerMod { get; set; } = 1f;
        [Parameter(1f, 0, 50)]
        public float Scale { get; set; } = 1f;

        internal override Map Process(Map map)
        {
            // Both settings are broadcast to Vector<float> once for the vectorized lambda;
            // PowerMod 2 and Scale 0.5 turn 0.6 into 0.18.
            var pow = new Vector<float>(PowerMod);
            var scale = new Vector<float>(Scale);
            map.Process(value => MathV.Pow(value, pow) * scale);
            return map;
        }

    }
}
