/*
 * Blurs the result, then applies Shape(1) to the blurred map; it has no parameters and no UI.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    public class Strong : Modifier
    {
        public Strong() : base()
        {
            HasUI = false;
        }
        internal override Map Process(Map map)
        {
            return map.Blur().Shape(1);
        }
    }
}
