namespace DalsaTec.Gaea.Engine.Processing._1D.Spline;

/// <summary>
/// Nearest is 0, so it is the default.
/// </summary>
public enum PolylineInterpolationMethod
{
    Nearest,
    Linear,
    Hermite,
    MonotoneCubic,
    // Names the nodes use for the cubic (Hermite) curve
    Cubic = Hermite,
    CatmullRom = Hermite,
}
