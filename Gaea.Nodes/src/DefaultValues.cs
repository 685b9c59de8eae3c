/* Constants the nodes pass as attribute defaults and ranges. */
namespace DalsaTec.Gaea.Nodes;

public static class DefaultValues
{
    public const float Zero = 0f, One = 1f, Two = 2f, Three = 3f, Five = 5f, Ten = 10f, Half = 0.5f, NegOne = -1f;
    public const bool False = false;
}

/// <summary>
/// Curve exponents the nodes name; the other copies of Debris and Denoise give the same curves as 4 and 3.
/// </summary>
public static class CurveType
{
    public const float Intensity = 3f, Adjustment = 4f;
}
