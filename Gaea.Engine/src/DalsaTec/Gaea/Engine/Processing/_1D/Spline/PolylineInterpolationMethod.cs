/*
 * Interpolation between polyline points, from Nearest at 0 through MonotoneCubic at 3.
 */
namespace DalsaTec.Gaea.Engine.Processing._1D.Spline;

public enum PolylineInterpolationMethod
{
    Nearest,
    Linear,
    Hermite,
    MonotoneCubic,
}
