/*
 * Applies the engine's Autolevel operation to the incoming map, as a modifier with no UI.
 */
using JetBrains.Annotations;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers;

public class Autolevel : Modifier
{
    public Autolevel()
    {
        HasUI = false;
    }

    internal override Map Process(Map map)
    {
        return map.Autolevel();
    }
}
