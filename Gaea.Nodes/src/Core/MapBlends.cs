/*
 * Blends height maps pixel by pixel through a family of image-style blend modes, and builds a few
 * composite terrain operations on top of them. Apply is the hub: it picks a per-vector formula for
 * the BlendMode and runs it over both maps with Map.Generate. For most modes it then mixes from
 * the base map toward that formula's result by the given ratio. The named wrappers fix the mode
 * and either pass ratio 1 or forward a caller's strength. AddFilteredKeepRange reuses the Add
 * wrapper and then remaps to the original range, while MergeBands, SubtractShadows and
 * AddMaskedDetail combine maps through frequency bands, curves and blurred masks.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Nodes.Core
{
    internal static class MapBlends
    {
        /// <summary>
        /// Uses ratio 1, so every mixing mode returns its full formula result rather than a partial
        /// mix with a.
        /// </summary>
        internal static Map CombineLighting(BlendMode mode, Map a, Map b) => Apply(mode, 1f, a, b);

        /// <summary>
        /// a selects the mode, b is the mix ratio, c is the base map and d the blend layer. Modes
        /// without a case return c itself, not a copy, so a caller that changes the result also
        /// changes c.
        /// </summary>
        internal static Map Apply(BlendMode a, float b, Map c, Map d)
        {
            float ratio = b;
            // right (1 - ratio) is used only by Divide2, which writes its weights out by hand
            // instead of going through MathV.Mix.
            float right = 1f - ratio;
            Vector<float> right1    = Vector<float>.One;
            Vector<float> epsilon      = new Vector<float>(0.000000000000000000000000000000000001f);
            Map result    = null;
            switch(a)
            {
                case BlendMode.Blend:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        return MathV.Mix(c1, d1, ratio);
                    });
                    break;
                }
                case BlendMode.Add:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        return MathV.Mix(c1, c1 + d1, ratio);
                    });
                    break;
                }
                case BlendMode.Screen:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        return MathV.Mix(c1, right1 - (right1 - c1) * (right1 - d1), ratio);
                    });
                    break;
                }
                case BlendMode.Subtract:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        return MathV.Mix(c1, c1 - d1, ratio);
                    });
                    break;
                }
                case BlendMode.Multiply:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        return MathV.Mix(c1, c1 * d1, ratio);
                    });
                    break;
                }
                case BlendMode.Divide:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        // Lanes whose divisor is exactly zero take epsilon instead, so the
                        // quotient becomes very large rather than infinite or NaN.
                        d1 = Vector.ConditionalSelect(Vector.Equals(d1, Vector<float>.Zero), epsilon, d1);
                        return MathV.Mix(c1, c1 / d1, ratio);
                    });
                    break;
                }
                case BlendMode.Divide2:
                {
                    // The quotient c / d is scaled by ratio, and zero divisors become a tiny
                    // epsilon, so ratio 0 keeps the base map.
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        d1 = Vector.ConditionalSelect(Vector.Equals(d1, Vector<float>.Zero), epsilon, d1);
                        return (c1 * right) + ((c1 / d1) * ratio);
                    });
                        // Abs runs over the whole generated map after the blend, so every Divide2
                        // output is non-negative.
                        result.Process(MathV.Abs);
                    break;
                }
                case BlendMode.Max:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        return MathV.Mix(c1, Vector.Max(c1, d1), ratio);
                    });
                    break;
                }
                case BlendMode.Min:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        return MathV.Mix(c1, Vector.Min(c1, d1), ratio);
                    });
                    break;
                }
                case BlendMode.Difference:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        // Difference does not mix. Ratio scales d before the subtraction and the
                        // absolute value is taken: c=0.3, d=0.8, ratio 0.5 gives |0.3 - 0.4| =
                        // 0.1.
                        return MathV.Abs(c1 - d1 * ratio);
                    });
                    break;
                }
                case BlendMode.Hypotenuse:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        return MathV.Mix(c1, MathV.Sqrt(c1 * c1 + d1 * d1), ratio);
                    });
                    break;
                }
                case BlendMode.Overlay:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        // Lanes where the base is below 0.5 take the multiply branch and the rest
                        // take the screen branch; c=0.25, d=0.6 gives 2*0.25*0.6 = 0.3.
                        Vector<int> mask = Vector.LessThan(c1, new Vector<float>(0.5f));
                        Vector<float> low  = 2f * c1 * d1;
                        Vector<float> high = right1 - 2f * (right1 - c1) * (right1 - d1);
                        return MathV.Mix(c1, Vector.ConditionalSelect(mask, low, high), ratio);
                    });
                    break;
                }
                case BlendMode.Power:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        return MathV.Mix(c1, MathV.Pow(c1, d1), ratio);
                    });
                    break;
                }
                case BlendMode.Exclusion:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        return MathV.Mix(c1, c1 + d1 - 2f * c1 * d1, ratio);
                    });
                    break;
                }
                case BlendMode.Dodge:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        // Lanes with d below 1 divide by 1 - d, so c=0.3, d=0.5 gives 0.6. A d of
                        // 1 or more selects 1, which also keeps the zero or negative divisor out
                        // of the result.
                        Vector<int> mask = Vector.LessThan(d1, right1);
                        Vector<float> newVal = c1 / (right1 - d1);
                        return MathV.Mix(c1, Vector.ConditionalSelect(mask, newVal, right1), ratio);
                    });
                    break;
                }
                case BlendMode.Burn:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        // Only d above 0 uses the burn formula: c=0.6, d=0.5 gives 1 - 0.4/0.5 =
                        // 0.2. A d of 0 or less selects 0 before mixing, so the division by d is
                        // discarded there.
                        Vector<int> mask = Vector.GreaterThan(d1, Vector<float>.Zero);
                        Vector<float> newVal = right1 - (right1 - c1) / d1;
                        return MathV.Mix(c1, Vector.ConditionalSelect(mask, newVal, Vector<float>.Zero), ratio);
                    });
                    break;
                }
                case BlendMode.SoftLight:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        Vector<int> mask = Vector.GreaterThan(d1, Vector<float>.Zero);
                        // A d of 0 or less selects 0. Otherwise c=0.5, d=0.25 gives 0.5*0.25 +
                        // 2*0.25*0.5 = 0.375.
                        Vector<float> newVal = (right1 - 2f * d1) * c1 * c1 + 2f * d1 * c1;
                        return MathV.Mix(c1, Vector.ConditionalSelect(mask, newVal, Vector<float>.Zero), ratio);
                    });
                    break;
                }
                case BlendMode.HardLight:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        // Uses the same two branches as Overlay, but the blend layer chooses
                        // between them, and d exactly 0.5 takes the multiply branch.
                        Vector<int> mask = Vector.LessThanOrEqual(d1, new Vector<float>(0.5f));
                        Vector<float> low  = 2f * c1 * d1;
                        Vector<float> high = right1 - 2f * (right1 - c1) * (right1 - d1);
                        return MathV.Mix(c1, Vector.ConditionalSelect(mask, low, high), ratio);
                    });
                    break;
                }
                case BlendMode.PinLight:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        // Below 0.5 the layer can only darken (min with 2d), otherwise only
                        // lighten (max with 2d - 1); c=0.6, d=0.2 gives min(0.6, 0.4) = 0.4.
                        Vector<int> mask = Vector.LessThan(d1, new Vector<float>(0.5f));
                        Vector<float> low  = Vector.Min(c1, 2f * d1);
                        Vector<float> high = Vector.Max(c1, 2f * d1 - right1);
                        return MathV.Mix(c1, Vector.ConditionalSelect(mask, low, high), ratio);
                    });
                    break;
                }
                case BlendMode.GrainMerge:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        // 0.5 is the neutral level here and in GrainExtract: a layer value of 0.5
                        // leaves c unchanged.
                        return MathV.Mix(c1, c1 + d1 - new Vector<float>(0.5f), ratio);
                    });
                    break;
                }
                case BlendMode.GrainExtract:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        return MathV.Mix(c1, c1 - d1 + new Vector<float>(0.5f), ratio);
                    });
                    break;
                }
                case BlendMode.Reflect:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        // Like Dodge but with c squared in the numerator; d at or above 1 selects
                        // 1.
                        Vector<int> mask = Vector.LessThan(d1, right1);
                        Vector<float> newVal = c1 * c1 / (right1 - d1);
                        return MathV.Mix(c1, Vector.ConditionalSelect(mask, newVal, right1), ratio);
                    });
                    break;
                }
                case BlendMode.Glow:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        Vector<int> mask = Vector.LessThan(c1, right1);
                        Vector<float> glow = d1 * d1 / (right1 - c1);
                        // The roles of the maps are swapped: the test is on c and the mix starts
                        // from d, so ratio 0 returns the blend layer rather than the base.
                        return MathV.Mix(d1, Vector.ConditionalSelect(mask, glow, right1), ratio);
                    });
                    break;
                }
                case BlendMode.Phoenix:
                {
                    result = Map.Generate(c, d, (Vector<float> c1, Vector<float> d1) =>
                    {
                        // min - max + 1 equals 1 - |c - d|, so equal inputs give 1 and inputs 0.2
                        // and 0.7 give 0.5.
                        return MathV.Mix(c1, Vector.Min(c1, d1) - Vector.Max(c1, d1) + right1, ratio);
                    });
                    break;
                }
                default:
                {
                    result = c;
                    break;
                }
            }
            return result;
        }

        internal static Map SubtractShadows(Map clip, Map mask, float source = 1f, float offset = 0.0f)
        {
            // Only an offset above 0.93 raises the shadows: offset 1.0 gives specOffset 0.07 and
            // scales them by 1.07, while smaller offsets leave them as they are.
            float specOffset = offset - 0.93f;
            // RemoveHaze's return value is not used, so it acts on the map itself; working on a
            // copy keeps the caller's mask unchanged.
            Map shadows   = mask.Copy();
                shadows.RemoveHaze();
            shadows.GetMinMax(out _, out float shadowMax);
            shadows = shadows.Curve(shadowMax, 1f);
                if(specOffset > 0.0f)
                {
                    shadows *= (specOffset + 1.0f);
                }
                // source scales how much of the prepared shadow map is taken from clip; 0 leaves
                // clip's values, though the Curve below still runs.
                clip    = clip - (shadows * source);
            // The maximum is measured after the subtraction, so the final Curve works from the
            // reduced range.
            clip.GetMinMax(out _, out float max);
            clip    = clip.Curve(max, 1f);
            return clip;
        }
        
        /// <summary>
        /// b feeds AboveMask together with d and is also added to the result scaled by c; e sets
        /// five of the EQ gains to 1 - e, and f sizes the mask blur.
        /// </summary>
        internal static Map AddMaskedDetail(Map a, Map b, float c, float d, float e, float f)
        {
            // f=10 on a 1024-wide map gives f1=7 and a blur of 7*1024/100 = 71.68.
            float f1 = f * 0.7f;
            // The thresholded mask is softened by a blur of f1 percent of the map width.
            Map mask = SurfaceMasks.AboveMask(b, d).GaussianBlur(f1 * b.Width / 100f);
            Map eq = Profiles.GraphicEQ(a, 1f, 1f, 1f - e, 1f - e, 1f - e, 1f - e, 1f - e);
            // Where the mask is high the equalized map is used, elsewhere a. The mask is disposed
            // right after, so it must not be used past this point.
            eq  = MaskTools.Lerp(a, eq, mask);
            mask.Dispose();

            // b is added over the whole map, not through the mask, scaled by c.
            return eq + b * c;
        }
        
        /// <summary>
        /// Adds a filtered copy of b onto a, then restores a's original min/max range.
        /// </summary>
        internal static Map AddFilteredKeepRange(Map a, Map b, float offset)
        {
            // The range is captured before a is reassigned, so it reflects the caller's input map.
            a.GetMinMax(out float min, out float max);
                // The filtered b is copied before adding; this reassignment changes only the local
                // b, not the caller's reference.
                b = Profiles.Filter(b, 0.69f, 0f, 0f, FilterMode.Gaussian, true).Copy();
                // Resolves to the extension Add with offset as the strength, that is Apply in Add
                // mode mixing a toward a + b by offset.
                a = Add(a, b, offset);
            a.GetMinMax(out float newMin, out float newMax);
            // Maps the new range [newMin, newMax] back to the original [min, max], so the offset
            // changes shape rather than the overall height range.
            a = a.Remap(newMin, newMax, min, max);
            return a;
        }
        
        /// <summary>
        /// Splits each input into three frequency bands and keeps, per pixel, the larger (c true)
        /// or smaller (c false) band value of the two inputs, summing the chosen bands. The bands
        /// telescope: the first RemoveScaled result, then the second minus the first, then the
        /// original minus the second. If one input won every comparison, the sum would equal that
        /// input.
        /// </summary>
        internal static Map MergeBands(Map a, Map b, bool c = true)
        {
            Map result = new Map(a.Resolution, 1);
            Resolution resolution = a.Resolution;
            // step is log base 2 of 0.8, about -0.32. divisor is multiplied by it after each band,
            // so the scale passed to RemoveScaled changes between band 0 and band 1.
            float step = MathF.Log(0.8f) / MathF.Log(2f);
            float divisor = 128f;

            Map bandData0 = a.Copy();
            Map bandData1 = b.Copy();
            Map bandData0Previous = bandData0;
            Map bandData1Previous = bandData1;


            for(int band = 0; band < 3; band++)
            {
                float scale = (float)resolution.X / divisor;
                // Band 2 computes no new RemoveScaled map; bandData0 and bandData1 keep the band 1
                // result, which serves as the previous band for the final residual.
                if(band < 2)
                {
                    bandData0 = a.RemoveScaled(scale);
                    bandData1 = b.RemoveScaled(scale);
                }
                // Each task owns one row, so the += on result never has two tasks writing the same
                // pixel. The band loop itself runs in order because each band reads the maps of
                // the previous band.
                System.Threading.Tasks.Parallel.For(0, resolution.Y, (y, _) =>
                {
                    for(int x = 0; x < resolution.X; x++)
                    {
                        float value0;
                        float value1;
                        if(band == 0)
                        {
                            value0 = bandData0[x, y];
                            value1 = bandData1[x, y];
                        }
                        else if(band < 2)
                        {
                            value0 = bandData0[x, y] - bandData0Previous[x, y];
                            value1 = bandData1[x, y] - bandData1Previous[x, y];
                        }
                        else
                        {
                            value0 = a[x, y] - bandData0Previous[x, y];
                            value1 = b[x, y] - bandData1Previous[x, y];
                        }
                        if(c)
                        {
                            result[x, y] += MathF.Max(value0, value1);
                        }
                        else
                        {
                            result[x, y] += MathF.Min(value0, value1);
                        }
                    }
                });
                // These assignments must follow the parallel pass, since that band's rows still
                // read the old previous maps.
                bandData0Previous = bandData0;
                bandData1Previous = bandData1;
                divisor *= step;
            }
            return result;
        }

        /// <summary>
        /// Wrappers without a strength pass ratio 1 and so give the full mode result; Blend at
        /// ratio 1 returns the values of mask.
        /// </summary>
        internal static Map Blend(Map clip, Map mask)
        {
            return Apply(BlendMode.Blend, 1f, clip, mask);
        }
        internal static Map Add(Map clip, Map mask)
        {
            return Apply(BlendMode.Add, 1f, clip, mask);
        }
        internal static Map Screen(Map clip, Map mask)
        {
            return Apply(BlendMode.Screen, 1f, clip, mask);
        }
        internal static Map Subtract(Map clip, Map mask)
        {
            return Apply(BlendMode.Subtract, 1f, clip, mask);
        }
        internal static Map Multiply(Map clip, Map mask)
        {
            return Apply(BlendMode.Multiply, 1f, clip, mask);
        }
        internal static Map Divide(Map clip, Map mask)
        {
            return Apply(BlendMode.Divide, 1f, clip, mask);
        }
        internal static Map Max(Map clip, Map mask)
        {
            return Apply(BlendMode.Max, 1f, clip, mask);
        }
        internal static Map Difference(Map clip, Map mask)
        {
            return Apply(BlendMode.Difference, 1f, clip, mask);
        }
        internal static Map Hypotenuse(Map clip, Map mask)
        {
            return Apply(BlendMode.Hypotenuse, 1f, clip, mask);
        }
        internal static Map Blend(Map clip, Map mask, float info)
        {
            return Apply(BlendMode.Blend, info, clip, mask);
        }
        /// <summary>
        /// Strength info follows the Apply range, where 0 returns the base map.
        /// </summary>
        internal static Map Add(this Map clip, Map mask, float info)
        {
            return Apply(BlendMode.Add, info, clip, mask);
        }
        /// <summary>
        /// Combines the channels of each pixel into a one-channel map (Max keeps the largest).
        /// </summary>
        internal static Map CombineChannels(this Map map, EqLogPixelCombine mode)
        {
            var result = new Map(map.Resolution, 1);
            // Starting from float.MinValue makes the first Zip with MathF.Max return that
            // channel's values unchanged.
            result.Clear(float.MinValue);
            for (int c = 0; c < map.NumberOfChannels; c++)
                result = result.Zip(map.ChannelCopy((RGBAChannels)Math.Min(c, 3)), MathF.Max);
            return result;
        }
        internal static Map Screen(Map clip, Map mask, float info)
        {
            return Apply(BlendMode.Screen, info, clip, mask);
        }
        internal static Map Subtract(Map clip, Map mask, float info)
        {
            return Apply(BlendMode.Subtract, info, clip, mask);
        }
        internal static Map Multiply(Map clip, Map mask, float info)
        {
            return Apply(BlendMode.Multiply, info, clip, mask);
        }
        internal static Map Max(Map clip, Map mask, float info)
        {
            return Apply(BlendMode.Max, info, clip, mask);
        }
        internal static Map Difference(Map clip, Map mask, float info)
        {
            return Apply(BlendMode.Difference, info, clip, mask);
        }
        internal static Map Hypotenuse(Map clip, Map mask, float info)
        {
            return Apply(BlendMode.Hypotenuse, info, clip, mask);
        }
    }
}
