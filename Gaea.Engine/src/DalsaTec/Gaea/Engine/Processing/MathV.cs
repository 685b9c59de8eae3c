/*
 * Vectorized float approximations of trigonometric, exponential and logarithmic functions, plus
 * thin wrappers over System.Numerics.Vector. Exp and Exp2 split the argument into an integer and a
 * remainder, run a polynomial on the remainder and scale the result by a power of two built
 * directly in the float exponent bits. Log2 goes the other way, reading the exponent and mantissa
 * bits. Pow combines Log2 and Exp2, and Sin and Cos share one odd polynomial. MultiplyAddEstimate
 * may or may not fuse the multiply and add, so results can differ slightly between hardware.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea.Engine.Processing;

public static class MathV
{
    /// <summary>
    /// Clears the sign bit, so masked values are the bit patterns of absolute values.
    /// </summary>
    private static readonly Vector<uint> AbsMask = new(0x7FFFFFFF);
    private static readonly Vector<float> C3 = new(0.08746284f);
    private static readonly Vector<float> C5 = new(0.060948015f);
    private static readonly Vector<float> C7 = new(0.04290863f);
    private static readonly Vector<float> C9 = new(0.01548109f);
    private static readonly Vector<float> One = new(1f);
    private static readonly Vector<float> Point5 = new(0.5f);
    private static readonly Vector<float> SinTaylor4 = new(0.008332824f);
    private static readonly Vector<float> SinTaylor6 = new(-0.00019587842f);
    private static readonly Vector<float> MaxLog2Arg = new(88.376260f);
    private static readonly Vector<float> MinLog2Arg = new(-88.376260f);
    private static readonly Vector<float> V1 = new(1.44269504f);
    private static readonly Vector<float> Vn2 = new(0.693147181f);
    private static readonly Vector<float> ExpC7 = new(0.0002f);
    private static readonly Vector<float> ExpC6 = new(0.0012f);
    private static readonly Vector<float> ExpC5 = new(0.0083f);
    private static readonly Vector<float> ExpC4 = new(0.041666668f);
    private static readonly Vector<float> ExpC3 = new(0.16666667f);
    private static readonly Vector<float> LogP6 = new(-3.402243f);
    private static readonly Vector<float> LogP5 = new(24.146614f);
    private static readonly Vector<float> LogP4 = new(-75.71189f);
    private static readonly Vector<float> LogP3 = new(136.90053f);
    private static readonly Vector<float> LogP2 = new(-156.17915f);
    private static readonly Vector<float> LogP1 = new(3.112795f);
    private static readonly Vector<int> ConvBias = new(127);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Atan2(Vector<float> y, Vector<float> x)
    {
        var absMask = AbsMask;

        var xMask = ~absMask & Vector.AsVectorUInt32(x);
        var yMask = ~absMask & Vector.AsVectorUInt32(y);

        var a = Vector.ConvertToSingle(Vector.ShiftRightLogical(~xMask & yMask, 29) | Vector.ShiftRightLogical(xMask, 30));
        var b = Vector.Abs(x * y) * 0.273f;
        
        // mN = y² + b and mD = x² + y² + 2b with b ≥ 0, so div lies in [0, 1] for finite inputs.
        var mN = Vector.MultiplyAddEstimate(y, y, b);
        var mD = Vector.MultiplyAddEstimate(x, x, b + mN);
        var div = mN / mD;

        var iM = xMask ^ yMask | Vector.AsVectorUInt32(div);
        var af = 0.15915631f * (a + Vector.AsVectorSingle(iM));

        // Where both inputs are zero of either sign, their bitwise OR is ±0, which compares equal
        // to zero. Those lanes return 0 instead of the 0/0 that div holds.
        return Vector.ConditionalSelect(Vector.Equals(x | y, Vector<float>.Zero), Vector<float>.Zero, af);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<float> EvaluateSinPoly(Vector<float> a)
    {
        // Horner evaluation in a², multiplied by (a² - 1)·a. The result is odd in a and exactly 0
        // at a = -1, 0 and 1.
        var iN = a * a;
        var pD = SinTaylor6;

        pD = Vector.MultiplyAddEstimate(pD, iN, SinTaylor4);
        pD = Vector.MultiplyAddEstimate(pD, iN, C9);
        pD = Vector.MultiplyAddEstimate(pD, iN, C7);
        pD = Vector.MultiplyAddEstimate(pD, iN, C5);
        pD = Vector.MultiplyAddEstimate(pD, iN, C3);
        
        return (iN - One) * pD * a;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Sin(Vector<float> x)
    {
        x *= 1f / MathF.PI;
        
        x = Vector.MultiplyAddEstimate(Vector.Round(x * 0.5f), new Vector<float>(-2f), x);

        return EvaluateSinPoly(x);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Cos(Vector<float> x)
    {
        x *= 1f / MathF.PI;
        
        // Same path as Sin, with Point5 added to the argument in the reduction step.
        x = Vector.MultiplyAddEstimate(Vector.Round((x + Point5) * 0.5f), new Vector<float>(-2f), x + Point5);

        return EvaluateSinPoly(x);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<float> EvaluateExpPoly(Vector<float> a, Vector<float> rnd)
    {
        var iN = a * a;
        // Computes 1 + a + a²·(0.5 + a·(ExpC3 + …)) by Horner's rule.
        var pD = Vector.MultiplyAddEstimate(Vector.MultiplyAddEstimate(Vector.MultiplyAddEstimate(Vector.MultiplyAddEstimate(Vector.MultiplyAddEstimate(Vector.MultiplyAddEstimate(ExpC7, a, ExpC6), a, ExpC5), a, ExpC4), a, ExpC3), a, Point5), iN, a + One);
        // Builds 2^rnd by adding the exponent bias 127 and shifting into the IEEE 754 exponent
        // field. For rnd = 3, 130 << 23 is the bit pattern of 8.0f.
        var aVec = Vector.ConvertToInt32(rnd);
        aVec += ConvBias;
        aVec <<= 23;
        var outVec = Vector.AsVectorSingle(aVec);

        return pD * outVec;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Exp(Vector<float> x)
    {
        x = Clamp(x, MinLog2Arg, MaxLog2Arg);

        // floor(value + 0.5) rounds the scaled argument to the nearest integer. Subtracting
        // rnd·Vn2 leaves a small remainder for the polynomial.
        var rnd = Floor(Vector.MultiplyAddEstimate(x, V1, Point5));
        x = Vector.MultiplyAddEstimate(rnd, -Vn2, x);

        return EvaluateExpPoly(x, rnd);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Exp2(Vector<float> x)
    {
        // The ±126 clamp keeps rnd + 127 within 1..253, a normal exponent, so the bit construction
        // never touches the sign bit or the zero range.
        x = Clamp(x, new Vector<float>(-126f), new Vector<float>(126f));

        var rnd = Floor(x + Point5);
        x = (x - rnd) * Vn2;

        return EvaluateExpPoly(x, rnd);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<float> EvaluateLogPoly(Vector<float> a)
    {
        return Vector.MultiplyAddEstimate(
            Vector.MultiplyAddEstimate(
                Vector.MultiplyAddEstimate(
                    Vector.MultiplyAddEstimate(
                        Vector.MultiplyAddEstimate(LogP6, a, LogP5),
                        a, LogP4),
                    a, LogP3),
                a, LogP2),
            a, LogP1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Log2(Vector<float> x)
    {
        var m1Vec = new Vector<int>(0x7f800000);
        var m2Vec = new Vector<int>(0x3FFFFFFF);
        var iVec = Vector.AsVectorInt32(x);

        // xi is the unbiased exponent, which is the integer part of the result for positive normal
        // inputs.
        var xi = Vector.ConvertToSingle((Vector.BitwiseAnd(iVec, m1Vec) >>> 23) - new Vector<int>(127));
        // The mask keeps the mantissa, and ORing in the bits of 1 sets the exponent of 1, so xm
        // lies in [1, 2).
        var xm = Vector.BitwiseOr(Vector.AsVectorSingle(Vector.BitwiseAnd(iVec, m2Vec)), Vector<float>.One);
        
        var polynomial = EvaluateLogPoly(xm);

        // The polynomial term vanishes at xm = 1, so powers of two come out exact. For 8, the
        // biased exponent is 130, so xi = 3, xm = 1 and the result is 3.
        return polynomial * (xm - Vector<float>.One) + xi;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Log(Vector<float> x) => Log2(x) * 0.693147181f;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Pow(Vector<float> x, Vector<float> y)
    {
        // Computed as 2^(y·log2 x), so it is meaningful only for positive x and carries the error
        // of both approximations.
        return Exp2(y * Log2(x));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Pow(Vector<float> x, float y)
    {
        return Exp2(Log2(x) * y);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Sqrt(Vector<float> x)
    {
        return Vector.SquareRoot(x);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Abs(Vector<float> x)
    {
        return Vector.Abs(x);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Floor(Vector<float> x)
    {
        return Vector.Floor(x);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Ceiling(Vector<float> x)
    {
        return Vector.Ceiling(x);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Fract(Vector<float> x)
    {
        // In [0, 1) for finite x. For example, -1.25 - (-2) = 0.75.
        return x - Vector.Floor(x);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Max(Vector<float> a, Vector<float> b)
    {
        return Vector.Max(a, b);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Min(Vector<float> a, Vector<float> b)
    {
        return Vector.Min(a, b);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Clamp(Vector<float> a, Vector<float> min, Vector<float> max)
    {
        // Max is applied before Min, so when min exceeds max every lane returns max.
        return Vector.Min(Vector.Max(a, min), max);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Mix(Vector<float> a, Vector<float> b, float mix)
    {
        // Computes a + (b - a)·mix. A mix of 0 gives a, 1 gives b, and values outside [0, 1]
        // extrapolate.
        return Vector.MultiplyAddEstimate(b - a, new Vector<float>(mix), a);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> Mix(Vector<float> a, Vector<float> b, Vector<float> mix)
    {
        return Vector.MultiplyAddEstimate(b - a, mix, a);
    }
}
