/*
 * Builds a chain of grid levels over a square height field and moves values between them. The
 * first constructor wraps the caller's heights and copies the Z component of each vector into yp;
 * the second makes a smaller level that links back to a finer one through yl. D fills a level's
 * heights from its finer level with a 16-tap weighted stencil. O and U go the other way: they
 * blend four coarse samples per fine cell and write the result into the finer level's yo, and O
 * also applies an exponential correction. Each pass runs rows in parallel, and every row writes
 * only to its own slice of the target arrays.
 */
using System;
using System.Numerics;

namespace A
{
    internal sealed class XCF
    {
        /// <summary>
        /// Side length of this level; every array here is read row-major as size * y + x, so each
        /// must hold at least size * size entries.
        /// </summary>
        private int size;
        /// <summary>
        /// On a level built from a finer one, this is that finer level: D reads it, and O and U
        /// write into it.
        /// </summary>
        public XCF yl;
        public float[] ym;
        /// <summary>
        /// Filled only by O on the next coarser level; neither constructor copies data into it.
        /// </summary>
        public float[] yn;
        /// <summary>
        /// Not set by either constructor; O or U on the next coarser level allocates and fills it,
        /// so on the level with no coarser neighbour it must be assigned before GetResult reads it.
        /// </summary>
        public float[] yo;
        public float[] yp;

        /// <summary>
        /// Wraps heights as given, without copying, so later writes to ym reach the caller's array;
        /// heights and vectors must each hold resolution * resolution entries.
        /// </summary>
        public XCF(float[] heights, Vector3[] vectors, int resolution)
        {
            NormalZCopier copier = new NormalZCopier();
            copier.Size = resolution;
            copier.Vectors = vectors;
            copier.Owner = this;
            size = copier.Size;
            ym = heights;
            yn = IVB.D(copier.Size * copier.Size);
            yl = YCB.D;
            // yp exists on every level; without vectors it stays zero, as on the coarser levels.
            yp = IVB.D(copier.Size * copier.Size);
            if (copier.Vectors != null)
            {
                // Each row copies its own Size entries, so rows can run in any order on any
                // thread.
                System.Threading.Tasks.Parallel.For(KYU.D(17484), copier.Size, new Action<int>(copier.CopyRow));
            }

        }

        /// <summary>
        /// The new level's arrays belong to it alone, while yl keeps a reference to the finer
        /// level; ym only holds data after D runs.
        /// </summary>
        public XCF(XCF finer)
        {
            // The new side length comes from the finer side length shifted right, so each level
            // built this way is smaller than the level it wraps.
            size = finer.size >> KYU.D(17488);
            ym = IVB.D(size * size);
            yn = IVB.D(size * size);
            yp = IVB.D(size * size);
            yl = finer;
        }

        /// <summary>
        /// Reads yl.ym, which on a level from the second constructor is filled only by that level's
        /// own D, so D calls must run from the finest level toward the coarsest.
        /// </summary>
        public void D()
        {
            try
            {
                // The catch hands the exception to IDU.D with this level, then rethrows it with
                // its stack trace intact.
                System.Threading.Tasks.Parallel.For(KYU.D(16956), size, new Action<int>(DownsampleRow));
            }
            catch (Exception ex)
            {
                IDU.D(ex, this);
                throw;
            }
        }

        /// <summary>
        /// Maps fine cell (x, y) to coarse cell (x0, y0) and blends four coarse values of yo with
        /// fixed weights. The partner cell x1 may fall just outside the grid; GetResult clamps it
        /// back in.
        /// </summary>
        private float UpsampleResult(int x, int y)
        {
            int x0 = 0;
            int y0 = 0;
            int x1 = 0;
            int y1 = 0;
            try
            {
                x0 = x >> KYU.D(16960);
                y0 = y >> KYU.D(16964);
                // x1 moves away from x0 by an amount set by the masked low bits of x, so the
                // partner sample lies on the side the fine cell is nearest to.
                x1 = x0 - KYU.D(16968) + KYU.D(16972) * (x & KYU.D(16976));
                y1 = y0 - KYU.D(16980) + KYU.D(16984) * (y & KYU.D(16988));
                // The four weighted samples are summed and divided by one constant, so the same
                // cell can be recomputed from any thread with the same result.
                return (KYU.dld(16992) * GetResult(x0, y0) + KYU.dld(16996) * GetResult(x1, y0) + KYU.dld(17000) * GetResult(x0, y1) + KYU.dld(17004) * GetResult(x1, y1)) / KYU.dld(17008);
            }
            catch (Exception ex)
            {
                IDU.N(ex, this, x, y, x0, y0, x1, y1);
                throw;
            }
        }

