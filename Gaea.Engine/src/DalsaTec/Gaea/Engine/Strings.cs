namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Names the expression evaluator registers (the same names Calc registers).
/// </summary>
internal static class Strings
{
    internal const string Function3 = "elevFromM";
    internal const string Function4 = "elevFromKm";
    internal const string Function5 = "elevFromMi";
    internal const string TerrainResolution = "Size";
    internal const string PixelWidth = "Pixel";
}
