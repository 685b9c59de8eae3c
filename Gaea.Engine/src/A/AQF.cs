/*
 * Computes filters over square float height maps stored row-major in size*size arrays: a windowed
 * maximum (D with one or two radii, and O), a thresholded Euclidean distance field (the
 * seven-argument D), a distance transform seeded by heights (U) and a cone-shaped spread from
 * peaks (N). Each public entry point resets the shared instance buffers and then runs row passes
 * with Parallel.For. Most passes write transposed, so the next row pass covers the original
 * columns. Between passes working and output are swapped by reference, so the order of swaps and
 * passes decides which array is read and which is returned. Nested job classes carry per-call
 * settings and reach the buffers through their owner field.
 */
using System;
using System.Threading.Tasks;

namespace A {
    
	internal sealed class AQF { 
        private int size; 
        /// <summary>
        /// Divisor applied in DistanceFieldJob.Finish, and in N the factor heights are multiplied
        /// by before cone arithmetic.
        /// </summary>
        private float scale; 
        /// <summary>
        /// working and output trade places between passes, so the array a pass reads depends on the
        /// swaps before it.
        /// </summary>
        private float[] working; 
        private float[] output; 
        private float[] source; 
        /// <summary>
        /// In N, the signed column offset from each cell to the cell that supplied its value;
        /// spareOffsets is its swap partner.
        /// </summary>
        private int[] offsets; 
        private int[] spareOffsets; 
        /// <summary>
        /// Per row, the stack of column indices kept by the envelope and max-filter jobs; row r
        /// uses slots from r*size.
        /// </summary>
        private int[] vertices; 
        /// <summary>
        /// Per row, size+1 interval boundaries at stride size+1, because a stack of k columns needs
        /// k+1 boundaries.
        /// </summary>
        private float[] boundaries; 
        public AQF() { 
        } 
         
        public float[] D(float[] heights, int width, float radius) { 
            try { 
                // The caller's radius is multiplied by a factor from KYU.dld before any pass uses
                // it.
                radius *= KYU.dld(8440); 
                size = width; 
                source = heights; 
                vertices = new int[width * width]; 
                boundaries = new float[(width + 1) * width]; 
                // The pass reads this copy, so the caller's heights array is not written here.
                working = heights.Clone() as float[]; 
                output = new float[width * width]; 
                // The transpose, keepMax and transposeSource flags are read from KYU.D and count
                // as set when non-zero.
                MaxFilterPass(radius, KYU.D(8448) != 0, KYU.D(8452) != 0, KYU.D(8456) != 0); 
                return output; 
            } catch(Exception e) { 
                IDU.C(e, this, heights, width, radius); 
                throw; 
            } 
        } 
         
        /// <summary>
        /// Two max-filter passes: the first with preRadius, the second with radius applied to the
        /// first pass's result.
        /// </summary>
        public float[] D(float[] heights, int width, float radius, float preRadius) { 
            float[] swap = default; 
            try { 
                radius *= KYU.dld(8460); 
                preRadius *= KYU.dld(8464); 
                size = width; 
                source = heights; 
                vertices = new int[width * width]; 
                boundaries = new float[(width + 1) * width]; 
                working = heights.Clone() as float[]; 
                output = new float[width * width]; 
                MaxFilterPass(preRadius, KYU.D(8472) != 0, KYU.D(8476) != 0, KYU.D(8480) != 0); 
                // The swap makes the first result the input and reuses the old working array as
                // the second output. Without it, the second pass would re-read the unfiltered
                // copy.
                swap = output; 
                output = working; 
                working = swap; 
                MaxFilterPass(radius, KYU.D(8484) != 0, KYU.D(8488) != 0, KYU.D(8492) != 0); 
                return output; 
            } catch(Exception ex) { 
                IDU.M(ex, this, heights, width, radius, preRadius, swap); 
                throw; 
            } 
        } 
         
