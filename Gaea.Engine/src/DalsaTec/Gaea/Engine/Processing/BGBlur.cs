/*
 * Blurs a square float heightmap with a box filter whose radius may be fractional, applied as
 * repeated separable passes. Blur copies the input into h0, makes h1 a scratch buffer, and splits
 * the radius into a whole part and a fraction. It then runs each iteration as two passes. Every
 * pass reads only h0, writes a transposed result into h1 and then swaps the two, so after the swap
 * h0 always holds the latest image. The running window sum changes in constant time per pixel: the
 * taps at the window edges are weighted by fract, and supplement moves a tap between fract and
 * full weight. Blur calls only XPass; the vector variants share the same fields and swap, and
 * gather or scatter lanes with a stride of resolution through LoadXFloat and StoreXFloat.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Engine.Processing
{
    /// <summary>
    /// Float version of the separable fractional-radius box blur. It also holds vectorised pass
    /// variants that work with System.Numerics.Vector.
    /// </summary>
    internal class BGBlur
    {
        /// <summary>
        /// Side length of the square map; h0 and h1 each hold resolution*resolution values.
        /// </summary>
        private int resolution;

        /// <summary>
        /// Whole part of the radius: the window has 2*radius+1 full-weight taps around the centre.
        /// </summary>
        private int radius;

        /// <summary>
        /// Fractional part of the radius, used as the weight of the one tap just beyond each side
        /// of the full window.
        /// </summary>
        private float fract;

        /// <summary>
        /// Equals 1 - fract: it is added when an edge tap rises from fract to full weight, and
        /// removed when a full tap drops to fract.
        /// </summary>
        private float supplement;

        /// <summary>
        /// Current source image. Passes only read it, and after each pass's closing swap it holds
        /// that pass's output.
        /// </summary>
        private float[]? h0;

        /// <summary>
        /// Write target of the running pass, swapped with h0 when the pass ends.
        /// </summary>
        private float[]? h1;

        /// <summary>
        /// The input array is cloned and never modified. Each iteration does two transposing
        /// passes, blurring rows and then columns.
        /// </summary>
        public float[] Blur(float[] h, int resolution, float radius, int iteration = 5)
        {
            this.h0 = h.Clone() as float[];
            this.h1 = new float[resolution * resolution];

            this.resolution = resolution;
            // The cast truncates toward zero, so a radius of 1.5 gives a whole part of 1.
            this.radius = (int)radius;

            // For radius 1.5, fract is 0.5 and supplement is 0.5. The window weight is then
            // 1+1+0.5+0.5+1 = 4, so each output is a quarter of the weighted sum.
            fract = radius - this.radius;
            supplement = 1 - fract;

            // An iteration count of zero or less skips the loop and returns the unblurred copy.
            for (int _ = 0; _ < iteration; _++)
            {
                this.XPass();
                // The second pass restores orientation. Each pass transposes, so a single pass
                // would leave the map mirrored across its diagonal.
                this.XPass();
            }

            // h1 only holds the previous pass's data by now, so it is released and the caller
            // keeps h0 alone.
            this.h1 = null!;

            return this.h0!;
        }

        /// <summary>
        /// Precondition shared by every pass variant: resolution must be at least 2*radius+2, or
        /// the leading loop's right pointer reads past the end of the row.
        /// </summary>
        private void XPass()
        {
            // Normalises by the total window weight, 2*radius + 2*fract + 1.
            float weightSumInv = 1 / (radius + radius + fract + fract + 1);

            // Each task handles one row. Reads come from h0 and writes go to column "begin" of h1,
            // so parallel rows never touch the same output.
            Parallel.For(0, this.resolution, begin =>
            {
                int index = begin * this.resolution;

                // First sample of the row, used as the left padding value until the window has
                // left the padding.
                float tempDown = h0![index];
                float tempCurrent;

                // The left padding counts as radius+1 full copies plus a fractional copy of the
                // first sample. This is clamp-to-edge.
                float filteredPixel = (radius + 1 + this.fract) * tempDown;

                // With the line above, this builds the window centred one pixel before the row
                // start. It holds radius+1+fract padding copies, samples 0 to radius-1 at full
                // weight and sample radius at fract. The first leading step shifts it onto pixel
                // 0.
                for (int i = 0; i < this.radius; i++)
                    filteredPixel += h0[index + i];
                tempCurrent = h0[index + radius];

                filteredPixel += tempCurrent * this.fract;

                // Output for row begin, position x lands at row x, column begin of h1, which is
                // the transposed position.
                int targetIndex = begin;

                // Next real sample to enter on the right. Across the leading and interior loops it
                // ends exactly on the row's last element.
                int rightPointer = index + this.radius + 1;

                // Leading edge: one full padding copy leaves per step, and the right side moves
                // through real samples.
                for (int x = 0; x < this.radius + 1; x++)
                {
                    // Removes one whole padding copy. After radius+1 steps only the fract-weighted
                    // padding tap is left, and the interior loop removes it first.
                    filteredPixel -= tempDown;
                    // The previous right edge tap rises from fract to full weight.
                    filteredPixel += tempCurrent * this.supplement;

                    tempCurrent = h0[rightPointer];
                    rightPointer += 1;

                    filteredPixel += tempCurrent * this.fract;

                    // Scaling by weightSumInv turns the weighted sum into a mean, so a constant
                    // row stays constant.
                    h1![targetIndex] = filteredPixel * weightSumInv;
                    targetIndex += resolution;
                }

                // Left samples start at the row's first element, which enters as the fractional
                // left tap once the padding is gone.
                int leftPointer = index;
                // Interior loop: the departing left tap changes from fractional to full removal.
                // The arriving right tap is added as supplement, then the new edge as fract.
                for (int x = this.radius + 1; x < this.resolution - this.radius - 1; x++)
                {
                    // The current fractional left tap leaves the window completely.
                    filteredPixel -= tempDown * this.fract;

                    tempDown = h0[leftPointer];
                    leftPointer += 1;

                    // The next sample keeps only fract weight, so the supplement share of its full
                    // weight is taken off.
                    filteredPixel -= tempDown * this.supplement;

                    filteredPixel += tempCurrent * this.supplement;

                    tempCurrent = h0[rightPointer];
                    rightPointer += 1;

                    filteredPixel += tempCurrent * this.fract;

                    h1![targetIndex] = filteredPixel * weightSumInv;
                    targetIndex += resolution;
                }

                // The right border is padded by repeating the last sample of the row.
                float backPadding = h0[index + this.resolution - 1];

                // Covers the last radius+1 pixels, where the right edge would otherwise read
                // beyond the row.
                for (int x = this.resolution - this.radius - 1; x < this.resolution; x++)
                {
                    filteredPixel -= tempDown * this.fract;

                    tempDown = h0[leftPointer];
                    leftPointer += 1;

                    filteredPixel -= tempDown * this.supplement;

                    filteredPixel += tempCurrent * this.supplement;

                    // From here on every new right tap is the repeated last sample.
                    tempCurrent = backPadding;
                    filteredPixel += tempCurrent * this.fract;

                    h1![targetIndex] = filteredPixel * weightSumInv;
                    targetIndex += resolution;
                }
            });

            (h0, h1) = (h1!, h0!);
        }

        /// <summary>
        /// Vector variant that processes Vector&lt;float&gt;.Count rows at once, gathering lanes
        /// down a column through LoadXFloat. Only rows up to a multiple of the vector width are
        /// processed.
        /// </summary>
        private void XPass_()
        {
            int vectorSize = Vector<float>.Count;
            int widthInVector = this.resolution / vectorSize;

            float weightSumInv = 1 / (radius + radius + fract + fract + 1);

            // Groups run one after another on the calling thread, unlike the Parallel.For in the
            // other passes.
            for (int begin = 0; begin < widthInVector; begin++)
            {
                int rowBegin = begin * vectorSize;
                // Lane p works on row rowBegin+p. LoadXFloat steps by resolution from this row
                // start, so the window still moves along the rows.
                int index = rowBegin * this.resolution;

                Vector<float> tempDownV = this.LoadXFloat(index);
                Vector<float> tempCurrentV;

                Vector<float> filteredPixelV =
                    new Vector<float>(this.radius + 1 + this.fract);
                filteredPixelV =
                    Vector.Multiply(filteredPixelV, tempDownV);

                // Note that the sum starts at i = 0, as in the scalar pass.
                for (int i = 0; i < this.radius; i++)
                {
                    filteredPixelV += this.LoadXFloat(index + i);
                }

                tempCurrentV = this.LoadXFloat(index + this.radius);

                filteredPixelV += tempCurrentV * this.fract;

                int targetIndex = rowBegin;

                int rightPointer = index + this.radius + 1;

                for (int x = 0; x < this.radius + 1; x++)
                {
                    filteredPixelV -= tempDownV;
                    filteredPixelV += tempCurrentV * this.supplement;

                    tempCurrentV = this.LoadXFloat(rightPointer);
                    rightPointer += 1;

                    filteredPixelV += tempCurrentV * this.fract;

                    Vector<float> temp = filteredPixelV * weightSumInv;

                    // CopyTo writes the lanes to consecutive elements of h1, not down a column.
                    temp.CopyTo(h1!, targetIndex);
                    // Row x of h1 receives, in consecutive columns from rowBegin on, the results
                    // for this group's rows. That matches the transposition of the scalar pass.
                    targetIndex += resolution;
                }

                int leftPointer = index;
                for (int x = this.radius + 1; x < this.resolution - this.radius - 1; x++)
                {
                    filteredPixelV -= tempDownV * this.fract;

                    tempDownV = this.LoadXFloat(leftPointer);
                    leftPointer += 1;

                    filteredPixelV -= tempDownV * this.supplement;

                    filteredPixelV += tempCurrentV * this.supplement;

                    tempCurrentV = this.LoadXFloat(rightPointer);
                    rightPointer += 1;

                    filteredPixelV += tempCurrentV * this.fract;

                    Vector<float> temp = filteredPixelV * weightSumInv;

                    temp.CopyTo(h1!, targetIndex);
                    targetIndex += resolution;
                }

                // Lane p gets the last sample of row rowBegin+p as its right padding.
                var backPaddingV = this.LoadXFloat(index + this.resolution - 1);

                for (int x = this.resolution - this.radius - 1; x < this.resolution; x++)
                {
                    filteredPixelV -= tempDownV * this.fract;

                    tempDownV = this.LoadXFloat(leftPointer);
                    leftPointer += 1;

                    filteredPixelV -= tempDownV * this.supplement;

                    filteredPixelV += tempCurrentV * this.supplement;

                    tempCurrentV = backPaddingV;
                    filteredPixelV += tempCurrentV * this.fract;

                    Vector<float> temp = filteredPixelV * weightSumInv;

                    temp.CopyTo(h1!, targetIndex);
                    targetIndex += resolution;
                }
            }

            (h0, h1) = (h1!, h0!);
        }

        /// <summary>
        /// Parallel vector variant. Each lane is one column and the vector steps down rows, so the
        /// window moves vertically. Results are scattered one lane per output row.
        /// </summary>
        private void XPass_2_()
        {
            int vectorSize = Vector<float>.Count;
            int widthInVector = this.resolution / vectorSize;

            float weightSumInv = 1 / (radius + radius + fract + fract + 1);

            // Each task owns its own group of columns and writes only output rows rowBegin to
            // rowBegin+Count-1, so no two tasks write the same element.
            Parallel.For(0, widthInVector, begin =>
            {
                int rowBegin = begin * vectorSize;
                // A column offset into the first row; the vector covers the consecutive columns
                // from rowBegin on.
                int index = rowBegin;

                Vector<float> tempDownV = new Vector<float>(h0!, index);
                Vector<float> tempCurrentV;

                Vector<float> filteredPixelV =
                    new Vector<float>(this.radius + 1 + this.fract);
                filteredPixelV =
                    Vector.Multiply(filteredPixelV, tempDownV);

                for (int i = 0; i < this.radius; i++)
                {
                    filteredPixelV += new Vector<float>(h0!, index);
                    // Moves down one row, so this window runs vertically.
                    index += resolution;
                }

                // The summing loop has advanced index, so it is reset to the first row before the
                // other offsets are taken from it.
                index = rowBegin;
                tempCurrentV = new Vector<float>(h0!, index + this.radius * this.resolution);

                filteredPixelV += tempCurrentV * this.fract;

                // Points at row radius+1 of the same columns.
                int rightPointer = index + (this.radius + 1) * this.resolution;

                for (int x = 0; x < this.radius + 1; x++)
                {
                    filteredPixelV -= tempDownV;
                    filteredPixelV += tempCurrentV * this.supplement;

                    tempCurrentV = new Vector<float>(h0!, rightPointer);
                    rightPointer += resolution;

                    filteredPixelV += tempCurrentV * this.fract;

                    Vector<float> temp = filteredPixelV * weightSumInv;

                    // Output element (rowBegin + p, x) keeps the transposition of the scalar pass:
                    // the column position becomes the output row position.
                    var tempIndexX = x + this.resolution * rowBegin;
                    for (int p = 0; p < vectorSize; p++)
                    {
                        this.h1![tempIndexX] = temp[p];
                        tempIndexX += resolution;
                    }
                }

                int leftPointer = index;
                for (int x = this.radius + 1; x < this.resolution - this.radius - 1; x++)
                {
                    filteredPixelV -= tempDownV * this.fract;

                    tempDownV = new Vector<float>(h0!, leftPointer);
                    leftPointer += resolution;

                    filteredPixelV -= tempDownV * this.supplement;

                    filteredPixelV += tempCurrentV * this.supplement;

                    tempCurrentV = new Vector<float>(h0!, rightPointer);
                    rightPointer += resolution;

                    filteredPixelV += tempCurrentV * this.fract;

                    Vector<float> temp = filteredPixelV * weightSumInv;

                    var tempIndexX = x + this.resolution * rowBegin;
                    for (int p = 0; p < vectorSize; p++)
                    {
                        this.h1![tempIndexX] = temp[p];
                        tempIndexX += resolution;
                    }
                }

                // Last row of this group's columns, used as bottom padding.
                var backPaddingV = new Vector<float>(h0!, index + this.resolution * (this.resolution - 1));

                for (int x = this.resolution - this.radius - 1; x < this.resolution; x++)
                {
                    filteredPixelV -= tempDownV * this.fract;

                    tempDownV = new Vector<float>(h0!, leftPointer);
                    leftPointer += resolution;

                    filteredPixelV -= tempDownV * this.supplement;

                    filteredPixelV += tempCurrentV * this.supplement;

                    tempCurrentV = backPaddingV;
                    filteredPixelV += tempCurrentV * this.fract;

                    Vector<float> temp = filteredPixelV * weightSumInv;

                    var tempIndexX = x + this.resolution * rowBegin;
                    for (int p = 0; p < vectorSize; p++)
                    {
                        this.h1![tempIndexX] = temp[p];
                        tempIndexX += resolution;
                    }
                }
            });

            (h0, h1) = (h1!, h0!);
        }

        /// <summary>
        /// Same as XPass_2_, but stores through StoreXFloat.
        /// </summary>
        private void XPass_2()
        {
            int vectorSize = Vector<float>.Count;
            int widthInVector = this.resolution / vectorSize;

            float weightSumInv = 1 / (radius + radius + fract + fract + 1);

            Parallel.For(0, widthInVector, begin =>
            {
                int rowBegin = begin * vectorSize;
                int index = rowBegin;

                Vector<float> tempDownV = new Vector<float>(h0!, index);
                Vector<float> tempCurrentV;

                Vector<float> filteredPixelV =
                    new Vector<float>(this.radius + 1 + this.fract);
                filteredPixelV =
                    Vector.Multiply(filteredPixelV, tempDownV);

                for (int i = 0; i < this.radius; i++)
                {
                    filteredPixelV += new Vector<float>(h0!, index);
                    index += resolution;
                }

                index = rowBegin;
                tempCurrentV = new Vector<float>(h0!, index + this.radius * this.resolution);

                filteredPixelV += tempCurrentV * this.fract;

                int rightPointer = index + (this.radius + 1) * this.resolution;

                for (int x = 0; x < this.radius + 1; x++)
                {
                    filteredPixelV -= tempDownV;
                    filteredPixelV += tempCurrentV * this.supplement;

                    tempCurrentV = new Vector<float>(h0!, rightPointer);
                    rightPointer += resolution;

                    filteredPixelV += tempCurrentV * this.fract;

                    Vector<float> temp = filteredPixelV * weightSumInv;

                    // StoreXFloat puts lane p at row rowBegin+p, column x, the same layout the
                    // inline loop of XPass_2_ produces.
                    this.StoreXFloat(temp, x + this.resolution * rowBegin);
                }

                int leftPointer = index;
                for (int x = this.radius + 1; x < this.resolution - this.radius - 1; x++)
                {
                    filteredPixelV -= tempDownV * this.fract;

                    tempDownV = new Vector<float>(h0!, leftPointer);
                    leftPointer += resolution;

                    filteredPixelV -= tempDownV * this.supplement;

                    filteredPixelV += tempCurrentV * this.supplement;

                    tempCurrentV = new Vector<float>(h0!, rightPointer);
                    rightPointer += resolution;

                    filteredPixelV += tempCurrentV * this.fract;

                    Vector<float> temp = filteredPixelV * weightSumInv;

                    this.StoreXFloat(temp, x + this.resolution * rowBegin);
                }

                var backPaddingV = new Vector<float>(h0!, index + this.resolution * (this.resolution - 1));

                for (int x = this.resolution - this.radius - 1; x < this.resolution; x++)
                {
                    filteredPixelV -= tempDownV * this.fract;

                    tempDownV = new Vector<float>(h0!, leftPointer);
                    leftPointer += resolution;

                    filteredPixelV -= tempDownV * this.supplement;

                    filteredPixelV += tempCurrentV * this.supplement;

                    tempCurrentV = backPaddingV;
                    filteredPixelV += tempCurrentV * this.fract;

                    Vector<float> temp = filteredPixelV * weightSumInv;

                    this.StoreXFloat(temp, x + this.resolution * rowBegin);
                }
            });

            (h0, h1) = (h1!, h0!);
        }

        /// <summary>
        /// Writes all Vector&lt;float&gt;.Count lanes down a column of h1 with a stride of
        /// resolution.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void StoreXFloat(Vector<float> value, int index)
        {
            // The first four stores are unrolled, so at least four lanes are assumed; the loop
            // below writes any further lanes.
            h1![index] = value[0];
            index += resolution;
            h1![index] = value[1];
            index += resolution;
            h1![index] = value[2];
            index += resolution;
            h1![index] = value[3];
            index += resolution;
            for (int p = 4; p < Vector<float>.Count; p++)
            {
                h1![index] = value[p];
                index += resolution;
            }
        }

        /// <summary>
        /// Gathers Vector&lt;float&gt;.Count vertically spaced samples from h0. The
        /// Vector&lt;float&gt;(float[]) constructor needs at least Vector&lt;float&gt;.Count elements,
        /// so the array holds one sample per lane.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Vector<float> LoadXFloat(int index)
        {
            // Lane p receives h0[index + p*resolution]; for resolution 1024 and index 5, lane 1
            // reads element 1029.
            float[] values = new float[Vector<float>.Count];
            values[0] = h0![index];
            index += resolution;
            values[1] = h0![index];
            index += resolution;
            values[2] = h0![index];
            index += resolution;
            values[3] = h0![index];
            index += resolution;
            for (int p = 4; p < values.Length; p++)
            {
                values[p] = h0![index];
                index += resolution;
            }
            return new Vector<float>(values);
        }
    }
}
