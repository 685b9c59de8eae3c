/*
 * Color source storing two colors, ColorA defaulting to Color(0f) and ColorB to Color(1f), with
 * Type preset to Gradient.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Fx.Colors;

public class GradientColor : ColorSource
{
    public ColorSourceType Type = ColorSourceType.Gradient;

    public Color ColorA { get; set; } = new Color(0f);

    public Color ColorB { get; set; } = new Color(1f);
}