        /// <summary>
        /// Two max-filter passes with the same radius, each with its own flag set, writing into one
        /// output array.
        /// </summary>
        public float[] O(float[] heights, int width, float radius) { 
            try { 
                radius *= KYU.dld(8496); 
                size = width; 
                source = heights; 
                vertices = new int[width * width]; 
                boundaries = new float[(width + 1) * width]; 
                working = heights.Clone() as float[]; 
                output = new float[width * width]; 
                MaxFilterPass(radius, KYU.D(8504) != 0, KYU.D(8508) != 0, KYU.D(8512) != 0); 
                // No swap comes first, so this pass reads working again. That array differs from
                // the copy of heights only if the first pass set transposeSource; with keepMax
                // set, it merges into the first pass's output.
                MaxFilterPass(radius, KYU.D(8516) != 0, KYU.D(8520) != 0, KYU.D(8524) != 0); 
                return output; 
            } catch(Exception ex) { 
                IDU.C(ex, this, heights, width, radius); 
                throw; 
            } 
        } 
         
        /// <summary>
        /// Runs MaxFilterJob.Run on every row of working and writes output at row or transposed
        /// positions, depending on transpose.
        /// </summary>
        private void MaxFilterPass(float radius,  bool transpose = false,  bool keepMax = false,  bool transposeSource = false) { 
            try { 
                AQF.MaxFilterJob job = new AQF.MaxFilterJob(); 
                job.owner = this; 
                job.radius = radius; 
                job.transpose = transpose; 
                job.keepMax = keepMax; 
                job.transposeSource = transposeSource; 
                job.transposed = new float[size * size]; 
                if(job.transposeSource) { 
                    job.transposed = new float[size * size]; 
                } 
                // Each row owns size+1 boundary slots.
                job.stride = size + 1; 
                // A row reads only its own row of working and writes its own slices of vertices
                // and boundaries, plus its own row or column of output and transposed, so rows can
                // run in parallel.
                Parallel.For(0, size, new Action<int>(job.Run)); 
                if(job.transposeSource) { 
                    // The transposed copy replaces working only after all rows finish, because
                    // rows still read working during the loop.
                    working = job.transposed; 
                } 
            } catch(Exception ex) { 
                IDU.U(ex, this, radius, transpose, keepMax, transposeSource); 
                throw; 
            } 
        } 
         
        /// <summary>
        /// Builds a distance field: cells above threshold become zero-distance seeds, and every
        /// cell gets its Euclidean distance to the nearest seed, divided by maxDistance and
        /// optionally clamped to 1 and inverted.
        /// </summary>
        public float[] D(float[] heights, int width, float maxDistance = 1f, float threshold = 0.5f,  bool invert = false,  bool invertOutput = false,  bool clamp = false) { 
            try { 
                AQF.DistanceFieldJob job = new AQF.DistanceFieldJob(); 
                job.owner = this; 
                job.size = width; 
                job.invert = invert; 
                job.threshold = threshold; 
                job.clamp = clamp; 
                job.invertOutput = invertOutput; 
                source = heights; 
                working = heights.Clone() as float[]; 
                output = new float[job.size * job.size]; 
                // A non-positive maxDistance is replaced by a value from KYU.dld; scale then holds
                // it as the divisor used in Finish.
                if(maxDistance <= 0f) { 
                    maxDistance = KYU.dld(8540); 
                } 
                // Seed uses job.size, so it does not depend on the size field, which is assigned
                // below.
                Parallel.For(0, job.size, new Action<int>(job.Seed)); 
                vertices = new int[job.size * job.size]; 
                boundaries = new float[(job.size + 1) * job.size]; 
                size = job.size; 
                scale = maxDistance; 
                // ChamferRows leaves squared row distances in output in transposed layout, which
                // is the input EuclideanPass needs. Swapping these two calls would run the
                // envelope on an empty output.
                ChamferRows(); 
                EuclideanPass(); 
                Parallel.For(0, job.size, new Action<int>(job.Finish)); 
                // The result is in working because EnvelopeJob writes there and Finish rewrites it
                // in place.
                return working; 
            } catch(Exception ex) { 
                IDU.I(ex, this, heights, width, maxDistance, threshold, invert, invertOutput, clamp); 
                throw; 
            } 
        } 
         
