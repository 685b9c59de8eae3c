/*
 * Equalizes the map, then blends that result with a copy of the original according to
 * EqualizeAmount.
 */
using JetBrains.Annotations;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    /// <summary>
    /// An equalize.
    /// </summary>
    public class Equalize : Modifier
    {
        private float equalizeAmount = 1;

        [Parameter(1, 0, 1)]
        public float EqualizeAmount
        {
            get => equalizeAmount;
            set => equalizeAmount = value;
        }

        internal override Map? Process(Map map)
        {
            // At exactly 1 the blend is skipped. Other amounts go through Lerp, so 0 gives the
            // copied original and values in between mix the two maps.
            if (EqualizeAmount == 1)
            {
                return map.Equalize(100);
            }

            return Blends.Lerp(map.Copy(), map.Equalize(100), EqualizeAmount);
        }
    }
}
