/*
 * Turns an input heightfield into one of four derived maps chosen by a parameter: a shaped slope,
 * a spread slope, a convexity of absolute heights, or a flattened detail map. Process copies the
 * input, runs a chain of row-parallel grid filters on the copy, and sends the result to
 * OutputHeightfield. Each filter treats its array as a square grid of resolution × resolution
 * values laid out row by row, and returns a new array without changing its input. At the borders,
 * a missing neighbour is replaced by the cell's own value. Measure, Level and SmoothFloor are
 * helpers for range measurement, in-place remapping and soft clamping.
 */
namespace Gaea.Layers.Selectors
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.ExceptionServices;
    using System.Numerics;
    using System.Threading.Tasks;
    using Gaea;
    using Gaea.Engine.Core;
    using Gaea.Engine.Core.Cache;
    using Gaea.Engine.Core.Layer;
    using Gaea.Engine.Core.Parameters;
    using Gaea.Engine.Core.Node;
    using Gaea.Engine.Core.Serialize;
    using Gaea.Engine.Core.Types;
    using ImageMagick;
    using LayerData;



    [Serializable]
    public class RoughnessXX : LayerBase
    {
        /// <summary>
        /// Sets the short name and files the node under Selectors; parameters are added later in
        /// InitializeLayer.
        /// </summary>
        public RoughnessXX() : base()
        {
            base.ShortName = "RoughnessXX";

            base.NodeClassification = Gaea.Engine.Core.Node.NodeClass.Selectors;
        }

        // add your layer's default settings
        public override void InitializeLayer()
        {
            try
            {
                var layer = this;

                // initialize parameters by creating the parameter list and adding
                // parameters in the order they should be displayed to the user
                var paramlist = new ParamList();
                paramlist.Add(new PTitle(LockedConstants.RoughnessXXText, BakeStep == 0)
                              .WithDrawLine(Gaea.Graphics.Graph.NodeGraph.DisableTitleLines == false));
                // The choice defaults to LockedConstants.DF_RoughSlopeSlope. Process compares the
                // selected text against these four exact strings, so renaming an entry here
                // without changing Process leaves it matching no branch.
                paramlist.Add(new PChoice(LockedConstants.SlopeTypeText, LockedConstants.DF_RoughSlopeSlope)
                              .WithChoices(new List<string>() { LockedConstants.SlopeTypeSlopeText, LockedConstants.SlopeTypeSpreadText, LockedConstants.SlopeTypeRoughnessText, LockedConstants.SlopeTypeFlattenText }));

                SetParameters(layer, paramlist);
                ValidateDependencies();
                // Raises the property change for the asset channels only after parameters are set
                // and dependencies validated.
                RaisePropertyChanged(OutputAssetChannels(this));
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this);
                throw;
            }
        }

        // process your layer here
        [HandleProcessCorruptedStateExceptions]
        public override bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask)
        {
            // Locals are declared before the try so the outer catch can pass them all to the error
            // log.
            Vector2D res = default(Vector2D);
            int chunkRes = 0;
            float[] data = null;
            float[] finalSlope = null;
            FixedHE fNoise = null;

            try
            {
                #region Setup
                // resX holds the total cell count of the input array, not a row width.
                int resX = h[HidOut].Length;
                res = context.OutputSize;
                // An input smaller than the output grid would make the row-by-row loops below index
                // past resX, so the build fails early instead.
                if (resX < res.X * res.Y)
                {
                    return false;
                }
                #endregion
                // The inner try turns any filter or output failure into a false return without
                // logging; only exceptions outside it reach the outer catch, which logs and
                // rethrows.
                try
                {
                    // The grid is treated as square with OutputSize.X cells per side, and every
                    // filter receives this value as its resolution.
                    chunkRes = context.OutputSize.X;
                    // Filters run on a copy, so the heightfield passed to OutputHeightfield below
                    // keeps its original values.
                    data = (float[])h[HidOut].Clone();
                    // Temp.zeroBuffer stays the result when the choice matches none of the four
                    // options.
                    finalSlope = Temp.zeroBuffer;
                    fNoise = new FixedHE();

                    #region Processing

                    // The four checks are separate ifs, each reading the choice again; only a
                    // branch whose text matches runs, and the last matching one sets finalSlope.
                    if (this.GetValue<string>(LockedConstants.SlopeTypeText) == LockedConstants.SlopeTypeSlopeText)
                    {
                        var slopeData = Slope(data, chunkRes);
                        var slopeDataWithShape = SlopeShaped(slopeData, chunkRes);

                        finalSlope = slopeDataWithShape;
                    }
                    if (this.GetValue<string>(LockedConstants.SlopeTypeText) == LockedConstants.SlopeTypeSpreadText)
                    {
                        var slopeData = Slope(data, chunkRes);
                        var slopeDataWithShape = SlopeShaped(slopeData, chunkRes);
                        // Spread is applied twice, so each cell is influenced by values up to two
                        // cells away.
                        var spreadData = Spread(Spread(slopeDataWithShape, chunkRes), chunkRes);

                        finalSlope = spreadData;
                    }
                    if (this.GetValue<string>(LockedConstants.SlopeTypeText) == LockedConstants.SlopeTypeRoughnessText)
                    {
                        // Roughness takes convexity of the absolute heights directly, with no
                        // slope step.
                        finalSlope = Convexity(Abs(data, chunkRes), chunkRes);
                    }
                    if (this.GetValue<string>(LockedConstants.SlopeTypeText) == LockedConstants.SlopeTypeFlattenText)
                    {
                        // BlurExp with LockedConstants.PerlinMin and PerlinSize gives a smoothed
                        // copy. Subtracting it leaves local detail, which Convexity then measures
                        // and Amplify scales, with chunkRes passed as the multiplication factor.
                        float[] noise = fNoise.BlurExp(data, chunkRes, LockedConstants.PerlinMin, LockedConstants.PerlinSize);
                        finalSlope = Amplify(Convexity(Subtract(data, noise, chunkRes), chunkRes), chunkRes, chunkRes);
                    }

                    #endregion

                    #region Output

                    // Passes the original input heightfield and the mask along with the computed
                    // array.
                    OutputHeightfield(context, LockedConstants.Output, h[HidOut], finalSlope, mask);

                    #endregion

                }
                catch (Exception)
                {
                    return false;
                }


                // Reached only when the inner block finished without an exception.
                return true;
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, context, h, mask, res, chunkRes, data, finalSlope, fNoise);
                throw;
            }
        }

        /// <summary>
        /// Returns, for each cell, the length of the central-difference gradient ((zR − zL)/2, (zB
        /// − zT)/2). The index i·resolution + j makes i the row, so xL and xR are the rows above
        /// and below, and yT and yB are the neighbours within the row. On a ramp rising 0.2 per
        /// row, an inner cell gets 0.4/2 = 0.2, while a top-row cell, whose missing neighbour is
        /// itself, gets 0.1.
        /// </summary>
        public float[] Slope(float[] data, int resolution)
        {
            try
            {
                float[] output = new float[data.Length];

                // Rows run in parallel; each iteration only reads data and writes only its own row
                // of output, so iterations share no written cells.
                Parallel.For(0, resolution, new ParallelOptions { MaxDegreeOfParallelism = 16 }, i =>
                {
                    for (int j = 0; j < resolution; j++)
                    {
                        float xL = i > 0 ? data[i * resolution + j - resolution] : data[i * resolution + j];
                        float xR = i < resolution - 1 ? data[i * resolution + j + resolution] : data[i * resolution + j];
                        float yT = j > 0 ? data[i * resolution + j - 1] : data[i * resolution + j];
                        float yB = j < resolution - 1 ? data[i * resolution + j + 1] : data[i * resolution + j];

                        float dzdx = (xR - xL) / 2;
                        float dzdy = (yB - yT) / 2;

                        float slope = (float)Math.Sqrt(dzdx * dzdx + dzdy * dzdy);

                        output[i * resolution + j] = slope;
                    }
                });

                return output;
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, data, resolution);
                throw;
            }
        }

        /// <summary>
        /// Subtracts a wide-baseline gradient (neighbours two cells away, divided by 4) from the
        /// one-cell central-difference gradient, then clamps to 0..1, so only cells where the slope
        /// steepens locally stay positive. On a uniform ramp rising 0.1 per row, slope is 0.2/2 =
        /// 0.1 and the wide one is 0.4/4 = 0.1, giving 0.
        /// </summary>
        public float[] SlopeShaped(float[] data, int resolution)
        {
            try
            {
                float[] output = new float[data.Length];

                float mtr = 1024f / resolution;

                Parallel.For(0, resolution, new ParallelOptions { MaxDegreeOfParallelism = 512 }, i =>
                {
                    for (int j = 0; j < resolution; j++)
                    {

                        float xL = i > 0 ? data[i * resolution + j - resolution] : data[i * resolution + j];
                        float xR = i < resolution - 1 ? data[i * resolution + j + resolution] : data[i * resolution + j];
                        float yT = j > 0 ? data[i * resolution + j - 1] : data[i * resolution + j];
                        float yB = j < resolution - 1 ? data[i * resolution + j + 1] : data[i * resolution + j];
                        // Near the border, the two-away samples fall back to the one-away values,
                        // which in turn fall back to the centre cell.
                        float xLUL = i > 1 ? data[i * resolution + j - resolution - resolution] : xL;
                        float xRUR = i < resolution - 2 ? data[i * resolution + j + resolution + resolution] : xR;
                        float yTUL = j > 1 ? data[i * resolution + j - 2] : yT;
                        float yBUL = j < resolution - 2 ? data[i * resolution + j + 2] : yB;

                        float dzdx = (xR - xL) / 2;
                        float dzdy = (yB - yT) / 2;
                        float uldzdx = (xRUR - xLUL) / 4;
                        float uldzdy = (yBUL - yTUL) / 4;

                        float slope = (float)Math.Sqrt(dzdx * dzdx + dzdy * dzdy);
                        float slopeul = (float)Math.Sqrt(uldzdx * uldzdx + uldzdy * uldzdy);

                        // Negative results, where the wider gradient is steeper, clamp to 0;
                        // results over 1 clamp to 1.
                        float finslope = slope - slopeul;
                        finslope = finslope > 1 ? 1 : finslope;
                        finslope = finslope < 0 ? 0 : finslope;

                        output[i * resolution + j] = finslope;
                    }
                });

                return output;
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, data, resolution);
                throw;
            }
        }

        /// <summary>
        /// Adds the full neighbour differences across both axes and halves the sum, with no
        /// clamping, so the output can be negative or above 1. A ramp rising 0.1 per row gives (0.2
        /// + 0)/2 = 0.1 on inner cells; a flat area gives 0.
        /// </summary>
        public float[] Convexity(float[] data, int resolution)
        {
            try
            {
                float[] output = new float[data.Length];

                Parallel.For(0, resolution, new ParallelOptions { MaxDegreeOfParallelism = 512 }, i =>
                {
                    for (int j = 0; j < resolution; j++)
                    {

                        float xL = i > 0 ? data[i * resolution + j - resolution] : data[i * resolution + j];
                        float xR = i < resolution - 1 ? data[i * resolution + j + resolution] : data[i * resolution + j];
                        float yT = j > 0 ? data[i * resolution + j - 1] : data[i * resolution + j];
                        float yB = j < resolution - 1 ? data[i * resolution + j + 1] : data[i * resolution + j];

                        float dzdx = xR - xL;
                        float dzdy = yB - yT;

                        float con = (float)(dzdx + dzdy) / 2;

                        output[i * resolution + j] = con;
                    }
                });

                return output;
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, data, resolution);
                throw;
            }
        }

        /// <summary>
        /// Sets each cell to the mean of its four neighbours minus half its own value, clamped to
        /// 0..1. Neighbours of 0.6 around a centre of 0.4 give 0.6 − 0.2 = 0.4. An isolated 1.0
        /// among zeros gives −0.5, clamped to 0, while each of its zero neighbours gets 0.25.
        /// </summary>
        public float[] Spread(float[] data, int resolution)
        {
            try
            {
                float[] output = new float[data.Length];

                Parallel.For(0, resolution, new ParallelOptions { MaxDegreeOfParallelism = 512 }, i =>
                {
                    for (int j = 0; j < resolution; j++)
                    {
                        float dl = i > 0 ? data[i * resolution + j - resolution] : data[i * resolution + j];
                        float dr = i < resolution - 1 ? data[i * resolution + j + resolution] : data[i * resolution + j];
                        float dd = j > 0 ? data[i * resolution + j - 1] : data[i * resolution + j];
                        float du = j < resolution - 1 ? data[i * resolution + j + 1] : data[i * resolution + j];

                        float spr = (float)(dl + dr + dd + du) / 4;
                        float add = (0 - data[i * resolution + j]) / 2;

                        float finSpr = spr + add;

                        finSpr = finSpr > 1 ? 1 : finSpr;
                        finSpr = finSpr < 0 ? 0 : finSpr;

                        output[i * resolution + j] = finSpr;
                    }
                });

                return output;
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, data, resolution);
                throw;
            }
        }

        /// <summary>
        /// Element-wise data1 − data2 computed in SIMD chunks of Vector&lt;float&gt;.Count floats;
        /// both arrays must share the same row layout and resolution.
        /// </summary>
        public float[] Subtract(float[] data1, float[] data2, int resolution)
        {
            try
            {
                float[] output = new float[data1.Length];

                int vectorSize = Vector<float>.Count;

                Parallel.For(0, resolution, new ParallelOptions { MaxDegreeOfParallelism = 512 }, i =>
                {
                    // j advances by the vector width, so each row is covered in whole chunks; the
                    // row width is expected to be a multiple of Vector<float>.Count.
                    for (int j = 0; j < resolution; j += vectorSize)
                    {
                        var vector1 = new Vector<float>(data1, i * resolution + j);
                        var vector2 = new Vector<float>(data2, i * resolution + j);
                        var result = vector1 - vector2;
                        result.CopyTo(output, i * resolution + j);
                    }
                });

                return output;
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, data1, data2, resolution);
                throw;
            }

        }

        /// <summary>
        /// Same chunked row layout as Subtract, with addition instead of subtraction.
        /// </summary>
        public float[] Add(float[] data1, float[] data2, int resolution)
        {
            try
            {
                float[] output = new float[data1.Length];

                int vectorSize = Vector<float>.Count;

                Parallel.For(0, resolution, new ParallelOptions { MaxDegreeOfParallelism = 512 }, i =>
                {
                    for (int j = 0; j < resolution; j += vectorSize)
                    {
                        var vector1 = new Vector<float>(data1, i * resolution + j); ;
                        var vector2 = new Vector<float>(data2, i * resolution + j); ;
                        var result = vector1 + vector2;
                        result.CopyTo(output, i * resolution + j);
                    }
                });

                return output;
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, data1, data2, resolution);
                throw;
            }
        }

        /// <summary>
        /// Chunked absolute value; Process feeds its result to Convexity so negative heights count
        /// by magnitude.
        /// </summary>
        public float[] Abs(float[] data1, int resolution)
        {
            try
            {
                float[] output = new float[data1.Length];

                int vectorSize = Vector<float>.Count;

                Parallel.For(0, resolution, new ParallelOptions { MaxDegreeOfParallelism = 512 }, i =>
                {
                    for (int j = 0; j < resolution; j += vectorSize)
                    {

                        var vector = new Vector<float>(data1, i * resolution + j);

                        var result = Vector.Abs(vector);

                        result.CopyTo(output, i * resolution + j);
                    }
                });

                return output;
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, data1, resolution);
                throw;
            }
        }

        /// <summary>
        /// Multiplies every value by amp in the same chunked layout; an amp of 2 turns 0.3 into
        /// 0.6.
        /// </summary>
        public float[] Amplify(float[] data1, float amp, int resolution)
        {
            try
            {
                float[] output = new float[data1.Length];

                int vectorSize = Vector<float>.Count;

                Parallel.For(0, resolution, new ParallelOptions { MaxDegreeOfParallelism = 512 }, i =>
                {
                    for (int j = 0; j < resolution; j += vectorSize)
                    {
                        var vector = new Vector<float>(data1, i * resolution + j);

                        vector *= amp;

                        vector.CopyTo(output, i * resolution + j);
                    }
                });

                return output;
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, data1, amp, resolution);
                throw;
            }
        }

        /// <summary>
        /// Finds the grid's smallest and largest values in three stages: each parallel row keeps
        /// per-lane running max and min vectors, the rows are folded into one pair of vectors, and
        /// the lanes of that pair are reduced to scalars. The out values are set to 0 before the
        /// try so the catch can read them and pass them to the error log.
        /// </summary>
        public void Measure(float[] data, int resolution, out float max, out float min)
        {
            Vector<float>[] rowMax = null;
            Vector<float>[] rowMin = null;
            Vector<float> measuredMax = default(Vector<float>);
            Vector<float> measuredMin = default(Vector<float>);
            float[] measuredMaxArray = null;
            float[] measuredMinArray = null;
            max = 0f;
            min = 0f;

            try
            {
                int vectorSize = Vector<float>.Count;

                // The lane reduction below starts from the widest float range, so any measured
                // value replaces it.
                min = float.MaxValue;
                max = float.MinValue;

                rowMax = new Vector<float>[resolution];
                rowMin = new Vector<float>[resolution];

                Parallel.For(0, resolution, new ParallelOptions { MaxDegreeOfParallelism = 512 }, i =>
                {
                    // Seeds lie far outside the expected data range, so the first chunk replaces
                    // them.
                    Vector<float> localMax = new Vector<float>(-10000000000000);
                    Vector<float> localMin = new Vector<float>(10000000000000);

                    for (int j = 0; j < resolution; j += vectorSize)
                    {
                        Vector<float> noiseValue = new Vector<float>(data, i * resolution + j);
                        localMax = Vector.Max(localMax, noiseValue); // Update max
                        localMin = Vector.Min(localMin, noiseValue); // Update min
                    }
                    // Each row stores into its own slot, so parallel iterations never write the
                    // same element.
                    rowMax[i] = localMax;
                    rowMin[i] = localMin;
                });

                measuredMax = new Vector<float>(-10000000000000);
                measuredMin = new Vector<float>(10000000000000);

                // Every row is merged into the result.
                for (int i = 0; i < resolution; i++)
                {
                    measuredMax = Vector.Max(measuredMax, rowMax[i]);
                    measuredMin = Vector.Min(measuredMin, rowMin[i]);
                }

                measuredMaxArray = new float[vectorSize];
                measuredMinArray = new float[vectorSize];

                measuredMax.CopyTo(measuredMaxArray);
                measuredMin.CopyTo(measuredMinArray);


                // Collapses the Vector<float>.Count lanes into the single max and min values.
                for (int i = 0; i < vectorSize; i += 1)
                {
                    max = Math.Max(max, measuredMaxArray[i]);
                    min = Math.Min(min, measuredMinArray[i]);
                }
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, data, resolution, max, min, measuredMax, measuredMin, measuredMaxArray, measuredMinArray);
                throw;
            }
        }

        /// <summary>
        /// Linearly remaps the range min..max onto minNew..maxNew in place, overwriting data. With
        /// min 2, max 6 and the defaults, preFrac is 0.25, and a value of 4 becomes (4 − 2) × 0.25
        /// + 0 = 0.5. Nothing clamps, so values outside min..max map outside the new range; if max
        /// equals min, the float division yields infinity or NaN.
        /// </summary>
        public void Level(float[] data, int resolution, float max, float min, float maxNew = 1f, float minNew = 0)
        {
            try
            {
                int vectorSize = Vector<float>.Count;

                // The offset is -min, the multiplier then scales the shifted value, and minNew is
                // added last.
                var preMin = new Vector<float>(-min);
                var postMin = new Vector<float>(minNew);
                var preFrac = (maxNew - minNew) / (max - min);

                Parallel.For(0, resolution, new ParallelOptions { MaxDegreeOfParallelism = 512 }, i =>
                {
                    var yP = i * resolution;
                    for (int j = 0; j < resolution; j += vectorSize)
                    {
                        var vectorM = new Vector<float>(data, yP + j);
                        vectorM = (vectorM + preMin) * preFrac + postMin;

                        vectorM.CopyTo(data, yP + j);
                    }
                });
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, data, resolution, max, min, maxNew, minNew);
                throw;
            }
        }

        /// <summary>
        /// Leaves values at or above threshold unchanged. Below threshold − smoothing/2 it returns
        /// threshold − smoothing. In between it follows a quadratic that meets both ends: threshold
        /// maps to threshold, and threshold − smoothing/2 maps to threshold − smoothing.
        /// </summary>
        public float SmoothFloor(float value, float threshold, float smoothing)
        {
            float transition = default(float);

            try
            {
                if (value < threshold)
                {
                    if (value < threshold - smoothing * 0.5f)
                    {
                        value = threshold - smoothing;
                    }
                    else
                    {
                        // With threshold 1, smoothing 1 and value 0.75: transition = 0.25/0.5 =
                        // 0.5, then 1 − 0.5 = 0.5, squared to 0.25, so the result is 1 + (0.25 −
                        // 1) = 0.25.
                        transition = (threshold - value) / (smoothing * 0.5f);
                        transition = 1.0f - transition;
                        transition *= transition;
                        value = threshold + smoothing * (transition - 1.0f);
                    }
                }

                return value;
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, value, threshold, smoothing, transition);
                throw;
            }
        }

    }
}