        /// <summary>
        /// Gives each cell sqrt of the minimum, over all cells, of squared grid distance plus
        /// (size*(1-height))², so a cell of height 1 counts as distance 0.
        /// </summary>
        public float[] U(float[] heights, int width, float maxDistance) { 
            AQF.InverseDistanceJob job; 
            float[] swap = default; 
            try { 
                job = new AQF.InverseDistanceJob(); 
                job.owner = this; 
                job.size = width; 
                source = heights; 
                working = heights.Clone() as float[]; 
                output = new float[job.size * job.size]; 
                Parallel.For(0, job.size, new Action<int>(job.Prepare)); 
                // After Prepare the swap puts the prepared squares in output, which EuclideanPass
                // reads.
                swap = working; 
                working = output; 
                output = swap; 
                vertices = new int[job.size * job.size]; 
                boundaries = new float[(job.size + 1) * job.size]; 
                size = job.size; 
                scale = maxDistance; 
                // The first pass writes working transposed. The swap feeds that back as output, so
                // the second pass covers the original columns and writes working in the original
                // layout.
                EuclideanPass(); 
                swap = working; 
                working = output; 
                output = swap; 
                EuclideanPass(); 
                // Finish takes square roots in place; scale is set above but not read on this
                // path.
                Parallel.For(0, job.size, new Action<int>(job.Finish)); 
                return working; 
            } catch(Exception ex) { 
                IDU.U(ex, this, heights, width, maxDistance, swap); 
                throw; 
            } 
        } 
         
        /// <summary>
        /// Runs ChamferRow once per row; each row writes its own row of working and its own column
        /// of output.
        /// </summary>
        private void ChamferRows() { 
            try { 
                Parallel.For(0, size, new Action<int>(ChamferRow)); 
            } catch(Exception ex) { 
                IDU.D(ex, this); 
                throw; 
            } 
        } 
         
        /// <summary>
        /// Runs EnvelopeJob per row of output, writing the transposed lower envelope into working.
        /// </summary>
        private void EuclideanPass() { 
            try { 
                AQF.EnvelopeJob job = new AQF.EnvelopeJob(); 
                job.owner = this; 
                job.stride = size + 1; 
                Parallel.For(0, size, new Action<int>(job.Run)); 
            } catch(Exception ex) { 
                IDU.D(ex, this); 
                throw; 
            } 
        } 
         
        /// <summary>
        /// Spreads each height as a cone: a cell gets the largest (spread*h - distance)/spread over
        /// nearby sources, or its own value if that is larger.
        /// </summary>
        public float[] N(float[] heights, int width, float spread) { 
            try { 
                source = heights; 
                output = heights.Clone() as float[]; 
                working = new float[width * width]; 
                offsets = new int[width * width]; 
                spareOffsets = new int[width * width]; 
                size = width; 
                scale = spread; 
                // PropagateRows must run first, because SpreadColumns reads its transposed values
                // and offsets.
                PropagateRows(); 
                SpreadColumns(); 
                return output; 
            } catch(Exception ex) { 
                IDU.C(ex, this, heights,  width,  spread); 
                throw; 
            } 
        } 
         
        private void PropagateRows() { 
            float[] swap = default; 
            int[] swapOffsets = default; 
            try { 
                // The swap puts the heights copy in working as input and the zeroed array in
                // output for the transposed result. The offset swap does the same for the two
                // offset arrays.
                swap = working; 
                working = output; 
                output = swap; 
                swapOffsets = offsets; 
                offsets = spareOffsets; 
                spareOffsets = swapOffsets; 
                Parallel.For(0, size, new Action<int>(PropagateRow)); 
            } catch(Exception ex) { 
                IDU.O(ex, this, swap, swapOffsets); 
                throw; 
            } 
        } 
         
