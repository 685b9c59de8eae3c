/*
 * Blends the owning node's input map with the map handed to this modifier, using the engine's
 * Difference blend; it has no UI.
 */
using JetBrains.Annotations;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers;

/// <summary>
/// A difference.
/// </summary>
public class Difference : Modifier
{
    public Difference()
    {
        HasUI = false;
    }

    internal override Map? Process(Map map)
    {
        // The second operand comes from Parent's In port rather than from the map argument.
        var parentInput = Parent.In.GetMap();
        
        var result = Blends.Difference(parentInput, map);
        return result;
    }
}
