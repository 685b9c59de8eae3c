/*
 * Base color source carrying settings shared by every kind: input, a clipping range defaulting to
 * 0 to 1, bias, reverse and modifiers.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Fx.Colors;

public class ColorSource : IPropable
{
    public ColorSourceType Type;

    public ProcessInput ProcessInput { get; set; }

    public Float2 Clipping { get; set; } = new Float2(0.0f, 1f);

    public float Bias { get; set; }

    public bool Reverse { get; set; }

    public List<Modifier> Modifiers { get; set; }

    /// <summary>
    /// Returns null; of the subclasses shown, only ConstantColor overrides it.
    /// </summary>
    public virtual Map? Build(Map height, Map? previous)
    {
        return null;
    }
}