        /// <summary>
        /// Euclidean distance between grid points (x, y) and (otherX, otherY); differences 3 and 4
        /// give 5.
        /// </summary>
        private float Distance(int x, int y, int otherX, int otherY) { 
            try { 
                x -= otherX; 
                y -= otherY; 
                return (float)Math.Sqrt(x * x + y * y); 
            } catch(Exception ex) { 
                IDU.U(ex, this, x, y, otherX, otherY); 
                throw; 
            } 
        } 
         
        private void SpreadColumns() { 
            AQF.SpreadJob job; 
            float[] swap = default; 
            int[] swapOffsets = default; 
            try { 
                job = new AQF.SpreadJob(); 
                job.owner = this; 
                // After the swaps, working and offsets hold PropagateRow's transposed results.
                // output holds its forward row values in the original layout, and SpreadJob keeps
                // those as a floor.
                swap = working; 
                working = output; 
                output = swap; 
                swapOffsets = offsets; 
                offsets = spareOffsets; 
                spareOffsets = swapOffsets; 
                // The search half-width in cells is spread rounded up; spread 2.5 gives reach 3.
                job.reach = (int)Math.Ceiling((double)scale); 
                Parallel.For(0, size, new Action<int>(job.Run)); 
            } catch(Exception ex) { 
                IDU.O(ex, this, swap, swapOffsets); 
                throw; 
            } 
        } 
         
        /// <summary>
        /// Two-pass 1D chamfer along a row. With size 4 and row [4,0,4,4], the forward scan gives
        /// [4,0,1,2], and the backward scan writes the squares [1,0,1,4] down column row of output.
        /// </summary>
        private void ChamferRow(int row) { 
            float nearest = default; 
            int column = default; 
            float value = default; 
            int back = default; 
            float backValue = default; 
            try { 
                // Starting at size caps row distances; a row with no zero stays at size
                // throughout.
                nearest = size; 
                for(column = 0; column < size; column += 1) { 
                    value = working[size * row + column]; 
                    if(value <= nearest) { 
                        nearest = value; 
                    } 
                    working[row * size + column] = nearest; 
                    nearest += 1f; 
                } 
                // The backward scan reads the forward minima, so each result is the distance to
                // the nearest zero on either side.
                nearest = size; 
                for(back = size - 1; back >= 0; back -= 1) { 
                    backValue = working[size * row + back]; 
                    if(backValue <= nearest) { 
                        nearest = backValue; 
                    } 
                    // Squared values go to output[column*size + row], transposed for the column
                    // pass.
                    output[back * size + row] = nearest * nearest; 
                    nearest += 1f; 
                } 
            } catch(Exception ex) { 
                IDU.N(ex, this, row, nearest, column, value, back, backValue); 
                throw; 
            } 
        } 
         
        /// <summary>
        /// Forward and backward scans giving each cell max(own value, peak - distance/scale) along
        /// the row, and recording where it came from. With scale 2 and row [0,1,0,0], the output
        /// column is [0.5,1,0.5,0] with offsets [1,0,-1,0].
        /// </summary>
        private void PropagateRow(int row) { 
            int offset = default; 
            float peak = default; 
            int column = default; 
            float candidate = default, value = default; 
            int back = default; 
            float backCandidate = default, backValue = default; 
            try { 
                offset = 0; 
                peak = 0f; 
                for(column = 0; column < size; column += 1) { 
                    // offset is minus the number of columns since the last peak, so the candidate
                    // decays by one scaled unit per column.
                    candidate = peak + offset; 
                    value = scale * working[size * row + column]; 
                    // Only a positive scaled value can start a peak; a tie with the decayed
                    // candidate also restarts, resetting the offset.
                    if(value >= candidate && value > 0f) { 
                        offset = 0; 
                        peak = scale * working[size * row + column]; 
                        candidate = value; 
                    } 
                    // Forward results are written back into working in place, and the backward
                    // scan reads them.
                    working[row * size + column] = candidate / scale; 
                    offsets[row * size + column] = offset; 
                    offset -= 1; 
                } 
                peak = 0f; 
                offset = 0; 
                for(back = size - 1; back >= 0; back -= 1) { 
                    // offset counts columns since the last peak on the right, so the candidate
                    // decays the same way in reverse.
                    backCandidate = peak - offset; 
                    backValue = scale * working[size * row + back]; 
                    if(backValue >= backCandidate && backValue > 0f) { 
                        offset = 0; 
                        peak = backValue; 
                        backCandidate = backValue; 
                        // A backward winner keeps the offset its forward scan recorded, because
                        // its value may itself come from a peak on the left.
                        spareOffsets[back * size + row] = offsets[size * row + back]; 
                        output[back * size + row] = backValue / scale; 
                    } else { 
                        // Otherwise the value decays from the nearest peak on the right, and the
                        // positive offset points to it.
                        spareOffsets[back * size + row] = offset; 
                        output[back * size + row] = backCandidate / scale; 
                    } 
                    offset += 1; 
                } 
            } catch(Exception ex) { 
                IDU.E(ex, this, row, offset, peak, column, candidate, value, back, backCandidate, backValue); 
                throw; 
            } 
        } 
         
