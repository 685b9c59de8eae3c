/*
 * Builds masks from height maps. The band masks (height, aspect, slope and curvature) give 1
 * inside a [min, max] band, fade linearly to 0 across a falloff width outside it, and give 0
 * beyond that; GetCurvature reverses this and marks the band with 0. The slope and normal methods
 * read a 3×3 neighbourhood with weights 3 and 10 and clamp neighbour indices at the borders. The
 * other methods use central differences on a unit domain whose cell spacing is 1 / (resolution −
 * 1). GetCurvature chooses Plan, Profile or MeanCurvature, while CurvatureBandMask feeds
 * FitDerivatives into MinPrincipalCurvature, which combines SurfaceMeanCurvature and
 * GaussianCurvature. Parallel loops read the input and write only their own output cells or rows.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Core
{
    internal static class SurfaceMasks
    {
        /// <summary>
        /// Gives 1 where the clamped height lies in [b, c] and fades linearly over a width d on
        /// either side. Example: b 0.2, c 0.6, d 0.1 gives falloffMax 0.7 and maxFactor 0.1, so a
        /// height of 0.65 maps to 1 − 0.05 / 0.1 = 0.5; a height of 0.15 maps to (0.15 − 0.1) / 0.1
        /// = 0.5. Clamping is applied to a copy, so it does not act on the caller's map.
        /// </summary>
        internal static Map HeightMask(Map a, float b = 0f, float c = 1f, float d = 0f)
        {
            var min = b;
            var max = c;
            var falloff = d;

            var map = a.Copy();
            map = MapEx.Clamp(map);
            var result = new Map(map.Resolution, 1);
            result.Clear();
            // minFactor and maxFactor both work out to d; they are the divisors that turn the
            // distance into the fade into a 0..1 ramp.
            var falloffMax = max + falloff;
            var falloffMin = min - falloff;
            var minFactor = min - falloffMin;
            var maxFactor = falloffMax - max;

            Parallel.For(0, map.Resolution.Area, i =>
            {
                if (map.Data[i] >= min && map.Data[i] <= max)
                {
                    result.Data[i] = 1.0f;
                }

                // The test is written as !(falloff > 0) so that zero, negative and NaN falloffs
                // all skip the fades; cells outside the band then keep the value left by Clear.
                if (!(falloff > 0)) return;

                // The bounds are strict, so a height exactly at falloffMax keeps the cleared value
                // instead of being set to 0 by the ramp.
                if (map.Data[i] > max && map.Data[i] < falloffMax)
                {
                    result.Data[i] = 1.0f - (map.Data[i] - max) / maxFactor;
                }

                if (map.Data[i] < min && map.Data[i] > falloffMin)
                {
                    result.Data[i] = (map.Data[i] - falloffMin) / minFactor;
                }
            });

            return result;
        }

        /// <summary>
        /// Forwards to the ref overload. That overload reads a but never reassigns it, so the
        /// caller's variable is left as it was.
        /// </summary>
        internal static Map RelativeHeightMask(Map a, float b = 0f, float c = 1f, float d = 0f)
        {
            return RelativeHeightMask(ref a, b, c, d);
        }

        /// <summary>
        /// Band limits and falloff are fractions of the highest value in a.Data, which LINQ's Max
        /// finds; an empty Data makes Max throw. Example: peak 200, b 0.25, c 0.75, d 0.1 gives
        /// limits 50 and 150 and edges 30 and 170.
        /// </summary>
        internal static Map RelativeHeightMask(ref Map a, float b = 0f, float c = 1f, float d = 0f)
        {
            var peak = a.Data.Max();
            var vpeak = new Vector<float>(peak);
            var vmax = vpeak * c;
            var vmin = vpeak * b;
            var vfalloff = d * vpeak;
            var vfalloffMax = vmax + vfalloff;
            var vfalloffMin = vmin - vfalloff;
            return Map.Generate(a, vector =>
            {
                // Each lane picks its limit and edge from whether it lies above vmax. Tracing the
                // example: a value of 160 gives 1 − 10 / 20 = 0.5, a value of 40 gives 1 − (−10) /
                // (−20) = 0.5, and a value of 100 gives 1 + 50 / 20, which is clamped to 1.
                var above = Vector.GreaterThan(vector, vmax);
                var edge = Vector.ConditionalSelect(above, vfalloffMax, vfalloffMin);
                var bound = Vector.ConditionalSelect(above, vmax, vmin);
                // The outer Min/Max pair keeps every lane inside [0, 1], so values past an edge go
                // to 0 and values inside the band go to 1.
                return Vector.Min(Vector.Max(new Vector<float>(1f) - (vector - bound) / (edge - bound), new Vector<float>(0f)), new Vector<float>(1f));
            });
        }

        /// <summary>
        /// Shaped like RelativeHeightMask, but here the fade edges sit inside the limits and the numerator adds
        /// bound.
        /// </summary>
        internal static Map InsetRelativeHeightMask(Map a, float b = 0f, float c = 1f, float d = 0f)
        {
            var peak = a.Data.Max();
            var vpeak = new Vector<float>(peak);
            var vmax = vpeak * c;
            var vmin = vpeak * b;
            var vfalloff = d * vpeak;
            // Here the edges move inward from the limits by d × peak, so when c − b is less than
            // 2d the two edges cross.
            var vfalloffMax = vmax - vfalloff;
            var vfalloffMin = vmin + vfalloff;
            return Map.Generate(a, vector =>
            {
                var above = Vector.GreaterThan(vector, vmax);
                var edge = Vector.ConditionalSelect(above, vfalloffMax, vfalloffMin);
                var bound = Vector.ConditionalSelect(above, vmax, vmin);
                return Vector.Min(Vector.Max(new Vector<float>(1f) - (vector + bound) / (edge - bound), new Vector<float>(0f)), new Vector<float>(1f));
            });
        }

        /// <summary>
        /// Marks each cell, channel by channel, with 1 when its value is strictly greater than b. A
        /// value equal to b gives 0. The result keeps the input's channel count.
        /// </summary>
        internal static Map AboveMask(Map a, float b = 0.5f)
        {
            var map = a;
            var thresholdMap = new Map(map.Resolution, map.NumberOfChannels);

            // Parallel.For returns only after every index is done, so the lambda's captured
            // channel variable is not advanced while a channel is being filled.
            for (var channel = 0; channel < map.NumberOfChannels; channel++)
            {
                Parallel.For(0, map.Resolution.Area, i => thresholdMap[channel].Data[i] = map[channel].Data[i] > b ? 1.0f : 0f);
            }

            return thresholdMap;
        }

        /// <summary>
        /// Mirror of AboveMask: 1 where the value is strictly less than b, otherwise 0, per
        /// channel.
        /// </summary>
        internal static Map BelowMask(Map a, float b = 0.5f)
        {
            var map = a;
            var thresholdMap = new Map(map.Resolution, map.NumberOfChannels);

            for (var channel = 0; channel < map.NumberOfChannels; channel++)
            {
                Parallel.For(0, map.Resolution.Area, i => thresholdMap[channel].Data[i] = map[channel].Data[i] < b ? 1.0f : 0f);
            }

            return thresholdMap;
        }

        /// <summary>
        /// Both ends are exclusive, so with the defaults a value of exactly 0.5 or 0.75 gives 0,
        /// and any b ≥ c gives an all-zero map.
        /// </summary>
        internal static Map BetweenMask(Map a, float b = 0.5f, float c = 0.75f)
        {
            var map = a;
            var min = b;
            var max = c;
            var thresholdMap = new Map(map.Resolution, map.NumberOfChannels);

            for (var channel = 0; channel < map.NumberOfChannels; channel++)
            {
                Parallel.For(0, map.Resolution.Area, i =>
                {
                    var x = map[channel].Data[i];
                    thresholdMap[channel].Data[i] = x < max && x > min ? 1.0f : 0f;
                });
            }

            return thresholdMap;
        }

        internal static Map PeakCutoffMask(Map a, float b = 1f)
        {
            var peak = a.Data.Max();
            var vpeak = new Vector<float>(peak);
            // The cutoff level is b times the highest value in a.Data.
            var vmax = vpeak * b;
            var vmin = new Vector<float>(0.0f);
            return Map.Generate(a, vector => Vector.Min(Vector.Max(new Vector<float>(1f) - (vector - vmax) / vmin, new Vector<float>(0f)), new Vector<float>(1f)));
        }

        /// <summary>
        /// Builds an aspect mask. The slope direction at each cell is turned into an angle, passed
        /// through a sine and shifted into 0..1, and then tested against a band. c and d are halved
        /// before use; falloff f is not. Rows are also indexed with Resolution.X, so the loops
        /// cover a square whose side is the width.
        /// </summary>
        internal static Map AspectMask(Map a, float b = 0.0f, float c = 0, float d = 1f, float f = 0f)
        {
            var heights = a;

            var aspectDirection = b;
            var min = c;
            var max = d;
            var falloff = f;

            // Halving means the default band [0, 1] becomes [0, 0.5] on the sine-based value.
            min /= 2f;
            max /= 2f;

            var falloffMax = max + falloff;
            var falloffMin = min - falloff;
            var minFactor = min - falloffMin;
            var maxFactor = falloffMax - max;

            var width = heights.Resolution.X;

            var aspectMap = new Map(heights.Resolution, 1);

            // Both spacings treat the map as a unit square, e.g. width 5 gives 0.25 per cell.
            var ux = 1f / (width - 1f);
            var uy = 1f / (width - 1f);

            for (var y = 0; y < width; y++)
            {
                Parallel.For(0, width, i =>
                {
                    // At a border the missing neighbour is replaced by the cell itself, while the
                    // divisor below stays 2 × ux.
                    var x1 = i == width - 1 ? i : i + 1;
                    var x2 = i == 0 ? i : i - 1;
                    var y1 = y == width - 1 ? y : y + 1;
                    var y2 = y == 0 ? y : y - 1;

                    var height1 = heights.Data[x2 + y * width];
                    var height2 = heights.Data[x1 + y * width];
                    var height3 = heights.Data[i + y2 * width];
                    var height4 = heights.Data[i + y1 * width];

                    var dzdx = (height2 - height1) / (2f * ux);
                    var dzdy = (height4 - height3) / (2f * uy);

                    var length = MathF.Sqrt(dzdx * dzdx + dzdy * dzdy);

                    // The angle between the gradient and the −y direction, in degrees (0..180).
                    var aspect = MathF.Acos(-dzdy / length) * (180f / MathF.PI);

                    // On a flat cell length is 0, so the division gives NaN or infinity and Acos
                    // gives NaN; such cells are treated as angle 0.
                    if (float.IsInfinity(aspect) || float.IsNaN(aspect))
                    {
                        aspect = 0;
                    }

                    var sign = (dzdx > 0) ? 1 : (dzdx < 0) ? -1 : 0;
                    // The sign of dzdx chooses the half-turn. Example with b 0: dzdx −1 and dzdy 0
                    // give 90, and sin 90° → 1 after the remap; dzdx +1 gives 720 − 90 = 630, and
                    // sin 630° = −1 → 0. A flat x-gradient gives 360 + b. b shifts every angle by
                    // b degrees.
                    var aspectValue = 360.0f * (1.0f + sign) - (sign * aspect) + aspectDirection;
                    aspectValue = MathF.Sin(aspectValue * (MathF.PI / 180f));
                    aspectValue = aspectValue * 0.5f + 0.5f;

                    // Sets 1 or 0 first, so cells outside the band are defined even when no fade
                    // applies.
                    if (aspectValue >= min && aspectValue <= max)
                    {
                        aspectMap[i, y] = 1.0f;
                    }
                    else
                    {
                        aspectMap[i, y] = 0;
                    }

                    // Returning from the lambda ends this cell only; the fade ranges below use the
                    // halved limits but the unhalved falloff.
                    if (!(falloff > 0)) return;

                    if (aspectValue > max && aspectValue < falloffMax)
                    {
                        aspectMap[i, y] = 1.0f - (aspectValue - max) / maxFactor;
                    }

                    if (aspectValue < min && aspectValue > falloffMin)
                    {
                        aspectMap[i, y] = (aspectValue - falloffMin) / minFactor;
                    }
                });
            }

            return aspectMap;
        }

        // Slope mask from b degrees upward, fading in over c degrees below b.
        internal static Map SlopeMask(Map a, float b, float c) => SlopeMask(a, b, 90f, c);

        // The value a held within [b, c].
        internal static float Clamp(float a, float b, float c) => Math.Clamp(a, b, c);

        /// <summary>
        /// Slope mask in degrees: 1 for slopes in [b, c], a linear fade over d degrees outside
        /// that, else 0. Rows run in parallel and each fills its own row of a fresh single-channel
        /// map.
        /// </summary>
        internal static Map SlopeMask(Map a, float b, float c, float d)
        {
            var data = a;

            var min = b;
            var max = c;
            var falloff = d;

            var resolution = data.Resolution.X;

            var slopeMap = new Map(data.Resolution, 1);

            // Calculate the adjusted pixel distance based on terrain dimensions
            var slopeCoeff = 4.12f * constants.Terrain.Height / (constants.Terrain.Width / resolution);

            Parallel.For(0, resolution, y =>
            {
                for (var x = 0; x < resolution; x++)
                {
                    // Only one side is clamped per axis: at column 0 the left neighbour becomes
                    // the cell itself, and at the last column the right one does.
                    var x1 = x - 1;
                    var x2 = x + 1;
                    if (x1 < 0) x1 = 0;
                    else if (x2 > resolution - 1) x2 = resolution - 1;

                    var y1 = y - 1;
                    var y2 = y + 1;
                    if (y1 < 0) y1 = 0;
                    else if (y2 > resolution - 1) y2 = resolution - 1;

                    // Window layout: a b c is the row above (y1), d and m flank the cell, and e f
                    // g is the row below (y2).
                    var a = data[x1, y1];
                    var b = data[x, y1];
                    var c = data[x2, y1];
                    var d = data[x1, y];
                    var m = data[x2, y];
                    var e = data[x1, y2];
                    var f = data[x, y2];
                    var g = data[x2, y2];

                    // X is right minus left and Y is upper row minus lower row, with 3-10-3
                    // weights across the three rows or columns.
                    var gradient = new System.Numerics.Vector2
                    {
                        X = 3f * (c + g - a - e) + 10f * (m - d),
                        Y = 3f * (a + c - e - g) + 10f * (b - f)
                    };

                    var slope = gradient.Length();
                    slope *= slopeCoeff;

                    // Atan of a non-negative ratio gives a slope in [0, 90) degrees.
                    slope = MathF.Atan(slope) * (180f / MathF.PI);

                    float slopeValue;
                    if (slope >= min && slope <= max)
                    {
                        slopeValue = 1.0f;
                    }
                    else if (falloff > 0)
                    {
                        // The fade width is d itself, clamped at 0. Example: b 30, d 10 gives 0.5
                        // for 25° and 0 for 15°.
                        slopeValue = slope > max
                            ? MathF.Max(0, 1.0f - (slope - max) / falloff)
                            : MathF.Max(0, 1.0f - (min - slope) / falloff);
                    }
                    else
                    {
                        slopeValue = 0;
                    }

                    slopeMap[x, y] = slopeValue;
                }
            });

            return slopeMap;
        }

        /// <summary>
        /// Slope mask like SlopeMask. It adds b times a plan-curvature term to the slope before
        /// converting to degrees, so the band tests see the adjusted angle.
        /// </summary>
        internal static Map CurvedSlopeMask(Map a, float b, float c, float d, float f)
        {
            var data = a;

            var microAccent = b;
            var min = c;
            var max = d;
            var falloff = f;

            var resolution = data.Resolution.X;

            var slopeMap = new Map(data.Resolution, 1);

            // Calculate the adjusted pixel distance based on terrain dimensions
            var slopeCoeff = 4.12f * constants.Terrain.Height / (constants.Terrain.Width / resolution);

            Parallel.For(0, resolution, y =>
            {
                for (var x = 0; x < resolution; x++)
                {
                    var x1 = Math.Clamp(x - 1, 0, resolution - 1);
                    var x2 = Math.Clamp(x + 1, 0, resolution - 1);
                    var y1 = Math.Clamp(y - 1, 0, resolution - 1);
                    var y2 = Math.Clamp(y + 1, 0, resolution - 1);

                    var a = data[x1, y1];
                    var b = data[x, y1];
                    var c = data[x2, y1];
                    var d = data[x1, y];
                    var center = data[x, y];
                    var m = data[x2, y];
                    var e = data[x1, y2];
                    var f = data[x, y2];
                    var g = data[x2, y2];

                    var gradient = new System.Numerics.Vector2
                    {
                        X = 3f * (c + g - a - e) + 10f * (m - d),
                        Y = 3f * (a + c - e - g) + 10f * (b - f)
                    };

                    var slope = gradient.Length();
                    slope *= slopeCoeff;

                    // Plan curvature
                    var plan = center - 3.39f * (d + b + f + m) - 2.5f * (a + c + e + g);
                    plan *= (4.12f / 3f) * slopeCoeff;

                    // With b = 0 the curvature term drops out and the angle follows the SlopeMask
                    // steps. A negative sum gives a negative angle after Atan, which falls below
                    // the band.
                    slope += plan * microAccent;

                    slope = MathF.Atan(slope) * (180f / MathF.PI);

                    float slopeValue;
                    if (slope >= min && slope <= max)
                    {
                        slopeValue = 1.0f;
                    }
                    else if (falloff > 0)
                    {
                        slopeValue = slope > max
                            ? MathF.Max(0, 1.0f - (slope - max) / falloff)
                            : MathF.Max(0, 1.0f - (min - slope) / falloff);
                    }
                    else
                    {
                        slopeValue = 0;
                    }

                    slopeMap[x, y] = slopeValue;
                }
            });

            return slopeMap;
        }

        /// <summary>
        /// Like the slope masks, but the band is tested on v = s / √(1 + s²), the sine of the slope
        /// angle, which lies in [0, 1). With the defaults [0, 1] every cell scores 1. This method
        /// runs serially, with no Parallel.For.
        /// </summary>
        internal static Map SlopeSineMask(Map a, float b = 0f, float c = 1f, float d = 0f)
        {
            var width = a.Resolution.X;
            var height = a.Resolution.Y;

            var falloffMax = c + d;
            var falloffMin = b - d;
            var minFactor = b - falloffMin;
            var maxFactor = falloffMax - c;

            var curveMap = new Map(a.Resolution, 1);
            // Scales each gradient component by 4.12 times the map resolution on that axis, taken
            // from Resolution converted to a Vector2.
            var cell = new System.Numerics.Vector2(4.12f) * (System.Numerics.Vector2)a.Resolution;

            // Rows are iterated with the width while the y clamp below uses height, so the map is
            // expected to be square.
            for (var y = 0; y < width; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var x1 = x - 1;
                    var x2 = x + 1;
                    var y1 = y - 1;
                    var y2 = y + 1;

                    if (x1 < 0) x1 = 0;
                    else if (x2 > width - 1) x2 = width - 1;

                    if (y1 < 0) y1 = 0;
                    else if (y2 > height - 1) y2 = height - 1;

                    var a0 = a[x1, y1];
                    var a1 = a[x, y1];
                    var a2 = a[x2, y1];
                    var a3 = a[x1, y];
                    var a7 = a[x2, y];
                    var a4 = a[x1, y2];
                    var a5 = a[x, y2];
                    var a6 = a[x2, y2];

                    var slope = new System.Numerics.Vector2
                    {
                        X = 3f * (a2 + a6 - a0 - a4) + 10f * (a7 - a3),
                        Y = 3f * (a0 + a2 - a4 - a6) + 10f * (a1 - a5)
                    };

                    slope *= cell;
                    var simpleSlopeValue = slope.Length();
                    // Example: s = 1 gives v = 1 / √2 ≈ 0.707.
                    var v = simpleSlopeValue / MathF.Sqrt(1f + simpleSlopeValue * simpleSlopeValue);

                    if (v >= b && v <= c)
                    {
                        curveMap[x, y] = 1.0f;
                    }
                    else if (d > 0)
                    {
                        // Fades follow HeightMask's formulas with maxFactor = minFactor = d; past
                        // the fade edges the cell is set to 0 explicitly.
                        if (v > c && v < falloffMax)
                        {
                            curveMap[x, y] = 1.0f - (v - c) / maxFactor;
                        }
                        else if (v < b && v > falloffMin)
                        {
                            curveMap[x, y] = (v - falloffMin) / minFactor;
                        }
                        else
                            curveMap[x, y] = 0;
                    }
                    else
                        curveMap[x, y] = 0;
                }
            }

            return curveMap;
        }

        /// <summary>
        /// Works like SlopeSineMask, but uses central differences on a unit-square domain (cell size 1 / (res
        /// - 1)).
        /// </summary>
        internal static Map UnitSlopeSineMask(Map a, float b = 0f, float c = 1f, float d = 0f)
        {
            var res = a.Resolution.X;

            var falloffMax = c + d;
            var falloffMin = b - d;
            var minFactor = b - falloffMin;
            var maxFactor = falloffMax - c;

            var curveMap = new Map(a.Resolution, 1);
            // Example: res 3 gives ux 0.5; left 0 and right 1 give dzdx = 1 / 1 = 1, so v1 = 1 and
            // v ≈ 0.707.
            var ux = 1f / (res - 1f);
            var uy = 1f / (res - 1f);

            for (var y = 0; y < res; y++)
            {
                for (var x = 0; x < res; x++)
                {
                    // Here x1 is the +1 neighbour and x2 the −1 neighbour, the opposite of the
                    // slope methods' naming.
                    var x1 = x == res - 1 ? x : x + 1;
                    var x2 = x == 0 ? x : x - 1;
                    var y1 = y == res - 1 ? y : y + 1;
                    var y2 = y == 0 ? y : y - 1;

                    var height1 = a[x2, y];
                    var height2 = a[x1, y];
                    var height3 = a[x, y2];
                    var height4 = a[x, y1];

                    var dzdx = (height2 - height1) / (2f * ux);
                    var dzdy = (height4 - height3) / (2f * uy);

                    var v1 = MathF.Sqrt(dzdx * dzdx + dzdy * dzdy);
                    var v = v1 / MathF.Sqrt(1f + v1 * v1);

                    if (v >= b && v <= c)
                    {
                        curveMap[x, y] = 1.0f;
                    }
                    else if (d > 0)
                    {
                        if (v > c && v < falloffMax)
                        {
                            curveMap[x, y] = 1.0f - (v - c) / maxFactor;
                        }
                        else if (v < b && v > falloffMin)
                        {
                            curveMap[x, y] = (v - falloffMin) / minFactor;
                        }
                        else
                            curveMap[x, y] = 0;
                    }
                    else
                        curveMap[x, y] = 0;
                }
            }

            return curveMap;
        }

        /// <summary>
        /// Writes a three-channel normal map, with each component remapped from [−1, 1] to [0, 1].
        /// b scales the terrain height and c scales the Z term; d and f choose the sign flips and
        /// the channel order.
        /// </summary>
        internal static Map NormalMap(Map a, float b = 0.5f, float c = 0.5f, Handedness d = Handedness.Left, UpAxis f = UpAxis.ZUp)
        {
            var data = a;

            var scalar = b;
            var strength = c;
            var handedness = d;
            var upAxis = f;

            var resolution = data.Resolution.X;

            // Initialize the normals map
            var normals = new Map(data.Resolution, 3);

            // Calculate the adjusted pixel distance based on terrain dimensions
            var strengthValue = constants.Terrain.Height * scalar;
            float strengthYValue = constants.Terrain.Height * scalar;
            // Z scale is c × 4.12 / 3 × terrain width / resolution, so the normal's Z grows with
            // the cell width.
            var strengthXZValue = strength * (4.12f / 3f) * constants.Terrain.Width / resolution;

            // Right-handed Z-up negates the Y scale; right-handed Y-up negates the Z scale
            // instead; the left-handed cases are unchanged.
            if (upAxis == UpAxis.ZUp && handedness == Handedness.Right)
            {
                strengthYValue = -strengthYValue;
            }
            else if (upAxis == UpAxis.YUp && handedness == Handedness.Right)
            {
                strengthXZValue = -strengthXZValue;
            }

            // Multiplication below is component-wise: X by the height scale, Y by the signed
            // height scale, Z by the Z scale.
            var normalCoeff = new System.Numerics.Vector3(strengthValue, strengthYValue, strengthXZValue);

            Parallel.For(0, resolution, y =>
            {
                for (var x = 0; x < resolution; x++)
                {
                    var x1 = Math.Max(x - 1, 0);
                    var x2 = Math.Min(x + 1, resolution - 1);

                    var y1 = Math.Max(y - 1, 0);
                    var y2 = Math.Min(y + 1, resolution - 1);

                    var a = data[x1, y1];
                    var b = data[x, y1];
                    var c = data[x2, y1];
                    var d = data[x1, y];
                    // The sample at (x2, y), the right neighbour, is stored in center; X uses it
                    // minus the left neighbour d.
                    var center = data[x2, y];
                    var e = data[x1, y2];
                    var f = data[x, y2];
                    var g = data[x2, y2];

                    var normal = new System.Numerics.Vector3
                    {
                        X = -(3f * (c + g - a - e) + 10f * (center - d)),
                        Y = 3f * (a + c - e - g) + 10f * (b - f),
                        Z = 1f
                    };

                    normal *= normalCoeff;
                    normal = System.Numerics.Vector3.Normalize(normal);

                    // Z-up writes X, Y, Z into R, G, B; Y-up puts Z in G and Y in B, and the
                    // right-handed case writes −Z into G.
                    if (upAxis == UpAxis.ZUp)
                    {
                        normals.R[x, y] = normal.X * 0.5f + 0.5f;
                        normals.G[x, y] = normal.Y * 0.5f + 0.5f;
                        normals.B[x, y] = normal.Z * 0.5f + 0.5f;
                    }
                    else
                    {
                        if (handedness == Handedness.Left)
                        {
                            normals.R[x, y] = normal.X * 0.5f + 0.5f;
                            normals.G[x, y] = normal.Z * 0.5f + 0.5f;
                            normals.B[x, y] = normal.Y * 0.5f + 0.5f;
                        }
                        else
                        {
                            normals.R[x, y] = normal.X * 0.5f + 0.5f;
                            normals.G[x, y] = -normal.Z * 0.5f + 0.5f;
                            normals.B[x, y] = normal.Y * 0.5f + 0.5f;
                        }
                    }
                }
            });

            return normals;
        }

        /// <summary>
        /// Normal map whose loop bounds come from the map resolution.
        /// </summary>
        internal static Map CentralNormalMap(Map a, float b = 0.5f, float c = 0.5f, bool d = false, bool f = false)
        {
            // Builds a three-channel normal map with central differences on a unit domain. d
            // negates X; Y is negated unless f is true. Heights are multiplied by 2 × c before the
            // differences.
            var data = a;

            var flipNormalX = d;
            var flipNormalY = f;
            var scalar = b;
            var strength = c;

            // xt and yt both end up as 2 × c. Example: c 0.5 and res 3 give xt 1 and xs 0.5, so
            // left 0 and right 1 make dzdx = 1.
            var heightScale = strength * 4f;

            var xs = 1f / (data.Resolution.X - 1f);
            var ys = 1f / (data.Resolution.Y - 1f);

            var xt = heightScale / 2f;
            var yt = heightScale / 2f;

            var normals = new Map(data.Resolution, 3);

            for (var y = 0; y < data.Resolution.Y; y += 1)
            {
                for (var x = 0; x < data.Resolution.X; x += 1)
                {
                    var x1 = x == data.Resolution.X - 1 ? x : x + 1;
                    var x2 = x == 0 ? x : x - 1;
                    var y1 = y == data.Resolution.Y - 1 ? y : y + 1;
                    var y2 = y == 0 ? y : y - 1;

                    var height1 = data[x2, y] * xt;
                    var height2 = data[x1, y] * xt;
                    var height3 = data[x, y2] * yt;
                    var height4 = data[x, y1] * yt;

                    var dzdx = (height2 - height1) / (2f * xs);
                    var dzdy = (height4 - height3) / (2f * ys);

                    var normal = new System.Numerics.Vector3(dzdx, dzdy, 1f);

                    if (flipNormalX) normal.X = -normal.X;
                    if (!flipNormalY) normal.Y = -normal.Y;

                    // The input Z is 1, so the normalized Z is in (0, 1]; it is stored without the
                    // 0.5 remap that X and Y get.
                    normal = System.Numerics.Vector3.Normalize(normal);

                    normals[0, x, y] = normal.X * 0.5f + 0.5f;
                    normals[1, x, y] = normal.Y * 0.5f + 0.5f;
                    normals[2, x, y] = normal.Z;
                }
            }

            return normals;
        }

        /// <summary>
        /// Curvature band mask with the reverse polarity: the map starts at 1, cells whose
        /// curvature value lies in [Min, Max / 2] become 0, and the fades rise from 0 at the band
        /// edge to 1 at the falloff edge. Only Max is halved.
        /// </summary>
        public static Map GetCurvature(Map map, float Min, float Max, float Falloff, CurvatureType Type)
        {
            var max = Max / 2f;
            var min = Min;
            var falloff = Falloff;
            var falloffMax = max + falloff;
            var falloffMin = min - falloff;
            var minFactor = min - falloffMin;
            var maxFactor = falloffMax - max;

            var width = map.Resolution.X;
            var height = map.Resolution.Y;

            var curveMap = new Map(map.Resolution, 1);
            curveMap.Clear(1.0f);

            // 0 selects Plan, 1 Profile, 2 MeanCurvature; any other value leaves num at 0.
            var choice = (int)Type;
            var ux = 1f / (width - 1f);
            var uy = 1f / (height - 1f);

            Parallel.For(0, height, y =>
            {
                for (var x = 0; x < width; x++)
                {
                    var x1 = x == width - 1 ? x : x + 1;
                    var x2 = x == 0 ? x : x - 1;
                    var y1 = y == height - 1 ? y : y + 1;
                    var y2 = y == 0 ? y : y - 1;

                    // z5..z8 are the diagonals: z5 (−x, −y), z6 (−x, +y), z7 (+x, −y), z8 (+x,
                    // +y), matching the signs in fxy.
                    var z = map.Data[x + y * width];
                    var z1 = map.Data[x2 + y * width];
                    var z2 = map.Data[x1 + y * width];
                    var z3 = map.Data[x + y2 * width];
                    var z4 = map.Data[x + y1 * width];
                    var z5 = map.Data[x2 + y2 * width];
                    var z6 = map.Data[x2 + y1 * width];
                    var z7 = map.Data[x1 + y2 * width];
                    var z8 = map.Data[x1 + y1 * width];

                    var fx = (z2 - z1) / (2f * ux);
                    var fy = (z4 - z3) / (2f * uy);

                    var fxx = (z2 - 2f * z + z1) / (ux * ux);
                    var fyy = (z4 - 2f * z + z3) / (uy * uy);

                    var fxy = (z8 - z7 - z6 + z5) / (4f * ux * uy);

                    var num = 0f;

                    switch (choice)
                    {
                        case 0:
                            num = Plan(fx, fy, fxx, fyy, fxy);
                            break;
                        case 1:
                            num = Profile(fx, fy, fxx, fyy, fxy);
                            break;
                        case 2:
                            num = MeanCurvature(fx, fy, fxx, fyy, fxy);
                            break;
                    }

                    // Each helper returns a value in [0, 1] where 0.5 means zero curvature, so Min
                    // and Max are given on that scale.
                    if (num >= min && num <= max) curveMap[x, y] = 0f;

                    // continue moves to the next x; cells outside both fades keep 1, or the 0 set
                    // just above.
                    if (!(falloff > 0)) continue;

                    // Example: Min 0.4, Max 1, falloff 0.1 gives max 0.5, and num 0.55 gives 0.05
                    // / 0.1 = 0.5.
                    if (num > max && num < falloffMax)
                        curveMap[x, y] = (num - max) / maxFactor;

                    if (num < min && num > falloffMin)
                        curveMap[x, y] = 1.0f - (num - falloffMin) / minFactor;
                }
            });

            return curveMap;
        }

        /// <summary>
        /// Plan curvature. Truncate values to ~+-128. Then remap to 0-1
        /// </summary>
        private static float Plan(float fx, float fy, float fxx, float fyy, float fxy)
        {
            var num =
                -255f
                * (
                fy * fy * fxx
                + fx * fx * fyy - fx * fy * fxy
                );
            num /= fx * fx + fy * fy;

            if (float.IsInfinity(num) || float.IsNaN(num))
            {
                num = 0;
            }

            if (num < -128f)
            {
                num = -128f;
            }

            if (num > 128f)
            {
                num = 128f;
            }

            num /= 128f;
            num = num * 0.5f + 0.5f;

            return num;
        }

        /// <summary>
        /// Profile curvature. Truncate values to ~+-128. Then remap to 0-1
        /// </summary>
        private static float Profile(float fx, float fy, float fxx, float fyy, float fxy)
        {
            var num =
                -255f
                * (
                fx * fx * fxx + fy * fy * fyy + fx * fy * fxy
                );
            num /= fx * fx + fy * fy;

            if (float.IsInfinity(num) || float.IsNaN(num))
            {
                num = 0;
            }

            if (num < -128f)
            {
                num = -128f;
            }

            if (num > 128f)
            {
                num = 128f;
            }

            num /= 128f;
            num = num * 0.5f + 0.5f;

            return num;
        }

        /// <summary>
        /// Mean curvature: the average of plan and profile curvature.
        /// </summary>
        private static float MeanCurvature(float fx, float fy, float fxx, float fyy, float fxy)
        {
            // Both inputs are already remapped to [0, 1], so their average stays in [0, 1], and
            // 0.5 means both are flat.
            var plan = Plan(fx, fy, fxx, fyy, fxy);

            var profile = Profile(fx, fy, fxx, fyy, fxy);

            return (plan + profile) * 0.5f;
        }

        /// <summary>
        /// Marks cells whose minimum principal curvature lies in [0, 1], with a fade width of b ×
        /// 0.05 beyond each limit. Heights are scaled by the terrain height first. c, when
        /// non-zero, is passed to Smooth on the result.
        /// </summary>
        internal static Map CurvatureBandMask(Map a, float b, float c)
        {
            var heights = a;

            var m_mapsize = heights.Resolution.X;
            var m_terrainHeight = constants.Terrain.Height;

            // Example: b 2 gives falloff 0.1, so a curvature of 1.05 maps to 1 − 0.05 / 0.1 = 0.5.
            var falloff = b * 0.05f;
            var falloffMax = 1.0f + falloff;
            var falloffMin = 0f - falloff;
            var minFactor = 0f - falloffMin;
            var maxFactor = falloffMax - 1.0f;

            var curveMap = new Map(heights.Resolution, 1);
            // Border cells are never visited and stay 1.
            curveMap.Clear(1.0f);

            // The loop starts one cell in from each edge so that FitDerivatives' 3×3 window stays inside the
            // map.
            Parallel.For(1, m_mapsize - 1, y =>
            {
                for (int x = 1; x < m_mapsize - 1; x += 1)
                {
                    // heights is passed by ref only to match the signature; FitDerivatives reads
                    // it and does not reassign it.
                    Core.SurfaceMasks.FitDerivatives(ref heights,
                        x,
                        y,
                        out System.Numerics.Vector2 gradient,
                        out System.Numerics.Vector3 secondDerivatives,
                        m_terrainHeight);

                    var curvature = SurfaceMasks.MinPrincipalCurvature(gradient.X, gradient.Y, secondDerivatives.X, secondDerivatives.Y, secondDerivatives.Z);

                    if (curvature >= 0.0 && curvature <= 1.0)
                    {
                        curveMap[x, y] = 1.0f;
                    }
                    else
                    {
                        curveMap[x, y] = 0f;
                    }

                    if (!(falloff > 0)) continue;

                    // Outside the fade ranges the cell keeps its current value: 1 or 0 as set
                    // just above.
                    curveMap[x, y] = curvature > 1.0f && curvature < falloffMax
                        ? 1.0f - (curvature - 1.0f) / maxFactor
                        : curvature < 0.0f && curvature > falloffMin
                            ? (curvature - falloffMin) / minFactor
                            : curveMap[x, y];
                }
            });
            return c == 0f ? curveMap : curveMap.Smooth(c);
        }

        /// <summary>
        /// Extension that returns HillShade(map) − map, clamped and by default inverted. The input
        /// map is disposed before returning, so callers must not use it afterward. The order
        /// matters: HillShade and the subtraction read map before Dispose runs.
        /// </summary>
        public static Map Occlusion(this Map map, float strength, int octaves, bool invert = true)
        {
            var hillshadeOffset = Maps.HillShade(map, strength, octaves) - map;

            // clamp, invert (optional)
            hillshadeOffset = MapEx.Clamp(hillshadeOffset);

            if (invert)
                hillshadeOffset = hillshadeOffset.Invert();

            map.Dispose();
            return hillshadeOffset;
        }

        /// <summary>
        /// Returns −1, 0 or 1 as a float. NaN fails both comparisons and gives 0.
        /// </summary>
        internal static float Sign(float a)
        {
            int result;
            if (a > 0.0f)
            {
                result = 1;
            }
            else if (a < 0.0f)
            {
                result = -1;
            }
            else
            {
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// a and b are the first derivatives, c and d the second derivatives in x and y, and f the
        /// mixed one. The result is ((1 + b²)c − 2fab + (1 + a²)d) / (2(1 + a² + b²)^1.5), the mean
        /// curvature of a height surface. Example: a = b = f = 0 and c = d = 2 give 4 / 2 = 2.
        /// </summary>
        internal static float SurfaceMeanCurvature(float a, float b, float c, float d, float f)
        {
            var a2 = a * a;
            var b2 = b * b;
            var gradientSq = a2 + b2;
            var numerator = (1f + b2) * c - 2f * f * a * b + (1f + a2) * d;

            var denominator = 2f * MathF.Pow(gradientSq + 1f, 1.5f);

            return SafeMath.Div(numerator, denominator, 1E-06f);
        }

        /// <summary>
        /// (cd − f²) / (1 + a² + b²)². With the same example this gives 4 / 1 = 4.
        /// </summary>
        internal static float GaussianCurvature(float a, float b, float c, float d, float f)
        {
            var a2 = a * a;
            var b2 = b * b;
            var gradientSq = a2 + b2;

            var numerator = c * d - f * f;

            var denominator = MathF.Pow(gradientSq + 1f, 2f);

            return SafeMath.Div(numerator, denominator, 1E-06f);
        }

        /// <summary>
        /// Mean minus the square root of (mean² − Gaussian). Example: mean 2 and Gaussian 4 give 2
        /// − √0 = 2.
        /// </summary>
        internal static float MinPrincipalCurvature(float a, float b, float c, float d, float f)
        {
            var mean = SurfaceMeanCurvature(a, b, c, d, f);

            var gaussian = GaussianCurvature(a, b, c, d, f);

            var discriminant = mean * mean - gaussian;

            var root = SafeMath.Sqrt(discriminant);

            return mean - root;
        }

        /// <summary>
        /// Reads cell (b, c) of map a and multiplies it by d; there is no bounds clamping here.
        /// </summary>
        internal static float ScaledHeight(ref Map a, int b, int c, float d)
        {
            return a[b, c] * d;
        }

        /// <summary>
        /// Estimates first and second derivatives at (b, c) from its 3×3 window, scaled by g, with
        /// a fixed cell size of 3. b and c must be at least one cell from every edge, as
        /// CurvatureBandMask's loop ensures. Every output is negated. Example: heights rising 1 per
        /// column with g 1 give dzdx = 6 / 18 = 1/3, so d.X = −1/3.
        /// </summary>
        internal static void FitDerivatives(ref Map a, int b, int c, out System.Numerics.Vector2 d, out System.Numerics.Vector3 f, float g)
        {
            var cellSize = 3.0f;

            var cellSizeSq = cellSize * cellSize;

            // a1..a3 are row c + 1, a4..a6 row c, and a7..a9 row c − 1, each left to right, so
            // dzdy counts row c + 1 as positive.
            var a1 = ScaledHeight(ref a, b - 1, c + 1, g);

            var a2 = ScaledHeight(ref a, b, c + 1, g);

            var a3 = ScaledHeight(ref a, b + 1, c + 1, g);

            var a4 = ScaledHeight(ref a, b - 1, c, g);

            var a5 = ScaledHeight(ref a, b, c, g);

            var a6 = ScaledHeight(ref a, b + 1, c, g);

            var a7 = ScaledHeight(ref a, b - 1, c - 1, g);

            var a8 = ScaledHeight(ref a, b, c - 1, g);

            var a9 = ScaledHeight(ref a, b + 1, c - 1, g);

            var dzdx = (a3 + a6 + a9 - a1 - a4 - a7) / (6f * cellSize);

            var dzdy = (a1 + a2 + a3 - a7 - a8 - a9) / (6f * cellSize);

            var dzdxx = (a1 + a3 + a4 + a6 + a7 + a9 - 2f * (a2 + a5 + a8)) / (3f * cellSizeSq);

            var dzdyy = (a1 + a2 + a3 + a7 + a8 + a9 - 2f * (a4 + a5 + a6)) / (3f * cellSizeSq);

            // Diagonal pairs: a3 (+x, +y) and a7 (−x, −y) are positive, a1 and a9 negative.
            var dzdxy = (a3 + a7 - a1 - a9) / (4f * cellSizeSq);

            d = new System.Numerics.Vector2(-dzdx, -dzdy);

            f = new System.Numerics.Vector3(-dzdxx, -dzdyy, -dzdxy);
        }
    }
}
