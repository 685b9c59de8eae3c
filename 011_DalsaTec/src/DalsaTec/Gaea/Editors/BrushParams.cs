// BrushParams: the painter's brush as the user set it (hardness, intensity, size, mode), handed to the Draw node.
using DalsaTec.Gaea.Nodes.Fx;

namespace DalsaTec.Gaea.Editors;

internal sealed class BrushParams
{
    internal float Hardness { get; init; }
    internal float Amount { get; init; }
    internal float Radius { get; init; }
    internal BrushMode Mode { get; init; }
}