        /// <summary>
        /// Per-row sliding maximum built from a stack of columns, each owning an interval of target
        /// positions.
        /// </summary>
        private sealed class MaxFilterJob { 
            public AQF owner; 
            public int stride; 
            public float radius; 
            public bool transpose; 
            public bool keepMax; 
            public bool transposeSource; 
            public float[] transposed; 
            public MaxFilterJob() { 
            } 
             
            /// <summary>
            /// Each target takes the value of the stack column whose interval covers it. With
            /// radius 1.5 and row [1,3,2], column 1 claims from -0.5 and keeps column 2 off until
            /// 2.5, so every target gets 3.
            /// </summary>
            internal void Run(int row) { 
                int top = default; 
                float start = default; 
                int column = default, target = default, index = default; 
                float value = default; 
                try { 
                    top = 0; 
                    owner.vertices[row * owner.size] = 0; 
                    // Column 0 starts owning [-radius, radius].
                    owner.boundaries[row * stride] = -radius; 
                    owner.boundaries[row * stride + 1] = radius; 
                    for(column = 1; column < owner.size; column += 1) { 
                        start = column - radius; 
                        // A column no higher than the top entry can only start where the top's
                        // interval ends. A higher column claims from column - radius.
                        if(owner.working[row * owner.size + column] <= owner.working[row * owner.size + owner.vertices[row * owner.size + top]]) { 
                            start = owner.boundaries[row * stride + top + 1]; 
                        } 
                        // If the new start lies before the top's own start, the higher new column
                        // covers that entry's whole interval, so the entry is popped and the start
                        // is recomputed against the next one.
                        while(start < owner.boundaries[row * stride + top]) { 
                            top -= 1; 
                            start = column - radius; 
                            if(owner.working[row * owner.size + column] <= owner.working[row * owner.size + owner.vertices[row * owner.size + top]]) { 
                                start = owner.boundaries[row * stride + top + 1]; 
                            } 
                        } 
                        top += 1; 
                        owner.vertices[row * owner.size + top] = column; 
                        owner.boundaries[row * stride + top] = start; 
                        owner.boundaries[row * stride + top + 1] = column + radius; 
                    } 
                    top = 0; 
                    for(target = 0; target < owner.size; target += 1) { 
                        // Targets increase, so top only moves forward; the scan is linear per row.
                        for(; owner.boundaries[row * stride + top + 1] < target; ) { 
                            top += 1; 
                        } 
                        // With transpose, the row's results go down column row of output.
                        index = transpose ? target * owner.size + row : row * owner.size + target; 
                        value = owner.working[row * owner.size + owner.vertices[owner.size * row + top]]; 
                        // keepMax merges with whatever output already holds at that index, such as
                        // an earlier pass's result.
                        if(keepMax) { 
                            value = Math.Max(owner.output[index], value); 
                        } 
                        owner.output[index] = value; 
                        if(transposeSource) { 
                            // Copies the unfiltered input transposed for use as the next pass's
                            // working.
                            transposed[target * owner.size + row] = owner.working[row * owner.size + target]; 
                        } 
                    } 
                } catch(Exception ex) { 
                    IDU.I(ex, this, row, top, start, column, target, index, value); 
                    throw; 
                } 
            } 
        } 
         
