/*
 * Maps linear color to a display range with several fixed curves, each taking and returning a
 * Vector3. Most of them compute a curve on a blend of the color and its weighted channel sum, then
 * multiply the color by curve ÷ input. With the blend weight at 0 that is the curve applied to
 * each channel. At 1 it scales all channels by one factor, so their ratios stay. TanhGamma and
 * SoftShoulder also take an exposure, and TanhGamma ends with a 1/2.2 power.
 */
namespace A {
	internal static class ToneMapping {
		public static System.Numerics.Vector3 Quadratic(System.Numerics.Vector3 color)
		{
			// Halving, then capping at 1, then x(2 − x) gives a curve that reaches 1 with zero
			// slope at input 2. Input 1 becomes 0.5 and then 0.75.
			color *= 0.5f; 
			color = System.Numerics.Vector3.Min(color, System.Numerics.Vector3.One); 
			color *= new System.Numerics.Vector3(2f) - color; 
			return color;
		}

		public static System.Numerics.Vector3 Tanh(System.Numerics.Vector3 color, float luminanceMix = 1f)
		{
			// With the default luminanceMix of 1, left is the luminance alone, so every channel is
			// scaled by tanh(L)/L. L = 1 scales the color by about 0.76.
			float luminance = 0.2125f * color.X + 0.7154f * color.Y + 0.0721f * color.Z;
			System.Numerics.Vector3 left = new System.Numerics.Vector3(luminanceMix * luminance) + new System.Numerics.Vector3(1f - luminanceMix) * color;
			System.Numerics.Vector3 value;
			value.X = (float)System.Math.Tanh((double)left.X);
			value.Y = (float)System.Math.Tanh((double)left.Y);
			value.Z = (float)System.Math.Tanh((double)left.Z);
			value /= left;
			color *= value; 
			return color;
		}

		public static System.Numerics.Vector3 Filmic(System.Numerics.Vector3 color)
		{
			float mix = 0f;
			// Values under 0.004 become 0 before the curve.
			color = System.Numerics.Vector3.Max(System.Numerics.Vector3.Zero, color - new System.Numerics.Vector3(0.004f)); 
			float luminance = 0.2125f * color.X + 0.7154f * color.Y + 0.0721f * color.Z;
			System.Numerics.Vector3 left = new System.Numerics.Vector3(mix * luminance) + new System.Numerics.Vector3(1f - mix) * color;
			// Rises from 0 toward 1 as the input grows; input 1 gives 6.7 / 7.96 ≈ 0.84.
			System.Numerics.Vector3 vector = left * (6.2f * left + new System.Numerics.Vector3(0.5f)) / (left * (6.2f * left + new System.Numerics.Vector3(1.7f)) + new System.Numerics.Vector3(0.06f));
			vector /= left;
			color *= vector; 
			return color;
		}

		public static System.Numerics.Vector3 Aces(System.Numerics.Vector3 color)
		{
			// Rational curve clamped to 0..1; input 1 gives 2.54 / 3.16 ≈ 0.80 and input 0 gives
			// 0.
			return System.Numerics.Vector3.Clamp(color * (2.51f * color + new System.Numerics.Vector3(0.03f)) / (color * (2.43f * color + new System.Numerics.Vector3(0.59f)) + new System.Numerics.Vector3(0.14f)), System.Numerics.Vector3.Zero, System.Numerics.Vector3.One); 
		}

		public static System.Numerics.Vector3 Reinhard(System.Numerics.Vector3 color)
		{
			float mix = 0f;
			float luminance = 0.2125f * color.X + 0.7154f * color.Y + 0.0721f * color.Z;
			System.Numerics.Vector3 left = System.Numerics.Vector3.Lerp(color, new System.Numerics.Vector3(luminance), mix);
			// x / (x + 1): input 1 gives 0.5 and large inputs approach 1.
			System.Numerics.Vector3 vector = left / (left + System.Numerics.Vector3.One);
			vector /= left;
			color *= vector; 
			return color;
		}

