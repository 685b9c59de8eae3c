/*
 * Inverts the incoming map in place and returns that same instance; it has no parameters and turns
 * its UI off.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    public class Invert : Modifier
    {
        public Invert()  : base()
        {
            HasUI = false;
        }
        internal override Map Process(Map map)
        {
            map.Invert();
            return map;
        }
    }
}