        /// <summary>
        /// Same stencil as UpsampleResult, applied to yn.
        /// </summary>
        private float UpsampleSecondary(int x, int y)
        {
            int x0 = 0;
            int y0 = 0;
            int x1 = 0;
            int y1 = 0;
            try
            {
                x0 = x >> KYU.D(17064);
                y0 = y >> KYU.D(17068);
                x1 = x0 - KYU.D(17072) + KYU.D(17076) * (x & KYU.D(17080));
                y1 = y0 - KYU.D(17084) + KYU.D(17088) * (y & KYU.D(17092));
                return (KYU.dld(17096) * GetSecondary(x0, y0) + KYU.dld(17100) * GetSecondary(x1, y0) + KYU.dld(17104) * GetSecondary(x0, y1) + KYU.dld(17108) * GetSecondary(x1, y1)) / KYU.dld(17112);
            }
            catch (Exception ex)
            {
                IDU.N(ex, this, x, y, x0, y0, x1, y1);
                throw;
            }
        }

        /// <summary>
        /// Same stencil as UpsampleResult, applied to yp.
        /// </summary>
        private float UpsampleNormalZ(int x, int y)
        {
            int x0 = 0;
            int y0 = 0;
            int x1 = 0;
            int y1 = 0;
            try
            {
                x0 = x >> KYU.D(17116);
                y0 = y >> KYU.D(17120);
                x1 = x0 - KYU.D(17124) + KYU.D(17128) * (x & KYU.D(17132));
                y1 = y0 - KYU.D(17136) + KYU.D(17140) * (y & KYU.D(17144));
                return (KYU.dld(17148) * GetNormalZ(x0, y0) + KYU.dld(17152) * GetNormalZ(x1, y0) + KYU.dld(17156) * GetNormalZ(x0, y1) + KYU.dld(17160) * GetNormalZ(x1, y1)) / KYU.dld(17164);
            }
            catch (Exception ex)
            {
                IDU.N(ex, this, x, y, x0, y0, x1, y1);
                throw;
            }
        }
        /// <summary>
        /// Clamps x and y into a band that ends relative to size before indexing, so stencil
        /// neighbours past either edge read border samples instead of leaving the array.
        /// </summary>
        private float GetNormalZ(int x, int y)
        {
            try
            {
                if (x < KYU.D(17168))
                {
                    x = KYU.D(17172);
                }
                else if (x > size - KYU.D(17176))
                {
                    x = size - KYU.D(17180);
                }
                if (y < KYU.D(17184))
                {
                    y = KYU.D(17188);
                }
                else if (y > size - KYU.D(17192))
                {
                    y = size - KYU.D(17196);
                }
                return yp[size * y + x];
            }
            catch (Exception ex)
            {
                // By this point x and y may already be clamped, so the values handed on are the
                // ones that were used for indexing.
                IDU.O(ex, this, x, y);
                throw;
            }
        }
        /// <summary>
        /// Same clamping as GetNormalZ, over ym; DownsampleRow calls it on the finer level.
        /// </summary>
        private float GetHeight(int x, int y)
        {
            try
            {
                if (x < KYU.D(17200))
                {
                    x = KYU.D(17204);
                }
                else if (x > size - KYU.D(17208))
                {
                    x = size - KYU.D(17212);
                }
                if (y < KYU.D(17216))
                {
                    y = KYU.D(17220);
                }
                else if (y > size - KYU.D(17224))
                {
                    y = size - KYU.D(17228);
                }
                return ym[size * y + x];
            }
            catch (Exception ex)
            {
                IDU.O(ex, this, x, y);
                throw;
            }
        }

        /// <summary>
        /// Same clamping as GetNormalZ, over yn.
        /// </summary>
        private float GetSecondary(int x, int y)
        {
            try
            {
                if (x < KYU.D(17232))
                {
                    x = KYU.D(17236);
                }
                else if (x > size - KYU.D(17240))
                {
                    x = size - KYU.D(17244);
                }
                if (y < KYU.D(17248))
                {
                    y = KYU.D(17252);
                }
                else if (y > size - KYU.D(17256))
                {
                    y = size - KYU.D(17260);
                }
                return yn[size * y + x];
            }
            catch (Exception ex)
            {
                IDU.O(ex, this, x, y);
                throw;
            }
        }
        /// <summary>
        /// Same clamping as GetNormalZ, over yo.
        /// </summary>
        private float GetResult(int x, int y)
        {
            try
            {
                if (x < KYU.D(17264))
                {
                    x = KYU.D(17268);
                }
                else if (x > size - KYU.D(17272))
                {
                    x = size - KYU.D(17276);
                }
                if (y < KYU.D(17280))
                {
                    y = KYU.D(17284);
                }
                else if (y > size - KYU.D(17288))
                {
                    y = size - KYU.D(17292);
                }
                return yo[size * y + x];
            }
            catch (Exception ex)
            {
                IDU.O(ex, this, x, y);
                throw;
            }
        }

