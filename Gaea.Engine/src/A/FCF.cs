/*
 * Colour curves that take an RGB Vector3 and return a reshaped RGB Vector3. The methods share no
 * state and can be called in any order. Six of the eight compute a luma (weights 0.299, 0.587 and
 * 0.114), blend each channel toward it, pass the blend through a curve and divide the curve by the
 * blend to get a per-channel gain. They then multiply the unblended input by that gain. Every
 * method hands any exception, with its locals, to IDU and rethrows it.
 */
using System;
using System.Linq;
using System.Numerics;

namespace A
{
    internal static class FCF
    {
        /// <summary>
        /// Scales each channel by 2.51, caps it at 1 with no lower bound, then multiplies it by
        /// 0.59 minus the capped value. For example, 0.2 becomes 0.502, stays under the cap and
        /// ends as 0.502 × 0.088 ≈ 0.044.
        /// </summary>
        public static Vector3 D(Vector3 a)
        {
            try
            {
                a *= 2.51f;
                a = Vector3.Min(a, Vector3.One);
                a *= new Vector3(0.59f) - a;
                return a;
            }
            catch (Exception e)
            {
                IDU.D(e, a);
                throw;
            }
        }

        /// <summary>
        /// A one-argument call binds to the overload above, because C# prefers the candidate that
        /// needs no default arguments, so this one runs only when b is passed. b = 1 sets every
        /// blended channel to luma and b = 0 keeps the input. White with b = 1 has luma 1 and
        /// returns tanh(1) ≈ 0.76 per channel.
        /// </summary>
        public static Vector3 D(Vector3 a, float b = 1)
        {
            float luminance = default;
            Vector3 mixed = default, curve = default;

            try
            {
                // The weights sum to 1, so a gray input (v, v, v) has luma v.
                luminance = 0.299f * a.X + 0.587f * a.Y + 0.114f * a.Z;
                mixed = new Vector3(b * luminance);
                mixed += (new Vector3(1.0f - b)) * a;
                curve.X = (float)Math.Tanh(mixed.X);
                curve.Y = (float)Math.Tanh(mixed.Y);
                curve.Z = (float)Math.Tanh(mixed.Z);
                // A blended channel of exactly 0 gives tanh(0) / 0, which is NaN in float
                // arithmetic and carries into the result.
                curve /= mixed;
                a *= curve;
                return a;
            }
            catch (Exception e)
            {
                IDU.U(e, a, b, luminance, mixed, curve);
                throw;
            }
        }

        /// <summary>
        /// The blend is fixed at 0.615, and the curve is m(2.51m + 0.03) / (m(2.43m + 0.59) +
        /// 0.14). For m = 1 this is 2.54 / 3.16 ≈ 0.80.
        /// </summary>
        public static Vector3 O(Vector3 a)
        {
            float saturation = default, luminance = default;
            Vector3 mixed = default, curve = default;

            try
            {
                saturation = 0.615f;
                // Max lifts negative channels to 0; subtracting the zero vector leaves positive
                // channels unchanged.
                a = Vector3.Max(Vector3.Zero, (a - (new Vector3(0.0f))));
                luminance = 0.299f * a.X + 0.587f * a.Y + 0.114f * a.Z;
                mixed = new Vector3(saturation * luminance);
                mixed += (new Vector3(1.0f - saturation)) * a;
                curve = (mixed * (2.51f * mixed + (new Vector3(0.03f)))) / (mixed * (2.43f * mixed + (new Vector3(0.59f))) + (new Vector3(0.14f)));
                curve /= mixed;
                a *= curve;
                return a;
            }
            catch (Exception e)
            {
                IDU.U(e, a, saturation, luminance, mixed, curve);
                throw;
            }
        }

        /// <summary>
        /// Applies its curve to each channel directly, with no luma blend, and clamps the result to
        /// [0, 1]. At 0 the denominator is 0.059, so the result is 0; at 1 it is 6.7 / 7.959 ≈
        /// 0.84.
        /// </summary>
        public static Vector3 U(Vector3 a)
        {
            try
            {
                return Vector3.Clamp((a * (6.2f * a + (new Vector3(0.5f))))
                / (a * (6.2f * a + (new Vector3(1.7f)))
                + (new Vector3(0.059f))), Vector3.Zero, Vector3.One);
            }
            catch (Exception e)
            {
                IDU.D(e, a);
                throw;
            }
        }

        public static Vector3 N(Vector3 a)
        {
            float blend = default, luminance = default;
            Vector3 mixed = default, curve = default;

            try
            {
                blend = 0.6f;
                luminance = 0.299f * a.X + 0.587f * a.Y + 0.114f * a.Z;
                // Lerp by 0.6 equals 0.4·a + 0.6·luma. Since the curve is m / (m + 1), the gain
                // reduces to 1 / (m + 1): m = 1 halves the channel.
                mixed = Vector3.Lerp(a, new Vector3(luminance), blend);
                curve = (mixed) / (mixed + Vector3.One);
                curve /= mixed;
                a *= curve;
                return a;
            }
            catch (Exception e)
            {
                IDU.U(e, a, blend, luminance, mixed, curve);
                throw;
            }
        }

