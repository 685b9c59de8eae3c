/*
 * Builds a grayscale mask from a heightfield by merging three masks: a curvature band, a slope
 * band and a simulated water-flow speed. Process computes them in that order, then merges them
 * with BlendRule.Combine and commits the result. The curvature is the smaller principal curvature,
 * found from 3x3 finite-difference derivatives of heights scaled by the project terrain height.
 * The slope comes from central differences, and the flow from a pipe-style water simulation run
 * for one or two iteration counts chosen by Erosion Direction. The curvature helpers read instance
 * fields that Process sets first, while the flow helpers are static and share only the arrays
 * SimulateFlow allocates.
 */
using System;
using System.Collections.Generic;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using ImageMagick;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Deprecated.Tools;
using System.Threading.Tasks;

namespace Gaea.Layers.Render
{
    [Serializable]
    public class Forest : LayerBase
    {
        /// <summary>
        /// Number of rows in the heightfield. GetHeight divides the data length by it to get the
        /// row stride, so it must be set before any derivative is taken.
        /// </summary>
        private int m_height;
        /// <summary>
        /// Project terrain height, truncated to an int, that scales each sample so that curvature
        /// is measured in terrain units.
        /// </summary>
        private int m_terrainHeight;
        /// <summary>
        /// Grid spacing used by the derivative stencils. The constructor sets it to 1, so
        /// derivatives are per pixel.
        /// </summary>
        private int m_cellLength;
        public Forest()
        {
	        m_cellLength = 1;

	        SetFlag(Globals.Extents);
	        InputDisconnected(NodeClass.Input);
	        OutputConnected(1);

            NodeFilter = true;
            AllowsMask = true;

	        DisplayOverride = DisplayFormat.Grayscale;
        }
        public override void InitializeLayer()
        {
            ParamList p = null;

            try
            {
                p = new ParamList();
		        p.Add(new BooleanParameter(Globals.Extents, false));
		        p.Add(new EnumComboParameter("Type", 0, new []{"Smooth", "Sharp", "Sharpest"}));

		        // Iterations takes values from 1 to 20, starting at 2.
		        p.Add(new FloatSliderParameter("Iterations", 2, 1, 20, false));
		        p.Add(new BooleanParameter("Iteration Scaling",false));
		        // Process turns this into a slope threshold of 1 minus the value, so the 0 to 2
		        // range maps to thresholds from 1 down to -1.
		        p.Add(new FloatSliderParameter("Altitude Limit", 1, 0, 2, false));
		        p.Add(new FloatSliderParameter("Talus Ratio", 0.9f, 0, 2, false));

		        p.Add(new FloatSliderParameter("Flow Influence",0.1f,0,1,false));
		        // Process reads the index: 0 runs the 10- and 20-step flow passes, 1 runs the 20-
		        // and 40-step passes, and 2 runs only the 40-step pass.
		        p.Add(new EnumComboParameter("Erosion Direction", 0, new []{ "Both", "Talus", "Flow" }));

                Parameters = p;
                UpdateParameters();
            }
            catch (Exception ex)
            {
                // The parameter list is logged as built so far, which is null if the ParamList
                // constructor itself threw. The bare throw rethrows with the original stack trace.
                ex.LogException(this, p);
                throw;
            }
        }
        public override bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask)
        {
            float[] heightMap = null;
            float[] slopeMask = null;
            float[] flowMask = null;
            float[] output = null;

            try
            {
                // The copy feeds SimulateFlow, which only reads it.
                heightMap = h[0].Data.Clone() as float[];
                var curvatureMask = new float[context.Size.Area];
                // This single-element placeholder stays in place unless the slope pass finishes
                // and replaces it with the flattened slope band.
                slopeMask = new float[1];
                // Starts zero-filled, so the first flow overlay is blended onto zeros.
                flowMask = new float[Globals.PixelCount];

                // The cast truncates, so a terrain height of 1500.7 becomes 1500.
                m_terrainHeight = (int)Globals.Project.Settings.TerrainHeight;

                // Must be assigned before the curvature loop, because every GetHeight call inside
                // it derives the row stride from this field.
                m_height = context.Size.Y;

                try
                {
                    var width = context.Size.X;
                    var height = context.Size.Y;

                    var data = h[0].Data;

                    // Returning false here leaves no output committed.
                    if (Globals.Cancelled)
                    {
                        return false;
                    }

                    // Both loops skip the one-pixel border because GetDerivatives reads all eight
                    // neighbours. Border pixels keep 0 in the curvature mask.
                    Parallel.For(1, height - 1, Globals.GetParallelOptions(8), y =>
                    {
                        for (var x = 1; x < width - 1; ++x)
                        {
                            Vector2 d1;
                            Vector3 d2;

                            GetDerivatives(ref data, x, y, out d1, out d2);

                            // Negating every derivative flips the sign of the mean curvature and
                            // leaves the Gaussian curvature unchanged. So this value is the
                            // negative of the larger principal curvature of the unnegated surface,
                            // and the band test below selects pixels where that curvature lies
                            // between 0.3 and 0.5.
                            var curvature = MinimalCurvature(d1.X, d1.Y, d2.x, d2.y, d2.z);
                            var index = y * width + x;

                            // If rounding makes the square-root argument in MinimalCurvature
                            // negative, the result is NaN, both comparisons fail and the pixel
                            // stays 0.
                            if (curvature >= -0.5f && curvature <= -0.3f)
                            {
                                curvatureMask[index] = 1f;
                            }
                        }
                    });
                }
                catch (Exception)
                {
                    throw;
                }

                // With the default Altitude Limit of 1, the threshold is 0 and the fade starts at
                // -0.1. Since sine is never negative, every pixel enters the full band.
                var slopeThreshold = 1f - GetFloat("Altitude Limit");
                var slopeFadeStart = slopeThreshold - 0.1f;
                // This is always 0.1 up to float rounding: with Altitude Limit 0.5, the threshold
                // is 0.5, the fade starts at 0.4 and the range is 0.1.
                var slopeFadeRange = slopeThreshold - slopeFadeStart;

                try
                {
                    var width = context.Size.X;
                    var height = context.Size.Y;
                    var heights = h[0].Data.Clone() as float[];
                    var slopes = new float[width, height];
                    // Spacing in map-normalised units, so gradients are height change per map
                    // width. For width 513, cellX is 1/512; a difference of 0.002 across the two
                    // neighbours gives gradientX = 0.002 / (2/512) = 0.512.
                    var cellX = 1f / (width - 1f);
                    var cellY = 1f / (height - 1f);

                    if (Globals.Cancelled)
                    {
                        return false;
                    }

                    // Slope band: full inside the band, faded towards its edges
                    Parallel.For(0, height, Globals.GetParallelOptions(8), y =>
                    {
                        for (var x = 0; x < width; ++x)
                        {
                            // At an edge, the neighbour index clamps to the pixel itself, so the
                            // difference spans one cell but is still divided by two cells.
                            var right = x == width - 1 ? x : x + 1;
                            var left = x == 0 ? x : x - 1;
                            var down = y == height - 1 ? y : y + 1;
                            var up = y == 0 ? y : y - 1;

                            var heightLeft = heights[left + y * width];
                            var heightRight = heights[right + y * width];
                            var heightUp = heights[x + up * width];
                            var heightDown = heights[x + down * width];

                            var gradientX = (heightRight - heightLeft) / (2f * cellX);
                            var gradientY = (heightDown - heightUp) / (2f * cellY);
                            var gradient = (float)Math.Sqrt(gradientX * gradientX + gradientY * gradientY);
                            // This is the sine of the slope angle, in the range 0 up to but not
                            // including 1. For gradient 0.512 alone, sine = 0.512 / sqrt(1.262) ≈
                            // 0.456.
                            var sine = (float)(gradient / Math.Sqrt(1f + gradient * gradient));

                            if (sine >= slopeThreshold && sine <= 1f)
                            {
                                slopes[x, y] = 1f;
                            }

                            // Runs after the band test and overrides it, so near-vertical slopes
                            // fade to 0. For example, sine 0.95 gives 1 - 0.05/0.1 = 0.5.
                            if (sine > 0.9f && sine < 1f)
                            {
                                slopes[x, y] = 1f - (sine - 0.9f) / 0.1f;
                            }

                            // Ramps up just below the threshold. With threshold 0.5, sine 0.45
                            // gives (0.45 - 0.4) / 0.1 = 0.5. Values below the fade start keep the
                            // array default of 0.
                            if (sine < slopeThreshold && sine > slopeFadeStart)
                            {
                                slopes[x, y] = (sine - slopeFadeStart) / slopeFadeRange;
                            }
                        }
                    });

                    slopeMask = slopes.Flatten();
                }
                catch (Exception)
                {
                }

                var mapWidth = context.Size.X;
                var mapHeight = context.Size.Y;
                var connect = GetInt("Erosion Direction", 0);

                if (connect == 0)
                {
                    // SimulateFlow takes height before width. Each speed map is flattened and
                    // normalised, then overlaid onto the running flow mask, so later passes blend
                    // over earlier ones.
                    var fineFlow = SimulateFlow(mapHeight, mapWidth, 10, ref heightMap).Flatten().Normalize(mapWidth);
                    flowMask = BlendRule.Overlay(flowMask, fineFlow, 1f, 0, false, false);
                }

                if (connect == 0 || connect == 1)
                {
                    var mediumFlow = SimulateFlow(mapHeight, mapWidth, 20, ref heightMap).Flatten().Normalize(mapWidth);
                    flowMask = BlendRule.Overlay(flowMask, mediumFlow, 1f, 0, false, false);
                }

                if (connect == 1 || connect == 2)
                {
                    var coarseFlow = SimulateFlow(mapHeight, mapWidth, 40, ref heightMap).Flatten().Normalize(mapWidth);
                    flowMask = BlendRule.Overlay(flowMask, coarseFlow, 1f, 0, false, false);
                }

                // Render
                output = BlendRule.Combine(ref flowMask, ref slopeMask, 1f, 0);
                output = BlendRule.Combine(ref curvatureMask, ref output, 1f, 0);
                Commit(context, "Output", h[0], new Heightfield(output), mask, false);

                return true;
            }
            catch (Exception ex)
            {
                ex.LogException(this, context, h, mask, heightMap, slopeMask, flowMask, output);
                throw;
            }
        }
        /// <summary>
        /// Mean curvature of the surface z = f(u, v) from its first and second partial derivatives.
        /// Since gradient is never negative, the denominator is at least 2.
        /// </summary>
        private float MeanCurvature(float Fu, float Fv, float Fuu, float Fvv, float Fuv)
        {
            var fu2 = Fu * Fu;
            var fv2 = Fv * Fv;
            var gradient = fu2 + fv2;
            var numerator = (1f + fv2) * Fuu - 2f * Fuv * Fu * Fv + (1f + fu2) * Fvv;
            var denominator = 2f * (float)Math.Pow(gradient + 1f, 1.5);
            return MathUtil.SafeDivide(numerator, denominator, 0f);
        }
        /// <summary>
        /// Gaussian curvature of the same surface. The denominator (1 + |grad|²)² is at least 1.
        /// </summary>
        private float GaussianCurvature(float Fu, float Fv, float Fuu, float Fvv, float Fuv)
        {
            var gradient = Fu * Fu + Fv * Fv;
            var numerator = Fuu * Fvv - Fuv * Fuv;
            var denominator = (float)Math.Pow(gradient + 1f, 2.0);
            return MathUtil.SafeDivide(numerator, denominator, 0f);
        }
        /// <summary>
        /// Smaller principal curvature, H - sqrt(H² - K), where a and b are the first derivatives
        /// and c, d and e are Fuu, Fvv and Fuv.
        /// </summary>
        private float MinimalCurvature(float a, float b, float c, float d, float e)
        {
            var mean = MeanCurvature(a, b, c, d, e);
            var gaussian = GaussianCurvature(a, b, c, d, e);
	        return mean - (float)Math.Sqrt(mean * mean - gaussian);
        }
        /// <summary>
        /// Row-major lookup whose stride is the data length divided by m_height. For 512x256 data,
        /// 131072 / 256 gives 512. Each sample is scaled by m_terrainHeight, so x and y must lie
        /// inside the grid.
        /// </summary>
        protected float GetHeight(ref float[] data, int x, int y)
        {
            return data[y * (data.Length / m_height) + x] * m_terrainHeight;
        }
        /// <summary>
        /// Fits the 3x3 neighbourhood around (x, y): first derivatives subtract the left column
        /// from the right one and the bottom row (y-1) from the top row (y+1), each over six cells.
        /// Second derivatives subtract twice the middle column or row from the outer ones, and the
        /// cross term uses the four corners. Every output is negated before it is returned.
        /// </summary>
        protected void GetDerivatives(ref float[] data, int x, int y, out Vector2 d1, out Vector3 d2)
        {
            float e2x = m_cellLength * m_cellLength;

            float zi_1j1 = GetHeight(ref data, x - 1, y + 1);
            float zij1 = GetHeight(ref data, x, y + 1);
            float zi1j1 = GetHeight(ref data, x + 1, y + 1);
            float zi_1j = GetHeight(ref data, x - 1, y);
            float zij = GetHeight(ref data, x, y);
            float zi1j = GetHeight(ref data, x + 1, y);
            float zi_1j_1 = GetHeight(ref data, x - 1, y - 1);
            float zij_1 = GetHeight(ref data, x, y - 1);
            float zi1j_1 = GetHeight(ref data, x + 1, y - 1);

            float dx = (zi1j1 + zi1j + zi1j_1 - zi_1j1 - zi_1j - zi_1j_1) / (6 * m_cellLength);
            float dy = (zi_1j1 + zij1 + zi1j1 - zi_1j_1 - zij_1 - zi1j_1) / (6 * m_cellLength);
            float dxx = (zi_1j1 + zi1j1 + zi_1j + zi1j + zi_1j_1 + zi1j_1 - 2 * (zij1 + zij + zij_1)) / (3 * e2x);
            float dyy = (zi_1j1 + zij1 + zi1j1 + zi_1j_1 + zij_1 + zi1j_1 - 2 * (zi_1j + zij + zi1j)) / (3 * e2x);
            float dxy = (zi1j1 + zi_1j_1 - zi_1j1 - zi1j_1) / (4 * e2x);

            d1 = new Vector2(-dx, -dy);
            d2 = new Vector3(-dxx, -dyy, -dxy);
        }
        /// <summary>
        /// When the Extents flag is set, round-trips the array through a 16-bit ImageMagick image
        /// resized to the context size and returns the grayscale values read back. Otherwise it
        /// returns the array unchanged.
        /// </summary>
        private float[] ResizeToContext(BuildContext a, float[] b)
        {
	        if (GetBool("Extents", false))
	        {
				using (var input = PerlinWarp.FloatTo16BitMagickImage(b))
				{
                    input.Interpolate = PixelInterpolateMethod.Undefined;
					input.Resize(a.Size.X, a.Size.Y);
                    b = input.Grayscale16();
                }
            }

	        return b;
        }
        /// <summary>
        /// Pipe-model flow on a width-by-height grid. Flux slots 0 to 3 hold the outflow to the
        /// left, right, up and down neighbours. Each iteration finishes every flux update before
        /// any water level changes, because UpdateWater reads its neighbours' flux. The returned
        /// map holds the per-cell flow speed after the final iteration.
        /// </summary>
        private static float[,] SimulateFlow(int height, int width, int iterations, ref float[] heights)
        {
            var water = new float[width, height];
            var flux = new float[width, height, 4];

            // Every cell starts with 0.1 units of water, which is the only water source.
            AddWater(0.1f, water, width, height);

            for (var i = 0; i < iterations; i++)
            {
                UpdateFlux(water, flux, heights, width, height);
                UpdateWater(water, flux, width, height);
                Progress.Report(i, iterations);
            }

            var velocity = new float[width, height];
            ComputeVelocity(velocity, flux, width, height);
            return velocity;
        }
        private static void AddWater(float amount, float[,] water, int width, int height)
        {
            Parallel.For(0, height, y =>
            {
                for (var x = 0; x < width; ++x)
                {
                    water[x, y] += amount;
                }
            });
        }
        /// <summary>
        /// Each outflow adds the difference in water-plus-terrain level to the previous flux and is
        /// clamped at zero. At the grid edge the neighbour is the cell itself, so the difference is
        /// 0 and no outward flux starts there. When heights is empty, the method returns at once
        /// and flux stays zero.
        /// </summary>
        private static void UpdateFlux(float[,] water, float[,,] flux, IReadOnlyList<float> heights, int width, int height)
        {
            if (heights.Count < 1)
            {
                return;
            }

            Parallel.For(0, height, Globals.GetParallelOptions(8), y =>
            {
                for (var x = 0; x < width; ++x)
                {
                    var left = x == 0 ? 0 : x - 1;
                    var right = x == width - 1 ? width - 1 : x + 1;
                    var up = y == 0 ? 0 : y - 1;
                    var down = y == height - 1 ? height - 1 : y + 1;

                    var waterHere = water[x, y];
                    var waterLeft = water[left, y];
                    var waterRight = water[right, y];
                    var waterUp = water[x, up];
                    var waterDown = water[x, down];

                    var terrainHere = heights[x + y * width];
                    var terrainLeft = heights[left + y * width];
                    var terrainRight = heights[right + y * width];
                    var terrainUp = heights[x + up * width];
                    var terrainDown = heights[x + down * width];

                    var diffLeft = waterHere + terrainHere - (waterLeft + terrainLeft);
                    var diffRight = waterHere + terrainHere - (waterRight + terrainRight);
                    var diffUp = waterHere + terrainHere - (waterUp + terrainUp);
                    var diffDown = waterHere + terrainHere - (waterDown + terrainDown);

                    var fluxLeft = Math.Max(0f, flux[x, y, 0] + diffLeft);
                    var fluxRight = Math.Max(0f, flux[x, y, 1] + diffRight);
                    var fluxUp = Math.Max(0f, flux[x, y, 2] + diffUp);
                    var fluxDown = Math.Max(0f, flux[x, y, 3] + diffDown);

                    var total = fluxLeft + fluxRight + fluxUp + fluxDown;

                    // Scales the outflows so they never exceed the water present. For example,
                    // with 0.1 water and a single outflow of 0.2, the scale is 0.5, so all 0.1
                    // leaves to the left.
                    if (total > 0f)
                    {
                        var scale = waterHere / total;

                        if (scale > 1f)
                        {
                            scale = 1f;
                        }

                        if (scale < 0f)
                        {
                            scale = 0f;
                        }

                        flux[x, y, 0] = fluxLeft * scale;
                        flux[x, y, 1] = fluxRight * scale;
                        flux[x, y, 2] = fluxUp * scale;
                        flux[x, y, 3] = fluxDown * scale;
                    }
                    else
                    {
                        flux[x, y, 0] = 0f;
                        flux[x, y, 1] = 0f;
                        flux[x, y, 2] = 0f;
                        flux[x, y, 3] = 0f;
                    }
                }
            });
        }
        /// <summary>
        /// The new level is the water plus the inflow minus the outflow. Inflow is each neighbour's
        /// flux in the opposite slot, for example the left neighbour's right-going flux. Cells on
        /// the border get no inflow from outside the grid, and the level is clamped at 0.
        /// </summary>
        private static void UpdateWater(float[,] water, float[,,] flux, int width, int height)
        {
            Parallel.For(0, height, Globals.GetParallelOptions(8), y =>
            {
                for (var x = 0; x < width; ++x)
                {
                    var outflow = flux[x, y, 0] + flux[x, y, 1] + flux[x, y, 2] + flux[x, y, 3];

                    var inflow = 0f;
                    inflow += x == 0 ? 0f : flux[x - 1, y, 1];
                    inflow += x == width - 1 ? 0f : flux[x + 1, y, 0];
                    inflow += y == 0 ? 0f : flux[x, y - 1, 3];
                    inflow += y == height - 1 ? 0f : flux[x, y + 1, 2];

                    var level = water[x, y] + (inflow - outflow);

                    if (level < 0f)
                    {
                        level = 0f;
                    }

                    water[x, y] = level;
                }
            });
        }
        /// <summary>
        /// Net horizontal flow averages the exchange across the left and right sides, and the
        /// vertical flow likewise averages the sides toward lower and higher y. The cell's speed is
        /// the length of that vector. For example, a steady rightward flux of 0.2 with no return
        /// flow gives velocityX = 0.2. Sides on the grid border count as 0.
        /// </summary>
        private static void ComputeVelocity(float[,] velocity, float[,,] flux, int width, int height)
        {
            Parallel.For(0, height, Globals.GetParallelOptions(8), y =>
            {
                for (var x = 0; x < width; ++x)
                {
                    var fromLeft = x == 0 ? 0f : flux[x - 1, y, 1] - flux[x, y, 0];
                    var toRight = x == width - 1 ? 0f : flux[x, y, 1] - flux[x + 1, y, 0];
                    var fromDown = y == height - 1 ? 0f : flux[x, y + 1, 2] - flux[x, y, 3];
                    var toUp = y == 0 ? 0f : flux[x, y, 2] - flux[x, y - 1, 3];

                    var velocityX = (fromLeft + toRight) * 0.5f;
                    var velocityY = (toUp + fromDown) * 0.5f;

                    velocity[x, y] = (float)Math.Sqrt(velocityX * velocityX + velocityY * velocityY);
                }
            });
        }
        /// <summary>
        /// Min-max rescales the map in place to the 0 to 1 range. For example, min 2 and max 6 map
        /// the value 3 to 0.25. If the range is below 0.001, every cell becomes 0. A map with no
        /// cells is left untouched.
        /// </summary>
        public static void NormalizeMap(float[,] map, int width, int height)
        {
            var min = float.MaxValue;
            var max = float.MinValue;

            for (var x = 0; x < width; ++x)
            for (var y = 0; y < height; ++y)
            {
                var value = map[x, y];
                if (value < min) min = value;
                if (value > max) max = value;
            }

            var range = max - min;

            for (var x = 0; x < width; ++x)
            for (var y = 0; y < height; ++y)
            {
                var value = map[x, y];
                if (range < 0.001f)
                {
                    value = 0f;
                }
                else
                {
                    value = (value - min) / range;
                }

                map[x, y] = value;
            }
        }
    }
}