        /// <summary>
        /// Writes into the finer level yl; it needs yl to be non-null and this level's yo, yn and
        /// yp to be filled already, so O and U calls go from coarse to fine.
        /// </summary>
        public void O()
        {
            try
            {
                LevelPropagator propagator = new LevelPropagator();
                propagator.Owner = this;
                // Scale is divided by this level's size, so a smaller level gets a larger Scale
                // and the height term of the exponent shrinks.
                propagator.Scale = (DNU.D(WDU.D(YOU.D
                          ())) / (QOU.D(WDU.D(YOU.D()))
                         * size));
                propagator.FineSize = yl.size;
                // A new array replaces yl.yo, so every entry is produced by this pass and nothing
                // from an earlier pass remains.
                yl.yo = IVB.D(propagator.FineSize * propagator.FineSize);
                System.Threading.Tasks.Parallel.For(KYU.D(17296), propagator.FineSize,
                                                   new Action<int>(
                                                       propagator.ProcessRow));
            }
            catch (Exception ex)
            {
                IDU.D(ex, this);
                throw;
            }
        }

        /// <summary>
        /// Like O but carries only yo down; yn, yp and the correction factor stay as they are.
        /// </summary>
        public void U()
        {
            try
            {
                ResultUpsampler upsampler = new ResultUpsampler();
                upsampler.Owner = this;
                upsampler.FineSize = yl.size;
                yl.yo = IVB.D(upsampler.FineSize * upsampler.FineSize);
                System.Threading.Tasks.Parallel.For(KYU.D(17300), upsampler.FineSize, new Action<int>(upsampler.ProcessRow));
            }
            catch (Exception ex)
            {
                IDU.D(ex, this);
                throw;
            }
        }

        /// <summary>
        /// Computes one row of ym from a 4 by 4 block of yl heights around the fine point matching
        /// (x, row).
        /// </summary>
        private void DownsampleRow(int row)
        {
            int x = 0;
            int fx = 0;
            int fy = 0;
            float value = 0f;
            try
            {
                for (x = KYU.D(17304); x < size; x += KYU.D(17480))
                {
                    // fx and fy are the fine-grid coordinates of this coarse cell; the taps read
                    // around them, and GetHeight clamps any tap that falls outside yl.
                    fx = x << KYU.D(17308);
                    fy = row << KYU.D(17312);
                    value = KYU.dld(17316) * yl.GetHeight(fx - KYU.D(17320), fy - KYU.D(17324));
                    value += KYU.dld(17328) * yl.GetHeight(fx, fy - KYU.D(17332));
                    value += KYU.dld(17336) * yl.GetHeight(fx + KYU.D(17340), fy - KYU.D(17344));
                    value += KYU.dld(17348) * yl.GetHeight(fx + KYU.D(17352), fy - KYU.D(17356));
                    value += KYU.dld(17360) * yl.GetHeight(fx - KYU.D(17364), fy);
                    value += KYU.dld(17368) * yl.GetHeight(fx, fy);
                    value += KYU.dld(17372) * yl.GetHeight(fx + KYU.D(17376), fy);
                    value += KYU.dld(17380) * yl.GetHeight(fx + KYU.D(17384), fy);
                    value += KYU.dld(17388) * yl.GetHeight(fx - KYU.D(17392), fy + KYU.D(17396));
                    value += KYU.dld(17400) * yl.GetHeight(fx, fy + KYU.D(17404));
                    value += KYU.dld(17408) * yl.GetHeight(fx + KYU.D(17412), fy + KYU.D(17416));
                    value += KYU.dld(17420) * yl.GetHeight(fx + KYU.D(17424), fy + KYU.D(17428));
                    value += KYU.dld(17432) * yl.GetHeight(fx - KYU.D(17436), fy + KYU.D(17440));
                    value += KYU.dld(17444) * yl.GetHeight(fx, fy + KYU.D(17448));
                    value += KYU.dld(17452) * yl.GetHeight(fx + KYU.D(17456), fy + KYU.D(17460));
                    value += KYU.dld(17464) * yl.GetHeight(fx + KYU.D(17468), fy + KYU.D(17472));
                    // One divisor normalises the 16 weighted taps.
                    value /= KYU.dld(17476);
                    ym[row * size + x] = value;
                }
            }
            catch (Exception ex)
            {
                IDU.M(ex, this, row, x, fx, fy, value);
                throw;
            }
        }

