/*
 * Provides static noise and cell-pattern functions that return a single value or a float array;
 * each method passes its arguments unchanged to its own static helper. The public layers are
 * Generate and Evaluate, two wrappers that take an origin, a noise type and a thread count, and
 * cellular generators. The cellular generators take parameters that include falloff, strength,
 * contrast, bias and inversion. Private members cover hashing, cell points, nearest-point searches
 * and scalar easing.
 */
using System.Numerics;
using System.Runtime.ExceptionServices;
using Gaea.Engine.Core.Types;

namespace Gaea.Engine;

public static class NoiseGenerator
{
    /// <summary>
    /// Linear is 0 and Smooth is 1, by declaration order.
    /// </summary>
    public enum FalloffMode
    {
        Linear,
        Smooth
    }

    /// <summary>
    /// Distance is 0, SecondDistance 1 and Difference 2, by declaration order.
    /// </summary>
    public enum CellMode
    {
        Distance,
        SecondDistance,
        Difference
    }

    /// <summary>
    /// target is optional and defaults to null; seed defaults to 0.
    /// </summary>
    public static float[] Generate(int size, float scale, float offsetX, float offsetY, float persistence, int seed = 0, float[] target = null)
    {
        return RUZ.C(size, scale, offsetX, offsetY, persistence, seed, target);
    }

    /// <summary>
    /// points and pointCount default to null and 0, and jitter to 1, so a call may omit the point
    /// list entirely.
    /// </summary>
    public static float Evaluate(float x, float y, float scale, float offsetX, float offsetY, int seed = 0, Vector2[] points = null, int pointCount = 0, float jitter = 1f)
    {
        return CUZ.C(x, y, scale, offsetX, offsetY, seed, points, pointCount, jitter);
    }

    /// <summary>
    /// amplitude is passed by reference, so any value the helper stores in it is visible to the
    /// caller after return.
    /// </summary>
    private static float EvaluateLayer(float x, float y, float scale, float offsetX, float offsetY, ref float amplitude)
    {
        return SUZ.C(x, y, scale, offsetX, offsetY, ref amplitude);
    }

    private static int HashToX(uint hash)
    {
        return EUZ.C(hash);
    }

    private static int HashToY(uint hash)
    {
        return AUZ.C(hash);
    }

    private static uint Hash(int x, int y)
    {
        return TUZ.C(x, y);
    }

    private static uint Scramble(uint hash)
    {
        return ZUZ.C(hash);
    }

    /// <summary>
    /// Here jitter is a float array, whereas Evaluate and the cellular generators take a single
    /// float.
    /// </summary>
    private static Vector2 GetCellPoint(int x, int y, float[] jitter, int seed)
    {
        return MUZ.C(x, y, jitter, seed);
    }

    private static Vector2[] BuildCellPoints(float[] jitter, int seed)
    {
        return PUZ.C(jitter, seed);
    }

    private static Vector2 FindNearest(Vector2[] points, int count, float x, float y)
    {
        return VUZ.C(points, count, x, y);
    }

    private static Vector2 FindSecondNearest(Vector2[] points, int count, float x, float y)
    {
        return IUZ.C(points, count, x, y);
    }

    /// <summary>
    /// On .NET Framework this attribute lets catch blocks in the method observe corrupted-state
    /// exceptions such as access violations; .NET Core and later ignore it. Offsets are ints here,
    /// unlike the float offsets of Generate, and threadCount has no default.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    public static float[] GenerateFastNoise(Vector2D origin, FKE noiseType, float frequency, int octaves, int size, float lacunarity, float gain, int seed, int threadCount, int offsetX = 0, int offsetY = 0, float scaleX = 1f, float scaleY = 1f)
    {
        return QUZ.C(origin, noiseType, frequency, octaves, size, lacunarity, gain, seed, threadCount, offsetX, offsetY, scaleX, scaleY);
    }

    /// <summary>
    /// Takes the same origin, offset, scale and thread parameters as GenerateFastNoise, plus
    /// returnType as a plain int and jitter defaulting to 0.45.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    public static float[] GenerateCellularFastNoise(Vector2D origin, float frequency, int octaves, int size, int seed, float lacunarity, float gain, int returnType, int threadCount, int offsetX = 0, int offsetY = 0, float scaleX = 1f, float scaleY = 1f, float jitter = 0.45f)
    {
        return DUZ.C(origin, frequency, octaves, size, seed, lacunarity, gain, returnType, threadCount, offsetX, offsetY, scaleX, scaleY, jitter);
    }

    public static float[] GenerateCellular(int size, int seed, float scale, float jitter, FalloffMode falloff, float offsetX, float offsetY, float strength, float contrast, float bias, bool invert, int threadCount = 0)
    {
        return GUZ.C(size, seed, scale, jitter, falloff, offsetX, offsetY, strength, contrast, bias, invert, threadCount);
    }

    /// <summary>
    /// GenerateCells and GenerateCellsWarped take identical parameter lists, warp settings
    /// included, and differ only in the helper they call; threadCount defaults to 0.
    /// </summary>
    public static float[] GenerateCells(int size, CellMode mode, int seed, float scale, float jitter, float offsetX, float offsetY, FalloffMode falloff, float strength, float contrast, float bias, float warpScale, float warpStrength, bool invert, int octaves, float lacunarity, float gain, float rotation, float minimum, float maximum, int threadCount = 0)
    {
        return YUZ.C(size, mode, seed, scale, jitter, offsetX, offsetY, falloff, strength, contrast, bias, warpScale, warpStrength, invert, octaves, lacunarity, gain, rotation, minimum, maximum, threadCount);
    }

    public static float[] GenerateCellsWarped(int size, CellMode mode, int seed, float scale, float jitter, float offsetX, float offsetY, FalloffMode falloff, float strength, float contrast, float bias, float warpScale, float warpStrength, bool invert, int octaves, float lacunarity, float gain, float rotation, float minimum, float maximum, int threadCount = 0)
    {
        return XUZ.C(size, mode, seed, scale, jitter, offsetX, offsetY, falloff, strength, contrast, bias, warpScale, warpStrength, invert, octaves, lacunarity, gain, rotation, minimum, maximum, threadCount);
    }

    private static float Fade(float value)
    {
        return HUZ.C(value);
    }

    private static float Ease(float value)
    {
        return KUZ.C(value);
    }

    private static float Blend(float first, float second)
    {
        return UUZ.C(first, second);
    }

    private static float SmoothMin(float first, float second)
    {
        return OUZ.C(first, second);
    }

    private static float SmoothMax(float first, float second)
    {
        return FUZ.C(first, second);
    }

    private static float Saturate(float value)
    {
        return NUZ.C(value);
    }

    private static float Sharpen(float value)
    {
        return BUZ.C(value);
    }

    /// <summary>
    /// Parameterless, so the returned table cannot depend on a seed passed by the caller.
    /// </summary>
    public static float[] CreateGradientTable()
    {
        return WUZ.C();
    }

    /// <summary>
    /// Also parameterless, with the same consequence for the permutation table.
    /// </summary>
    public static float[] CreatePermutationTable()
    {
        return LUZ.C();
    }
}
