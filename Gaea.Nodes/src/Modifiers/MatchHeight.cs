/*
 * Remaps the result so its minimum and maximum match the parent input's, e.g. a result spanning
 * 0–2 onto an input spanning 0.2–0.6.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    public class MatchHeight : Modifier
    {
        public MatchHeight() : base()
        {
            HasUI = false;
        }
        internal override Map Process(Map map)
        {
            ((Map)Parent.In).MinMax(out var min, out var max);
            map.MinMax(out var min1, out var max1);
            return map.Remap(min1, max1, min, max);
        }
    }
}
