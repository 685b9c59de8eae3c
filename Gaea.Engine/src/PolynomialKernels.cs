/*
 * Evaluates fixed-coefficient polynomials on all lanes of a Vector<float> at once, in nested
 * Horner form with the lowest powers of t factored out. Each result is therefore zero at t = 0,
 * together with at least its first derivative.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

internal class PolynomialKernels
{
  internal static int ScratchCount;

  /// <summary>
  /// It starts as the lane indices 0, 1, 2, … of Vector&lt;float&gt;.
  /// </summary>
  internal static Vector<float> ScratchVector = Vector<float>.Indices;

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal static Vector<float> EvaluateQuadratic(Vector<float> t)
  {
    return t * t * (new Vector<float>(ResourceArrays.GetSingle(31)) + t * new Vector<float>(ResourceArrays.GetSingle(117)));
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal static Vector<float> EvaluateCubic(Vector<float> t)
  {
    return t * t * t * (new Vector<float>(ResourceArrays.GetSingle(10)) + t * (new Vector<float>(ResourceArrays.GetSingle(118)) + t * new Vector<float>(ResourceArrays.GetSingle(8))));
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal static Vector<float> EvaluateQuartic(Vector<float> t)
  {
    Vector<float> t2 = t * t;
    return t2 * t2 * (new Vector<float>(ResourceArrays.GetSingle(119)) + t * (new Vector<float>(ResourceArrays.GetSingle(120)) + t * (new Vector<float>(ResourceArrays.GetSingle(121)) - ResourceArrays.GetSingle(122) * t)));
  }
}
