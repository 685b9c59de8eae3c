/*
 * Color source holding a list of position and color pairs, with its own Type field preset to CLUT;
 * Build is inherited.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Fx.Colors;

public class CLUTColor : ColorSource
{
    public ColorSourceType Type = ColorSourceType.CLUT;

    public List<Tuple<float, Color>> Colors { get; set; } = new List<Tuple<float, Color>>();
}
