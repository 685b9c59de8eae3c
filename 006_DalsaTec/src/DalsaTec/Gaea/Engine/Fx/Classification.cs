namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Generator is pinned to 0, and the rest follow in order.
/// </summary>
public enum Classification
{
    Generator = 0,
    Processor,
    Mask,
    Colorizer,
    Complex,
    Export
}
