// ColorSorting: the in-place colour orderings of the gradient editors (hue, saturation, lightness, luminance, RGB).
using System.Windows.Media;

namespace DalsaTec.Gaea;

internal static class ColorSorting
{
    internal static void SortByHue(List<Color> colors) => colors.Sort((a, b) => Hsl(a).h.CompareTo(Hsl(b).h));
    internal static void SortBySaturation(List<Color> colors) => colors.Sort((a, b) => Hsl(a).s.CompareTo(Hsl(b).s));
    internal static void SortByLightness(List<Color> colors) => colors.Sort((a, b) => Hsl(a).l.CompareTo(Hsl(b).l));
    internal static void SortByLuminance(List<Color> colors) => colors.Sort((a, b) => Luminance(a).CompareTo(Luminance(b)));
    internal static void SortByRgb(List<Color> colors) => colors.Sort((a, b) => ((a.R << 16) | (a.G << 8) | a.B).CompareTo((b.R << 16) | (b.G << 8) | b.B));

    private static double Luminance(Color c) => 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B;

    private static (double h, double s, double l) Hsl(Color c)
    {
        double r = c.R / 255d, g = c.G / 255d, b = c.B / 255d;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min, l = (max + min) / 2;
        if (d == 0) return (0, 0, l);
        double s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        double h = max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
        return (h * 60, s, l);
    }
}
