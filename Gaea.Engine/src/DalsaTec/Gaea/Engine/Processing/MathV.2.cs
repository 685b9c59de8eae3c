/*
 * Provides vectorized float math over System.Numerics.Vector<float>, computing each lane
 * independently. Sin and Cos wrap their input into a fixed interval and share the _ComputeSin
 * polynomial. Exp splits its input into an integer power and a remainder, and Log2 splits a
 * float's bits into exponent and mantissa parts evaluated through the _Estrin chain; Log and Pow
 * build on those. Coefficients and bit masks are static vectors read from ResourceArrays, and the
 * remaining members are thin wrappers over Vector methods.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea.Engine.Processing;

public static class MathV
{
    /// <summary>
    /// These vectors are built during type initialization, so ResourceArrays must be usable before
    /// any MathV member is first touched.
    /// </summary>
    private static readonly Vector<uint> SignMask = new Vector<uint>((uint)ResourceArrays.GetInt32(109));
	private static readonly Vector<float> AtanK = new Vector<float>(ResourceArrays.GetSingle(88));
	private static readonly Vector<float> AtanScale = new Vector<float>(ResourceArrays.GetSingle(89));
	private static readonly Vector<float> _Sin0 = new Vector<float>(ResourceArrays.GetSingle(90));
	private static readonly Vector<float> _Sin1 = new Vector<float>(ResourceArrays.GetSingle(91));
	private static readonly Vector<float> _Sin2 = new Vector<float>(ResourceArrays.GetSingle(92));
	private static readonly Vector<float> _Sin3 = new Vector<float>(ResourceArrays.GetSingle(93));
	private static readonly Vector<float> _Sin4 = new Vector<float>(ResourceArrays.GetSingle(94));
	private static readonly Vector<float> _Sin5 = new Vector<float>(ResourceArrays.GetSingle(95));
	private static readonly Vector<float> _2OverPi = new Vector<float>(ResourceArrays.GetSingle(96));
	private static readonly Vector<float> Half = new Vector<float>(ResourceArrays.GetSingle(2));
	private static readonly Vector<float> ExpMaxValue = new Vector<float>(ResourceArrays.GetSingle(97));
	private static readonly Vector<float> ExpMinValue = new Vector<float>(ResourceArrays.GetSingle(98));
	private static readonly Vector<float> InvLn2 = new Vector<float>(ResourceArrays.GetSingle(99));
	private static readonly Vector<float> Ln2 = new Vector<float>(ResourceArrays.GetSingle(87));
	private static readonly Vector<float> _Exp7 = new Vector<float>(ResourceArrays.GetSingle(100));
	private static readonly Vector<float> _Exp6 = new Vector<float>(ResourceArrays.GetSingle(101));
	private static readonly Vector<float> _Exp5 = new Vector<float>(ResourceArrays.GetSingle(102));
	private static readonly Vector<float> _Exp4 = new Vector<float>(ResourceArrays.GetSingle(103));
	private static readonly Vector<float> _Exp3 = new Vector<float>(ResourceArrays.GetSingle(104));
	private static readonly Vector<float> _Exp2 = new Vector<float>(ResourceArrays.GetSingle(2));
	private static readonly Vector<float> ExpRounding = new Vector<float>(ResourceArrays.GetSingle(2));
	private static readonly Vector<int> ExponentBias = new Vector<int>(ResourceArrays.GetInt32(182));

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector<float> Atan2(Vector<float> y, Vector<float> x)
	{
		// Works on raw bits: mask_x and mask_y keep the SignMask bits of each input, and
		// maskOffset turns their combination into an offset by shifting and converting to float.
		Vector<uint> mask_x = SignMask & (Vector<uint>)x;
		Vector<uint> mask_y = SignMask & (Vector<uint>)y;
		Vector<float> maskOffset = Vector.ConvertToSingle(Vector.ShiftRightLogical(~mask_x & mask_y, ResourceArrays.GetInt32(83)) | Vector.ShiftRightLogical(mask_x, ResourceArrays.GetInt32(53)));
		Vector<float> data = Vector.Abs(AtanK * x * y);
		Vector<float> denominator = data + y * y;

		// A ratio of non-negative terms, (|Kxy| + y²) / (x² + 2|Kxy| + y²), so it lies between
		// zero and one before the masked bits are merged in.
		Vector<float> atanogyx = denominator / (x * x + data + denominator);

		// Merges the bits where the two masked inputs differ into the ratio's bit pattern, before
		// maskOffset is added and AtanScale applied.
		Vector<uint> sign_logic = (mask_x ^ mask_y) | (Vector<uint>)atanogyx;

		Vector<float> data0 = AtanScale * (maskOffset + (Vector<float>)sign_logic);

		// Lanes where x and y are both zeros of either sign return zero, because their bitwise OR
		// is itself a zero.
		return Vector.ConditionalSelect(Vector.Equals(x | y, Vector<float>.Zero), Vector<float>.Zero, data0);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector<float> Sin(Vector<float> x)
	{
		// After scaling, shifting and halving, subtracting Floor keeps the fractional part in [0,
		// 1), and the doubling step then maps it into [-1, 1) for _ComputeSin.
		x *= _2OverPi;
		x = (x - Vector<float>.One) * Half;
		x -= Vector.Floor(x);

		x = x * 2 - Vector<float>.One;

		return _ComputeSin(x);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector<float> Cos(Vector<float> x)
	{
		x *= _2OverPi;
		// The only difference from Sin is this Half shift before wrapping, which moves the phase
		// of the wrapped argument.
		x += Half;
		x = (x - Vector<float>.One) * Half;
		x -= Vector.Floor(x);

		x = x * 2 - Vector<float>.One;

		return _ComputeSin(x);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> _ComputeSin(Vector<float> x)
	{
		// An even polynomial in x² multiplied by (x − 1)(x + 1)x, so the result is exactly zero at
		// x = −1, 0 and 1 whatever the coefficients are.
		Vector<float> x2 = x * x;
		Vector<float> sinx = ((((_Sin5 * x2 + _Sin4) * x2 + _Sin3) * x2 + _Sin2) * x2 + _Sin1) * x2 + _Sin0;

		return (x - Vector<float>.One) * (x + Vector<float>.One) * sinx * x;
	}


	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector<float> Exp(Vector<float> x)
	{
		// Clamping first bounds powOf2, which is later converted to int and shifted into a float
		// bit pattern.
		x = Max(x, ExpMinValue);
		x = Min(x, ExpMaxValue);

		// Splits x into an integer count n = floor(x·InvLn2 + ExpRounding) and a remainder x −
		// n·Ln2, which the polynomial handles.
		Vector<float> powOf2 = x * InvLn2;
		powOf2 += ExpRounding;
		powOf2 = Floor(powOf2);

		Vector<float> fraction = powOf2 * Ln2;
		x -= fraction;

		fraction = x * x;

		Vector<float> exp = ((((_Exp7 * x + _Exp6) * x + _Exp5) * x + _Exp4) * x + _Exp3) * x + _Exp2;

		// For the remainder, the polynomial times x², plus x, plus one gives the result.
		exp = exp * fraction + x + Vector<float>.One;

		// Adds ExponentBias to n, shifts it into place and reinterprets the bits as float to form
		// the scale factor for the integer part.
		Vector<float> exponent = Vector.AsVectorSingle(Vector.ShiftLeft(Vector.ConvertToInt32(powOf2) + ExponentBias, ResourceArrays.GetInt32(47)));

		return exp * exponent;
	}

	/// <summary>
	/// The _Estrin overloads evaluate c0 + x·(c1 + x·(c2 + …)) recursively, innermost coefficient
	/// first. For x = 2 with coefficients 1, 3, 4: 4·2 + 3 = 11, then 11·2 + 1 = 23, which equals 1
	/// + 3·2 + 4·4. The one-coefficient form ignores x.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> _Estrin(Vector<float> x, float c0)
	{
		return new Vector<float>(c0);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> _Estrin(Vector<float> x, float c0, float c1)
	{
		return Vector.Multiply(_Estrin(x, c1), x) + new Vector<float>(c0);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> _Estrin(Vector<float> x, float c0, float c1, float c2)
	{
		return Vector.Multiply(_Estrin(x, c1, c2), x) + new Vector<float>(c0);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> _Estrin(Vector<float> x, float c0, float c1, float c2, float c3)
	{
		return Vector.Multiply(_Estrin(x, c1, c2, c3), x) + new Vector<float>(c0);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> _Estrin(Vector<float> x, float c0, float c1, float c2, float c3, float c4)
	{
		return Vector.Multiply(_Estrin(x, c1, c2, c3, c4), x) + new Vector<float>(c0);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static Vector<float> _Estrin(Vector<float> x, float c0, float c1, float c2, float c3, float c4, float c5)
	{
		return Vector.Multiply(_Estrin(x, c1, c2, c3, c4, c5), x) + new Vector<float>(c0);
	}


	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector<float> Log2(Vector<float> x)
	{
		// Reinterprets x's bits: masking with vm, shifting and subtracting the bias gives the
		// exponent part g as a float, while masking with vo1 and ORing in the bits of 1.0 gives
		// the mantissa part o.
		Vector<int> vm = new Vector<int>(ResourceArrays.GetInt32(180));
		Vector<int> vo1 = new Vector<int>(ResourceArrays.GetInt32(181));
		Vector<int> vi = Vector.AsVectorInt32(x);
		Vector<float> g = Vector.ConvertToSingle(Vector.ShiftRightLogical(Vector.BitwiseAnd(vi, vm), ResourceArrays.GetInt32(47)) - new Vector<int>(ResourceArrays.GetInt32(182)));
		Vector<float> o = Vector.BitwiseOr(Vector.AsVectorSingle(Vector.BitwiseAnd(vi, vo1)), Vector<float>.One);

		// The polynomial is multiplied by (o − 1), so whenever o is exactly 1 the result is g
		// alone.
		return _Estrin(o, ResourceArrays.GetSingle(81), ResourceArrays.GetSingle(82), ResourceArrays.GetSingle(83), ResourceArrays.GetSingle(84), ResourceArrays.GetSingle(85), ResourceArrays.GetSingle(86)) * (o - Vector<float>.One) + g;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector<float> Log(Vector<float> x)
	{
		// Log2 scaled by a constant, so it shares Log2's bit handling and precision.
		return Log2(x) * ResourceArrays.GetSingle(87);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector<float> Pow(Vector<float> x, Vector<float> y)
	{
		// Computed as exp(y·ln x), so its range and accuracy follow from Exp's clamp and Log2's
		// bit split.
		return Exp(y * Log(x));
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
		// Uses floor, so negative inputs wrap upward: Fract(−1.25) = −1.25 − (−2) = 0.75.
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
		// Max is applied before Min, so in any lane where min exceeds max the result is max.
		return Vector.Min(Vector.Max(a, min), max);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector<float> Mix(Vector<float> a, Vector<float> b, float mix)
	{
		// Linear blend, for example Mix(2, 6, 0.25) = 2·0.75 + 6·0.25 = 3; a mix outside [0, 1]
		// extrapolates.
		return a * (1 - mix) + b * mix;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector<float> Mix(Vector<float> a, Vector<float> b, Vector<float> mix)
	{
		return a * (Vector<float>.One - mix) + b * mix;
	}
}
