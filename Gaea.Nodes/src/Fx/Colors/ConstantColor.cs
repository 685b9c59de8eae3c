/*
 * Constant color source: Build makes a three-component map at the height map's resolution, passing
 * the color's R, G and B as its data, and ignores the previous map.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Fx.Colors;

public class ConstantColor : ColorSource
{
    public ColorSourceType Type;

    public Color Color { get; set; } = new Color(0f);

    public override Map Build(Map height, Map? previous)
    {
        var resolution = height.Resolution;
        var dataComponents = 3;
        var data = new float[3];
        data[0] = Color.R;
        data[1] = Color.G;
        data[2] = Color.B;
        var map = new Map(resolution, dataComponents, data);

        return map;
    }
}
