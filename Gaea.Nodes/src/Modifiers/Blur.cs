/*
 * Blurs the incoming map by Factor. The Parameter attribute lists 0.1, 0.0001 and 5, and its first
 * value matches the field's default of 0.1.
 */
using JetBrains.Annotations;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    /// <summary>
    /// A blur
    /// </summary>
    public class Blur : Modifier
    {
        private float factor = 0.1f;

        /// <summary>
        /// The blur's factor.
        /// </summary>
        /// <value>The factor.</value>
        [Parameter(0.1f, 0.0001f, 5f), Name("Blur"), Curve(2.5f)]
        public float Factor
        {
            get => factor;
            set => factor = value;
        }

        internal override Map Process(Map map)
        {
            // Factor goes straight to the engine blur without any rescaling.
            return map.Blur(Factor);
        }
    }
}