        /// <summary>
        /// Holds the state for the first constructor's parallel copy, so that CopyRow has only the
        /// row index as its parameter.
        /// </summary>
        private sealed class NormalZCopier
        {
            public int Size;
            public XCF Owner;
            public Vector3[] Vectors;
            public NormalZCopier()
            {
            }

            internal void CopyRow(int row)
            {
                int offset = 0;
                int x = 0;
                try
                {
                    offset = row * Size;
                    for (x = KYU.D(91928);
                         x < Size; x += KYU.D(91932))
                    {
                        // Only the Z component of each vector is kept; X and Y are dropped.
                        Owner.yp[offset + x] = Vectors[offset + x].Z;
                    }
                }
                catch (Exception ex)
                {
                    IDU.C(ex, this, row, offset, x);
                    throw;
                }
            }
        }

        /// <summary>
        /// Carries Owner, FineSize and Scale into the per-row work of O.
        /// </summary>
        private sealed class LevelPropagator
        {
            public XCF Owner;
            public int FineSize;
            public float Scale;
            public LevelPropagator()
            {
            }

            internal void ProcessRow(int row)
            {
                int x = 0;
                float result = 0f;
                float secondary = 0f;
                float normalZ = 0f;
                float exponent = 0f;
                float factor = 0f;
                try
                {
                    for (x = KYU.D(91936);
                         x < FineSize; x += KYU.D(91968))
                    {
                        // All three values are blended from this coarse level's arrays before
                        // anything is written, so later writes to the finer level do not feed into
                        // them.
                        result = Owner.UpsampleResult(x, row);
                        secondary = Owner.UpsampleSecondary(x, row);
                        normalZ = Owner.UpsampleNormalZ(x, row);
                        // The correction runs only when the target level has no yl of its own; on
                        // any other target the blended result is stored unchanged.
                        if (Owner.yl.yl == null)
                        {
                            exponent = (Owner.yl.ym[row * FineSize + x] - secondary)
                                * (KYU.dld(91940) / Scale) + KYU.dld(91944)
                                  * (Owner.yl.yp[row * FineSize + x] - normalZ);
                            // Above the threshold a rational expression in exponent replaces
                            // Math.Exp; at or below it the factor is exactly e raised to exponent.
                            if (exponent > KYU.dld(91948))
                            {
                                factor = KYU.dld(91952) - KYU.dld(91956)
                                    / (exponent + KYU.dld(91960));
                            }
                            else
                            {
                                factor = (float)System.Math.Exp(
                                    exponent);
                            }

                            result *= factor;
                            // Caps the corrected result from above; there is no lower bound at
                            // this step.
                            result = System.Math.Min(result, KYU.dld(91964));
                        }

                        // Each row writes only its own FineSize entries in each target array, so
                        // parallel rows never touch the same slots.
                        Owner.yl.yo[row * FineSize + x] = result;
                        Owner.yl.yn[row * FineSize + x] = secondary;
                        Owner.yl.yp[row * FineSize + x] = normalZ;
                    }
                }
                catch (Exception ex)
                {
                    IDU.I(ex, this, row, x, result, secondary, normalZ, exponent, factor);
                    throw;
                }
            }
        }

        /// <summary>
        /// Carries Owner and FineSize into the per-row work of U.
        /// </summary>
        private sealed class ResultUpsampler
        {
            public XCF Owner;
            public int FineSize;
            public ResultUpsampler()
            {
            }

            internal void ProcessRow(int row)
            {
                int x = 0;
                try
                {
                    for (x = KYU.D(91972);
                         x < FineSize; x += KYU.D(91976))
                    {
                        // Each fine cell is filled straight from UpsampleResult, with no
                        // correction and no clamp.
                        Owner.yl.yo[row * FineSize + x] = Owner.UpsampleResult(x, row);
                    }
                }
                catch (Exception ex)
                {
                    IDU.O(ex, this, row, x);
                    throw;
                }
            }
        }
    }
}
