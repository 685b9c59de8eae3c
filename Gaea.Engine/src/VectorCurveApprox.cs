/*
 * Evaluates fixed polynomials lane by lane over Vector<float>. Each one is a power of the input
 * times a lower-order polynomial nested in Horner form, so a zero lane always yields zero. The
 * cached fields are not read by these methods.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

#pragma warning disable CS8604 // Possible null reference argument.

class VectorCurveApprox
{
	internal static int CachedIndex;
	internal static Vector<float> CachedVector;


	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static Vector<float> EvaluateQuadratic(Vector<float> value) => value * value * (new Vector<float>(NumericConstants.hqi(38)) + value * new Vector<float>(NumericConstants.hqi(85)));
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static Vector<float> EvaluateCubic(Vector<float> value) => value * value * value * (new Vector<float>(NumericConstants.hqi(10)) + value * (new Vector<float>(NumericConstants.hqi(124)) + value * new Vector<float>(NumericConstants.hqi(8))));
	/// <summary>
	/// The square is computed once and reused for the fourth power, and the cubic factor is nested
	/// so each coefficient costs one multiply-add.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static Vector<float> EvaluateQuartic(Vector<float> value) { Vector<float> squared = value * value; return squared * squared * (new Vector<float>(NumericConstants.hqi(125)) + value * (new Vector<float>(NumericConstants.hqi(126)) + value * (new Vector<float>(NumericConstants.hqi(127)) - NumericConstants.hqi(128) * value))); }
}
