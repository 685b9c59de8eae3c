/*
 * Combines the parent's input and the result with Utils.Min when the input is connected, else
 * passes the result through.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    public class Min : Modifier
    {
        public Min() : base()
        {
            HasUI = false;
            Order = 1;
        }
        internal override Map Process(Map map)
        {
            return Parent.In.IsConnected ? Utils.Min(Parent.In, map) : map;
        }
    }
}
