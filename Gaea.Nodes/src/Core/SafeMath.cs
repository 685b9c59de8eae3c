/*
 * Float math helpers that clamp inputs or return 0 where the plain MathF call would fall outside
 * its domain or divide by a near-zero value.
 */
using System;
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using DalsaTec.Gaea.Engine;
namespace DalsaTec.Gaea.Nodes.Core;
internal class SafeMath
{
	/// <summary>
	/// Default threshold below which Exp2, Inv and Div treat a value as zero.
	/// </summary>
	internal const float kEps1 = 1E-18f;
	internal const float kPi = MathF.PI;
	internal const float kSqrt2 = 1.4142135f;
	internal const float kRadToDeg = 57.295776f;
	internal const float kDegToRad = 0.017453292f;
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static float Acos(float x)
	{
		// Clamps to [-1, 1] first, so a rounding result such as Acos(1.0000001f) yields 0 rather
		// than NaN.
		return MathF.Acos(Math.Min(1f, Math.Max(-1f, x)));
	}
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static float Asin(float x)
	{
		return MathF.Asin(Math.Min(1f, Math.Max(-1f, x)));
	}
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static float Sqrt(float x)
	{
		if (x <= 0f)
		{
			return 0f;
		}
		return MathF.Sqrt(x);
	}
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static float Ln(float x)
	{
		// Zero and negative inputs return 0 instead of -infinity or NaN; inputs between 0 and 1
		// still give negative logs.
		if (x <= 0f)
		{
			return 0f;
		}
		return MathF.Log(x);
	}
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static float Log10(float x)
	{
		if (x <= 0f)
		{
			return 0f;
		}
		return MathF.Log10(x);
	}
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static float Exp2(float y, float x, float eps = 1E-18f)
	{
		if (x <= 0f)
		{
			return 0f;
		}
		x = MathF.Sqrt(x);
		if (x < eps)
		{
			return 0f;
		}
		return y / x;
	}
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static float Inv(float x, float eps = 1E-18f)
	{
		if (Math.Abs(x) < eps)
		{
			return 0f;
		}
		return 1f / x;
	}
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static float Div(float numerator, float denominator, float eps = 1E-18f)
	{
		if (Math.Abs(denominator) < eps)
		{
			return 0f;
		}
		return numerator / denominator;
	}
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	internal static float Sign(float x)
	{
		if (x == 0f)
		{
			return 0f;
		}
		return Math.Sign(x);
	}
}
