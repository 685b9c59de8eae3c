using JetBrains.Annotations;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    /// <summary>
    /// A clamp.
    /// </summary>
    public class Clamp : Modifier
    {
        /// <summary>
        /// X is the lower bound and Y is the upper bound. The default of 0..1 clamps to the unit
        /// range.
        /// </summary>
        private Float2 values = new(0, 1f);

        /// <summary>
        /// The clamp's value.
        /// </summary>
        /// <value>The X and Y boundaries.</value>
        [Parameter(0, 1, 0, 1), Name("Clamp")]
        public Float2 Value
        {
            get => values;
            set => values = value;
        }

        internal override Map? Process(Map map)
        {
            return map.Clamp(Value.X, Value.Y);
        }
    }
}
