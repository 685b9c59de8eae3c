/*
 * Maps linear RGB colours toward display range through independent stateless curves. Most of them
 * compute a weighted luminance, blend it with the per-channel colour by g, apply a curve to that
 * blend, and then scale the original colour by curve divided by blend. This way, brightness
 * follows the curve while channel ratios follow the blend.
 */
using System;
using System.Linq;
using System.Numerics;

static class ToneMapping
{
	/// <summary>
	/// Scales, caps at one, then multiplies each channel by a constant minus itself, which gives a
	/// downward parabola that flattens toward the cap.
	/// </summary>
	public static Vector3 ApplyShoulderClamp(Vector3 color)
	{
		color *= NumericConstants.hqi(2);
		color = Vector3.Min(color, Vector3.One);
		color *= new Vector3(NumericConstants.hqi(0)) - color;
		return color;
	}

	// Eqn 2
	public static Vector3 ApplyShoulderClamp(Vector3 color, float g = 1.0f)
	{
		// Eqn 3
		Vector3 luminance = new Vector3(NumericConstants.hqi(129) * color.X + NumericConstants.hqi(130) * color.Y + NumericConstants.hqi(131) * color.Z);

		// Eqn 4
		Vector3 mixed = new Vector3(g * luminance.X) +
		              new Vector3((NumericConstants.hqi(1) - g)) * color;

		// MathF works on scalars and Vector3 has no tanh, so each channel is done separately.
		Vector3 curve = new();
		curve.X = MathF.Tanh(mixed.X);
		curve.Y = MathF.Tanh(mixed.Y);
		curve.Z = MathF.Tanh(mixed.Z);

		// tanh(x)/x is near one for small x and falls toward 1/x for large x. For example, at x =
		// 2 it is about 0.964/2 = 0.482.
		curve = DivideOrDefault(curve, mixed, 1.0f);

		color *= curve;

		return color;
	}

	public static Vector3 ApplyRationalCurve(Vector3 color)
	{
		float g = NumericConstants.hqi(7);

		// A fixed offset is subtracted and the result floored at zero before the curve, so values
		// at or below the offset map to black.
		color = Vector3.Max(Vector3.Zero, color - new Vector3(NumericConstants.hqi(132)));
		// Eqn 3
		Vector3 luminance = new Vector3(NumericConstants.hqi(129) * color.X + NumericConstants.hqi(130) * color.Y + NumericConstants.hqi(131) * color.Z);

		// Eqn 4
		Vector3 mixed = new Vector3(g * luminance.X) +
		              new Vector3((NumericConstants.hqi(1) - g)) * color;

		// Eqn 5
		Vector3 curve = mixed * (NumericConstants.hqi(133) * mixed + new Vector3(NumericConstants.hqi(2))) / (mixed * (NumericConstants.hqi(133) * mixed + new Vector3(NumericConstants.hqi(134))) + new Vector3(NumericConstants.hqi(135)));
		// The rational curve is turned into a per-channel gain by dividing by its input.
		curve = DivideOrDefault(curve, mixed, 0.0f);

		color *= curve;

		return color;
	}

	/// <summary>
	/// Applies the rational curve directly to each channel with no luminance blend, then clamps to
	/// the unit range.
	/// </summary>
	public static Vector3 ClampRationalCurve(Vector3 color)
	{
		return Vector3.Clamp(
				color * (NumericConstants.hqi(136) * color + new Vector3(NumericConstants.hqi(137))) / (color * (NumericConstants.hqi(138) * color + new Vector3(NumericConstants.hqi(139))) + new Vector3(NumericConstants.hqi(140))), Vector3.Zero,
				Vector3.One
				);
	}

	public static Vector3 ApplyReinhardTone(Vector3 color)
	{
		float g = NumericConstants.hqi(7);

		// Eqn 3
		Vector3 luminance = new Vector3(NumericConstants.hqi(129) * color.X + NumericConstants.hqi(130) * color.Y + NumericConstants.hqi(131) * color.Z);

		// Eqn 4
		Vector3 mixed = new Vector3(g * luminance.X) +
		              new Vector3((NumericConstants.hqi(1) - g)) * color;

		// Eqn 5
		mixed = Vector3.Lerp(color, luminance, g);

		// x/(x+1) maps 1 to 0.5 and 3 to 0.75, and stays below one for every finite positive
		// input.
		Vector3 curve = mixed / (mixed + Vector3.One);

		curve = DivideOrDefault(curve, mixed, 1.0f);

		color *= curve;

		return color;
	}

