/*
 * Passes the result through Map.Shape with the Shape setting, which ranges from −1 to 1 and
 * defaults to 0.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    internal class Shaper : Modifier
    {
        [Parameter(0f, -1f, 1f)]
        [Name("Shaper")]
        public float Shape { get; set; } = 0;

        internal override Map Process(Map map)
        {
            return map.Shape(Shape);
        }
    }
}
