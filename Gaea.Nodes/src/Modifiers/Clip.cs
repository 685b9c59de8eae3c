using JetBrains.Annotations;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    /// <summary>
    /// A clip.
    /// </summary>
    public class Clip : Modifier
    {
        /// <summary>
        /// X and Y bound the clip. The default of 0..1 leaves values that already lie in the unit
        /// range as they are.
        /// </summary>
        private Float2 values = new(0, 1f);

        /// <summary>
        /// The clip's values.
        /// </summary>
        /// <value>The X and Y boundaries.</value>
        [Parameter(0, 1, 0, 1), Name("Clip")]
        public Float2 Value
        {
            get => values;
            set => values = value;
        }

        internal override Map? Process(Map map)
        {
            return map.Clip(Value.X, Value.Y);
        }
    }
}