        /// <summary>
        /// Per-row seeding and finishing steps of the seven-argument distance field.
        /// </summary>
        private sealed class DistanceFieldJob { 
            public AQF owner; 
            public int size; 
            public bool invert; 
            public float threshold; 
            public bool clamp; 
            public bool invertOutput; 
            public DistanceFieldJob() { 
            } 
             
            internal void Seed(int row) { 
                int column = default; 
                try { 
                    for(column = 0; column < size; column += 1) { 
                        // Cells whose value (or 1 - value when inverted) exceeds threshold become
                        // 0, and all others become size. A value equal to threshold is not a seed.
                        owner.working[row * size + column] = (invert ? 1f - owner.working[row * size + column] : owner.working[row * size + column]) > threshold ? 0 : size; 
                    } 
                } catch(Exception ex) { 
                    IDU.O(ex, this, row, column); 
                    throw; 
                } 
            } 
             
            /// <summary>
            /// Turns squared distances into scaled values. A squared distance of 25 with scale 20
            /// gives 5/20 = 0.25, or 0.75 with invertOutput.
            /// </summary>
            internal void Finish(int row) { 
                int column = default; 
                float value = default; 
                try { 
                    for(column = 0; column < size; column += 1) { 
                        owner.working[row * size + column] = (float)Math.Sqrt((double)owner.working[row * size + column]); 
                        value = (float)Math.Max(owner.working[row * size + column] / owner.scale, 0.0); 
                        if(clamp) { 
                            value = Math.Min(value, 1f); 
                        } 
                        owner.working[row * size + column] = invertOutput ? 1f - value : value; 
                    } 
                } catch(Exception ex) { 
                    IDU.C(ex, this, row, column, value); 
                    throw; 
                } 
            } 
        } 
         
        /// <summary>
        /// Per-row steps around U's two envelope passes.
        /// </summary>
        private sealed class InverseDistanceJob { 
            public AQF owner; 
            public int size; 
             
            public InverseDistanceJob() { 
            } 
             
            internal void Prepare(int row) { 
                int column = default; 
                try { 
                    for(column = 0; column < size; column += 1) { 
                        // Height h becomes (size - size*h)²; with size 100 and h 0.75 that is 25²
                        // = 625.
                        owner.working[row * size + column] = size - size * owner.working[row * size + column]; 
                        owner.working[row * size + column] *= owner.working[row * size + column]; 
                    } 
                } catch(Exception ex) { 
                    IDU.O(ex, this, row, column); 
                    throw; 
                } 
            } 
             
            /// <summary>
            /// Converts the squared result of the envelope passes back to a distance.
            /// </summary>
            internal void Finish(int row) { 
                int column = default; 
                try { 
                    for(column = 0; column < size; column += 1) { 
                        owner.working[row * size + column] = (float)Math.Sqrt((double)owner.working[row * size + column]); 
                    } 
                } catch(Exception ex) { 
                    IDU.O(ex, this, row, column); 
                    throw; 
                } 
            } 
        } 
         
        /// <summary>
        /// Per-row lower envelope of parabolas (v - x)² + output[v]. Each cell gets the minimum
        /// over the row, written transposed into working.
        /// </summary>
        private sealed class EnvelopeJob { 
            public AQF owner; 
            public int stride; 
             
            public EnvelopeJob() { 
            } 
             