		public static System.Numerics.Vector3 Smoothstep(System.Numerics.Vector3 color)
		{
			float mix = 0f;
			float luminance = 0.2125f * color.X + 0.7154f * color.Y + 0.0721f * color.Z;
			System.Numerics.Vector3 left = new System.Numerics.Vector3(mix * luminance) + new System.Numerics.Vector3(1f - mix) * color;
			System.Numerics.Vector3 value = left;
			value = System.Numerics.Vector3.Clamp(value, System.Numerics.Vector3.Zero, System.Numerics.Vector3.One);
			// After clamping to 0..1 this is 3x² − 2x³: 0.25 gives about 0.156, 0.5 stays 0.5, and
			// anything at or above 1 gives 1.
			value *= value * (new System.Numerics.Vector3(3f) - new System.Numerics.Vector3(2f) * value);
			value /= left;
			color *= value; 
			return color;
		}

		public static System.Numerics.Vector3 TanhGamma(System.Numerics.Vector3 color, float exposure)
		{
			float mix = 0.5f;
			float gamma = 2.2f;
			float offset = -0f;
			float luminance = 0.2125f * color.X + 0.7154f * color.Y + 0.0721f * color.Z;
			System.Numerics.Vector3 left = new System.Numerics.Vector3(mix * luminance) + new System.Numerics.Vector3(1f - mix) * color;
			System.Numerics.Vector3 value;
			value.X = (float)System.Math.Tanh((double)(exposure * left.X + offset));
			value.Y = (float)System.Math.Tanh((double)(exposure * left.Y + offset));
			value.Z = (float)System.Math.Tanh((double)(exposure * left.Z + offset));
			// With offset 0, tanh(offset) is 0, so the shift and rescale below leave value
			// unchanged.
			System.Numerics.Vector3 vector = new System.Numerics.Vector3((float)System.Math.Tanh((double)offset));
			value -= vector;
			value /= (System.Numerics.Vector3.One - vector);
			value /= left;
			// Moves the color 80% of the way toward the tone-mapped result before the gamma step.
			color = System.Numerics.Vector3.Lerp(color, color * value, 0.8f);
			// Raising to 1/2.2 lifts mid values; 0.5 becomes about 0.73.
			color.X = (float)System.Math.Pow((double)color.X, (double)(1f / gamma));
			color.Y = (float)System.Math.Pow((double)color.Y, (double)(1f / gamma));
			color.Z = (float)System.Math.Pow((double)color.Z, (double)(1f / gamma));
			return color;
		}

		public static System.Numerics.Vector3 SoftShoulder(System.Numerics.Vector3 color, float exposure)
		{
			float mix = 0f;
			float shoulder = 0.5f;
			float luminance = 0.2125f * color.X + 0.7154f * color.Y + 0.0721f * color.Z;
			System.Numerics.Vector3 vector = new System.Numerics.Vector3(mix * luminance) + new System.Numerics.Vector3(1f - mix) * color;
			// Exposure scales the curve input; channels at or below the 0.5 shoulder after this
			// keep their value.
			vector *= exposure; 
			System.Numerics.Vector3 vector2 = vector;
			if (vector.X > shoulder)
			{
				// The tail above the shoulder is squeezed by tanh and added to the shoulder, so its
				// output stays under 1. Example: 1.0 becomes 0.5 + tanh(1) × 0.5 ≈ 0.88.
				vector2.X = shoulder + (float)System.Math.Tanh((double)((vector.X - shoulder) / (1f - shoulder))) * (1f - shoulder);
			}
			if (vector.Y > shoulder)
			{
				vector2.Y = shoulder + (float)System.Math.Tanh((double)((vector.Y - shoulder) / (1f - shoulder))) * (1f - shoulder);
			}
			if (vector.Z > shoulder)
			{
				vector2.Z = shoulder + (float)System.Math.Tanh((double)((vector.Z - shoulder) / (1f - shoulder))) * (1f - shoulder);
			}
			vector2 /= vector;
			color *= vector2; 
			return color;
		}
	}
}
