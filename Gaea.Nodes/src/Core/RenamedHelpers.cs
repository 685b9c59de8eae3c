/* The nodes' own helpers that some files call under their obfuscated names; each hands on to the plainly named one. */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes;

// Pixel sizes: an int as a resolution, half a value; a copy of an array.
internal static class __nbadf7074c44790bd13a94527
{
    // The int itself: a count where one is wanted, a resolution (through Resolution's implicit conversion) where that is.
    internal static int __n902674e8fbccfbccb2709864(this int size) => size;
    internal static float __n902674e8fbccfbccb2709864(this float value) => value;
    internal static float[] __n902674e8fbccfbccb2709864(this float[] data) => (float[])data.Clone();
    internal static float __nf9c262a034f920a469cc5346(this float value) => MapTools.Half(value);
}

// Map range operations (Glaciation.cs names them Clamp, GetMinMax, Remap, ModifyWidth, Save; RockGenerators.cs blurs with the two-value form).
internal static class __n1a2c3890809be7ac33e95ffc
{
    internal static Map __ncff557f06abf793b715fb7e7(this Map map) => MapTools.Clamp(map);
    internal static Map __ncff557f06abf793b715fb7e7(this Map map, float max) => MapTools.Clamp(map, max);
    internal static Map __ncff557f06abf793b715fb7e7(this Map map, float min, float max) => MapTools.Clamp(map, min, max);
    internal static void __ncff557f06abf793b715fb7e7(this Map map, out float min, out float max) => MapTools.GetMinMax(map, out min, out max);
    internal static Map __ncff557f06abf793b715fb7e7(this Map map, float min, float max, float newMin, float newMax) => MapTools.Remap(map, min, max, newMin, newMax);
    internal static Map __na3daba0235437da6e8c925c0(this Map map, float width) => MapTools2.ModifyWidth(map, width);
    internal static Map __na3daba0235437da6e8c925c0(this Map map, float radius, float passes) => MapTools.Blur(map, radius, passes);
    internal static Map __ncfbc42d17fe8f83b51a5c9b4(this Map map) => MapTools2.Save(map);
    internal static float[] __ncff557f06abf793b715fb7e7(this float[] data, float min, float max) => DalsaTec.Gaea.Engine.Adjustments.ClampFlatArray(data, min, max);
}

// The directional slope mask (Glaciation.cs names it PolynomialMask / PolynomialGradient / Result).
internal sealed class __nc55d9260207bf2000c506181(Resolution resolution) : PolynomialMask(resolution)
{
    internal void __nd6afa3aa8672972094608841(Map map, int degree, int radius, float strength, float angle) => PolynomialGradient(map, degree, radius, strength, angle);
    internal Map __nf6823f734d80bd05bb9d2b1f => Result;
}

internal static class __n504534c7c4a83f3e22b2b4d5
{
    internal static float __nc1c36de89c6af2480c2beeba(this float t, float a, float b) => MapTools.Remap(t, a, b);
}

internal static class __nd82b54c24d40aa09bdf5c4a5
{
    internal static Map __n017d47e073d259a479e3b242(this float[] data) => MapTools.FromFloat(data);
    internal static Map __n017d47e073d259a479e3b242(this bool clear) => MapFactory.CreateEmpty(clear);
}

// Box blurs of a flat square array (RockGenerators.cs and NoiseFields.cs smooth with them): the engine's fractional-radius blur.
internal sealed class __n1721288e032b9ad7100122a4
{
    internal float[] __nc27bc89ffe5c8eab648145b2(float[] data, int resolution, float radius, int passes) => new DalsaTec.Gaea.Engine.Processing.BGBlur().Blur(data, resolution, radius, passes);
}

internal sealed class __n664ff020c76f10924911311a
{
    internal float[] __nffcb85cda641ddaab771c744(float[] data, int resolution, float radius, int passes) => new DalsaTec.Gaea.Engine.Processing.BGBlur().Blur(data, resolution, radius, passes);
}

// Progress and status lines of long simulations.
internal static class __nf9c78c741e930feb7c47ced6
{
    internal static void __n863ad881ffa776af148535f6(float progress) => Serilog.Log.Verbose("Progress {Progress:P0}", progress);
    internal static void __n863ad881ffa776af148535f6(string status) => Serilog.Log.Debug(status);
    internal static void __na6be674eff967b2d54b0ed19(string status) => Serilog.Log.Debug(status);
    internal static void __n6b28732685055f7ed2b0a0d3(string status) => Serilog.Log.Debug(status);
}

// The soft start and end of a brush stroke.
internal static class StrokeEasing
{
    internal static float Ease(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    internal static System.Numerics.Vector<float> Ease(System.Numerics.Vector<float> t)
    {
        t = System.Numerics.Vector.Min(System.Numerics.Vector.Max(t, System.Numerics.Vector<float>.Zero), System.Numerics.Vector<float>.One);
        return t * t * (new System.Numerics.Vector<float>(3f) - new System.Numerics.Vector<float>(2f) * t);
    }
}
