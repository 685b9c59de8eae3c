// DoubleUtil: comparisons of layout sizes that treat values within a relative epsilon as equal (QTickBar).
namespace DalsaTec.Gaea.Controls;

internal static class DoubleUtil
{
    private static bool AreClose(double a, double b)
    {
        if (a == b) return true;
        double eps = (Math.Abs(a) + Math.Abs(b) + 10.0) * 2.2204460492503131e-16;
        return Math.Abs(a - b) < eps;
    }

    internal static bool GreaterThanOrClose(double a, double b) => a > b || AreClose(a, b);

    internal static bool LessThanOrClose(double a, double b) => a < b || AreClose(a, b);
}
