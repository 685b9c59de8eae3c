/*
 * Color source storing an integer pair Source, default (0, 0), with Type preset to Lookup.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Fx.Colors;

public class LookupColor : ColorSource
{
    public ColorSourceType Type = ColorSourceType.Lookup;

    public Int2 Source { get; set; } = new Int2(0, 0);
}