            internal void Run(int row) { 
                int top = default; 
                float crossing = default; 
                int column = default, target = default; 
                try { 
                    top = 0; 
                    owner.vertices[row * owner.size] = 0; 
                    // The first interval's bounds, and each new right bound below, come from
                    // KYU.dld values.
                    owner.boundaries[row * stride] = KYU.dld(88760); 
                    owner.boundaries[row * stride + 1] = KYU.dld(88768); 
                    for(column = 1; column < owner.size; column += 1) { 
                        // crossing is where the parabola rooted at column meets the one at the top
                        // vertex: ((f(q)+q²) - (f(v)+v²)) / (2q - 2v). For f(0)=0 and f(2)=4 it is
                        // (8-0)/4 = 2.
                        crossing = (owner.output[row * owner.size + column] + column * column - (owner.output[row * owner.size + owner.vertices[row * owner.size + top]] + owner.vertices[row * owner.size + top] * owner.vertices[row * owner.size + top])) / (2f * column - 2f * owner.vertices[row * owner.size + top]); 
                        // A top parabola whose interval would begin at or after the crossing is
                        // hidden by the new one, so it is popped and the crossing recomputed.
                        for(; crossing <= owner.boundaries[row * stride + top]; ) { 
                            top -= 1; 
                            crossing = (owner.output[row * owner.size + column] + column * column - (owner.output[row * owner.size + owner.vertices[row * owner.size + top]] + owner.vertices[row * owner.size + top] * owner.vertices[row * owner.size + top])) / (2f * column - 2f * owner.vertices[row * owner.size + top]); 
                        } 
                        top += 1; 
                        owner.vertices[row * owner.size + top] = column; 
                        owner.boundaries[row * stride + top] = crossing; 
                        owner.boundaries[row * stride + top + 1] = KYU.dld(88804); 
                    } 
                    top = 0; 
                    for(target = 0; target < owner.size; target += 1) { 
                        for(; owner.boundaries[row * stride + top + 1] < target; ) { 
                            top += 1; 
                        } 
                        // Writes the envelope minimum for target at working[target*size + row],
                        // transposing back.
                        owner.working[target * owner.size + row] = (target - owner.vertices[owner.size * row + top]) * (target - owner.vertices[owner.size * row + top]) + owner.output[row * owner.size + owner.vertices[owner.size * row + top]]; 
                    } 
                } catch(Exception ex) { 
                    IDU.M(ex, this, row, top, crossing, column, target); 
                    throw; 
                } 
            } 
        } 
         
        /// <summary>
        /// Column pass of N: it combines each cell's recorded row source with nearby rows to get
        /// Euclidean cone distances.
        /// </summary>
        private sealed class SpreadJob { 
            public int reach; 
            public AQF owner; 
             
            public SpreadJob() { 
            } 
             
            /// <summary>
            /// Here row is an original column. working and offsets are read in transposed layout,
            /// and output is written at the original position [target*size + row].
            /// </summary>
            internal void Run(int row) { 
                int offset = default, column = default, sourceRow = default; 
                float candidate = default, best = default; 
                int target = default, end = default; 
                try { 
                    offset = 0; 
                    for(target = 0; target < owner.size; target += 1) { 
                        best = 0f; 
                        // Candidate sources lie within reach cells of target, clamped to the grid.
                        int start = target - reach < 0 ? 0 : target - reach; 
                        end = target + reach < owner.size - 1 ? target + reach : owner.size - 1; 
                        for(column = start; column <= end; column += 1) { 
                            offset = owner.offsets[owner.size * row + column]; 
                            // offset is the recorded column displacement to the source; sources
                            // farther than reach are skipped. The squared comparison covers both
                            // signs.
                            if(offset * offset <= reach * reach) { 
                                sourceRow = row + offset; 
                                // The source's scaled height minus its Euclidean distance to the
                                // target cell. best starts at 0, so negative candidates never win.
                                candidate = owner.scale * owner.working[owner.size * sourceRow + column] - owner.Distance(column, sourceRow, target, row); 
                                if(candidate >= best) { 
                                    best = candidate; 
                                } 
                            } 
                        } 
                        // The result never falls below the forward row value already in output.
                        owner.output[target * owner.size + row] = Math.Max(best / owner.scale, owner.output[target * owner.size + row]); 
                    } 
                } catch(Exception ex) { 
                    IDU.J(ex, this, row, offset, column, sourceRow, candidate, best, target, end); 
                    throw; 
                } 
            } 
        } 
    }
}
