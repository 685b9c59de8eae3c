/*
 * Static pattern generators that return float arrays and pass their arguments to static helpers.
 * The two Generate overloads differ only in taking offsets. GenerateShape adds a falloff and a
 * ShapeMode that defaults to Linear.
 */
using System.Numerics;

namespace Gaea.Engine;

public static class PatternGenerator
{
    /// <summary>
    /// Linear is 0, Smooth 1 and Sharp 2, by declaration order.
    /// </summary>
    public enum ShapeMode
    {
        Linear,
        Smooth,
        Sharp
    }

    public static float[] Generate(int size, float scale)
    {
        return JUZ.C(size, scale);
    }

    public static float[] Generate(int size, float scale, float offsetX, float offsetY)
    {
        return ROZ.C(size, scale, offsetX, offsetY);
    }

    public static float[] GenerateShape(int size, float scale, float offsetX, float offsetY, float falloff, ShapeMode mode = ShapeMode.Linear)
    {
        return COZ.C(size, scale, offsetX, offsetY, falloff, mode);
    }
}