        public static Vector3 J(Vector3 a)
        {
            float saturation = default, luminance = default;
            Vector3 mixed = default, curve = default;

            try
            {
                saturation = 0.675f;
                luminance = 0.299f * a.X + 0.587f * a.Y + 0.114f * a.Z;
                mixed = new Vector3(saturation * luminance);
                mixed += (new Vector3(1.0f - saturation)) * a;

                curve = mixed;

                curve = Vector3.Clamp(curve, Vector3.Zero, Vector3.One);
                // This is smoothstep, c·c·(3 − 2c), on the blend clamped to [0, 1]. m = 0.25 gives
                // a gain of 0.625, m = 0.5 a gain of 1, and m = 2 clamps to 1 for a gain of 0.5.
                curve *= curve * (new Vector3(3.0f) - (new Vector3(2.0f)) * curve);
                curve /= mixed;
                a *= curve;
                return a;
            }
            catch (Exception e)
            {
                IDU.U(e, a, saturation, luminance, mixed, curve);
                throw;
            }
        }

        public static Vector3 O(Vector3 a, float b)
        {
            float saturation = default, gamma = default, offset = default, luminance = default;
            Vector3 mixed = default, curve = default, baseline = default;

            try
            {
                saturation = 0.47f;
                gamma = 1.55f;
                offset = 0.69f;
                luminance = 0.299f * a.X + 0.587f * a.Y + 0.114f * a.Z;
                mixed = new Vector3(saturation * luminance);
                mixed += (new Vector3(1.0f - saturation)) * a;
                curve.X = (float)Math.Tanh(b * mixed.X + offset);
                curve.Y = (float)Math.Tanh(b * mixed.Y + offset);
                curve.Z = (float)Math.Tanh(b * mixed.Z + offset);
                baseline = new Vector3((float)Math.Tanh(offset));
                // Subtracting tanh(0.69) ≈ 0.598 and dividing by 1 − 0.598 makes the curve 0 at m
                // = 0, rising toward 1 as b·m grows for positive b. For white with b = 1 it is
                // (0.934 − 0.598) / 0.402 ≈ 0.836.
                curve -= baseline;
                curve /= Vector3.One - baseline;
                curve /= mixed;
                // Only 8% of the curved colour is mixed in; white then becomes about 0.987 and,
                // after the 1/1.55 power, about 0.99.
                a = Vector3.Lerp(a, a * curve, 0.08f);
                // Math.Pow returns NaN for a negative base with this fractional exponent.
                a.X = (float)Math.Pow(a.X, 1.0f / gamma);
                a.Y = (float)Math.Pow(a.Y, 1.0f / gamma);
                a.Z = (float)Math.Pow(a.Z, 1.0f / gamma);

                return a;
            }
            catch (Exception e)
            {
                IDU.J(e, a, b, saturation, gamma, offset, luminance, mixed, curve, baseline);
                throw;
            }
        }

        /// <summary>
        /// b is an exposure multiplier applied after the blend. Channels at or below 0.5 keep their
        /// value. Above 0.5, a channel becomes 0.5 + tanh((m - 0.5) / 0.5) * 0.5; for example, m = 1
        /// gives 0.5 + tanh(1) * 0.5 ≈ 0.88.
        /// </summary>
        public static Vector3 U(Vector3 a, float b)
        {
            float saturation = default, threshold = default, luminance = default;
            Vector3 mixed = default, curve = default;

            try
            {
                saturation = 0.33f;
                threshold = 0.5f;
                luminance = 0.299f * a.X + 0.587f * a.Y + 0.114f * a.Z;
                mixed = new Vector3(saturation * luminance);
                mixed += (new Vector3(1.0f - saturation)) * a;
                mixed *= b;
                curve = mixed;
                // Dividing and scaling by the same 1 − threshold keeps the curve continuous, with
                // slope 1 at 0.5.
                if (mixed.X > threshold)
                {
                    curve.X = threshold + (float)Math.Tanh((mixed.X - threshold) / ((1.0f - threshold))) * ((1.0f - threshold));
                }
                if (mixed.Y > threshold)
                {
                    curve.Y = threshold + (float)Math.Tanh((mixed.Y - threshold) / ((1.0f - threshold))) * ((1.0f - threshold));
                }
                if (mixed.Z > threshold)
                {
                    curve.Z = threshold + (float)Math.Tanh((mixed.Z - threshold) / ((1.0f - threshold))) * ((1.0f - threshold));
                }
                // At or below the threshold the gain is exactly 1, so b never scales those
                // channels. With b = 2 and a gray 0.5 input, the blend is 1, the curve ≈ 0.881 and
                // the output ≈ 0.44.
                curve /= mixed;
                a *= curve;
                return a;
            }
            catch (Exception e)
            {
                IDU.N(e, a, b, saturation, threshold, luminance, mixed, curve);
                throw;
            }
        }
    }
}