	public static Vector3 ApplyTanhTone(Vector3 color)
	{
		float g = NumericConstants.hqi(7);

		// Eqn 3
		Vector3 luminance = new Vector3(NumericConstants.hqi(129) * color.X + NumericConstants.hqi(130) * color.Y + NumericConstants.hqi(131) * color.Z);

		// Eqn 4
		Vector3 mixed = new Vector3(g * luminance.X) +
		              new Vector3((NumericConstants.hqi(1) - g)) * color;

		// Eqn 5
		Vector3 curve = new();
		curve.X = MathF.Tanh(mixed.X);
		curve.Y = MathF.Tanh(mixed.Y);
		curve.Z = MathF.Tanh(mixed.Z);

		// The blend used downstream is the Lerp above, clamped to the unit range before the cubic.
		curve = mixed;
		curve = Vector3.Clamp(curve, Vector3.Zero, Vector3.One);
		// c·c·(a − b·c) is a cubic in the clamped value and is evaluated per channel.
		curve *= curve * (new Vector3(NumericConstants.hqi(38)) - new Vector3(NumericConstants.hqi(0)) * curve);
		curve = DivideOrDefault(curve, mixed, 0.0f);

		color *= curve;

		return color;
	}

	public static Vector3 ApplyPowerCurve(Vector3 color, float exposure)
	{
		float g = NumericConstants.hqi(2);
		float alpha = NumericConstants.hqi(141);
		float beta = NumericConstants.hqi(7);

		// Eqn 3
		Vector3 luminance = new Vector3(NumericConstants.hqi(129) * color.X + NumericConstants.hqi(130) * color.Y + NumericConstants.hqi(131) * color.Z);

		// Eqn 4
		Vector3 mixed = new Vector3(g * luminance.X) +
		              new Vector3((NumericConstants.hqi(1) - g)) * color;

		// Eqn 5
		Vector3 curve = new();
		// Shifting by beta and then subtracting tanh(beta) and dividing by 1 − tanh(beta) maps an
		// input of zero to zero and large inputs toward one.
		curve.X = MathF.Tanh(exposure * mixed.X + beta);
		curve.Y = MathF.Tanh(exposure * mixed.Y + beta);
		curve.Z = MathF.Tanh(exposure * mixed.Z + beta);

		Vector3 offset = new Vector3(MathF.Tanh(beta));
		curve -= offset;
		curve /= Vector3.One - offset;

		curve = DivideOrDefault(curve, mixed, 0.0f);

		// The curve is only partly applied: the result moves a fixed fraction of the way from the
		// input toward the mapped colour.
		color = Vector3.Lerp(color, color * curve, NumericConstants.hqi(142));


		// Channels must be non-negative, because MathF.Pow returns NaN for a negative base with a
		// non-integer exponent.
		color.X = MathF.Pow(color.X, NumericConstants.hqi(1) / alpha);
		color.Y = MathF.Pow(color.Y, NumericConstants.hqi(1) / alpha);
		color.Z = MathF.Pow(color.Z, NumericConstants.hqi(1) / alpha);

		return color;
	}

	/// <summary>
	/// exposure scales the blend after luminance mixing. Below the knee the curve equals the blend,
	/// so the gain is one and color is returned unchanged in those channels.
	/// </summary>
	public static Vector3 ApplySoftKnee(Vector3 color, float exposure)
	{
		float beta = NumericConstants.hqi(7);
		float b = NumericConstants.hqi(2);

		// Eqn 3
		float luminance = NumericConstants.hqi(129) * color.X + NumericConstants.hqi(130) * color.Y + NumericConstants.hqi(131) * color.Z;

		// Eqn 4
		Vector3 mixed = new Vector3(beta * luminance) +
		              new Vector3((NumericConstants.hqi(1) - beta)) * color;
		// Eqn 6
		mixed *= exposure;

		// Channels up to b keep their linear value, and the test is strict, so a channel exactly
		// at b is untouched.
		Vector3 curve = mixed;

		if (mixed.X > b)
		{
			// (1 − b) is both divisor and scale, so b must differ from one.
			curve.X = b + MathF.Tanh((mixed.X - b) / (NumericConstants.hqi(1) - b)) * (NumericConstants.hqi(1) - b);
		}

		if (mixed.Y > b)
		{
			curve.Y = b + MathF.Tanh((mixed.Y - b) / (NumericConstants.hqi(1) - b)) * (NumericConstants.hqi(1) - b);
		}

		if (mixed.Z > b)
		{
			curve.Z = b + MathF.Tanh((mixed.Z - b) / (NumericConstants.hqi(1) - b)) * (NumericConstants.hqi(1) - b);
		}


		curve = DivideOrDefault(curve, mixed, 1.0f);
		color *= curve;


		return color;
	}

	internal static Vector3 DivideOrDefault(Vector3 value, Vector3 divisor, float fallback)
	{
		return new Vector3(
			divisor.X != 0.0f ? value.X / divisor.X : fallback,
			divisor.Y != 0.0f ? value.Y / divisor.Y : fallback,
			divisor.Z != 0.0f ? value.Z / divisor.Z : fallback);
	}
}
