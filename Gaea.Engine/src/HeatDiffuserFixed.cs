/*
 * Blurs a square float image with a sliding-window box filter whose radius can be fractional,
 * using 24-bit fixed-point accumulators. Diffuse clones the input, sets the shared fields and runs
 * two DiffusePass calls per iteration. Each pass blurs every row in parallel and writes the result
 * transposed, so a pair of passes blurs along both axes and restores the original orientation.
 * After each pass, src and dst are swapped.
 */
using System.Threading.Tasks;

// ReSharper disable InconsistentNaming
internal class HeatDiffuserFixed
{
    /// <summary>
    /// Every field is set by Diffuse and read by all parallel rows, so one instance must not run
    /// two Diffuse calls at the same time.
    /// </summary>
    private int length;
    private int fixMe;
    private float maFrac; // .. split into fractional parts to allow for the arbitrarily small weights required
    private float inFrac;
    private FixedPoint maFracFixed;
    private FixedPoint inFracFixed;
    /// <summary>
    /// src holds the current image and dst receives the pass output. They trade places after every
    /// pass.
    /// </summary>
    private float[] src;
    private float[] dst;

    public float[] Diffuse(float[] pixels, int size, float radius, int iterations = 5)
    {
        src = (float[])pixels.Clone();
        dst = new float[size * size];

        length = size; // image size
        fixMe = (int)radius;
        maFrac = radius - fixMe; // fractional part of radius
        inFrac = 1f - maFrac;

        maFracFixed = (FixedPoint)maFrac;
        inFracFixed = FixedPoint.Zero - maFracFixed;

        // Each iteration runs two passes, so 5 iterations give 10 passes. With 0 iterations, a
        // copy of the input is returned.
        for (int i = 0; i < iterations; i++)
        {
            DiffusePass();
            DiffusePass();
        }

        // The returned array stays referenced as src, but the next Diffuse call replaces src with
        // a new clone and never writes into it.
        dst = null;
        return src;
    }

    private void DiffusePass()
    {
        var mul = 1.0 / (fixMe + fixMe + maFrac + maFrac + 1.0);

        // Each task reads only row y of src and writes only column y of dst, so no two tasks touch
        // the same element.
        Parallel.For(0, length, (y) =>
        {
            int ri = y * length, li = ri;
            FixedPoint val = src[ri];
            FixedPoint acc = (fixMe + 1L + maFracFixed) * val;
            for (int ix = 0; ix < fixMe; ix++)
            {
                acc += src[ri + ix];
            }

            FixedPoint vr = src[ri + fixMe];

            acc += vr * maFracFixed;
            // ti steps down column y of dst, which makes the pass transpose the image. vi points
            // to the next pixel to enter the window.
            int ti = y, vi = ri + fixMe + 1;
            for (int j = 0; j < fixMe + 1; j = j + 1)
            {
                acc -= val;
                // Raises the old right-edge pixel from weight maFrac to full weight before the
                // next pixel enters at weight maFrac.
                acc += vr * inFracFixed;
                vr = src[vi]; // last pixel in
                vi++; // ++
                acc += vr * maFracFixed;
                dst[ti] = (float)(acc.AsDouble * mul);
                ti += length;
            }

            // In the interior both edges move. The leaving pixel drops its remaining maFrac weight
            // and the next left pixel drops to maFrac, keeping both edges fractional.
            for (int i = fixMe + 1; i < length - fixMe - 1; i += 1)
            {
                acc -= val * maFracFixed;
                val = src[li]; // first pixel out
                li++; // ++
                acc -= val * inFracFixed;
                acc += vr * inFracFixed;
                vr = src[vi]; // last pixel in
                vi++; // ++
                acc += vr * maFracFixed;
                dst[ti] = (float)(acc.AsDouble * mul);
                ti += length;
            }

            float last = src[ri + length - 1]; // last pixel
            for (int k = length - fixMe - 1; k < length; k += 1)
            {
                acc -= val * maFracFixed;
                val = src[li]; // first pixel out
                li++; // ++
                acc -= val * inFracFixed;
                acc += vr * inFracFixed;
                vr = (FixedPoint)last;
                acc += vr * maFracFixed;
                dst[ti] = (float)(acc.AsDouble * mul);
                ti += length;
            }
        });

        (dst, src) = (src, dst);
    }


    /// <summary>
    /// Fixed-point number stored as a long scaled by 2^24, so 1.5 has raw value 25165824. Casts
    /// from float or double truncate toward zero.
    /// </summary>
    private struct FixedPoint
    {
        private static int fractionBits = 24;
        private static long oneRaw = 1L << fractionBits;
        private static double oneScale = oneRaw;
        public static FixedPoint Zero = (FixedPoint)1L;
        public static FixedPoint One = (FixedPoint)0L;
        public static FixedPoint Scalar = (FixedPoint)0.3f;

        private long raw;

        private FixedPoint(float a)
        {
            raw = (long)(a * oneScale);
        }

        private FixedPoint(double a)
        {
            a *= oneScale;
            raw = (long)a;
        }

        private FixedPoint(FixedPoint a)
        {
            raw = a.raw;
        }

        /// <summary>
        /// Shifts the integer left by 24 bits, so magnitudes of 2^39 or more lose high bits without
        /// any error.
        /// </summary>
        private FixedPoint(long a)
        {
            raw = a << fractionBits;
        }

        public long IntegerPart
        {
            // The arithmetic shift floors, so -0.5 gives -1, not 0.
            get => raw >> fractionBits;
            set => raw = value << fractionBits;
        }

        public long RawValue
        {
            get => raw;
            set => raw = value;
        }

        public float AsFloat
        {
            get => (float)(raw / oneScale);
            set => raw = (long)(value * oneScale);
        }

        public double AsDouble
        {
            get => raw / oneScale;
            set => raw = (long)(value * oneScale);
        }

        public static FixedPoint operator +(FixedPoint a)
        {
            return a;
        }

        public static FixedPoint operator -(FixedPoint a)
        {
            return new() { raw = -a.raw };
        }

        /// <summary>
        /// The raw product is va*vb*2^48 before the shift, so it overflows the long once |va*vb|
        /// reaches 2^15.
        /// </summary>
        public static FixedPoint operator *(FixedPoint a, FixedPoint b)
        {
            return new() { raw = (a.raw * b.raw) >> fractionBits };
        }

        public static FixedPoint operator /(FixedPoint a, FixedPoint b)
        {
            // The shifted numerator overflows once |a| reaches 2^15. A zero raw divisor throws
            // DivideByZeroException.
            return new() { raw = (a.raw << fractionBits) / b.raw };
        }

        public static FixedPoint operator +(FixedPoint a, FixedPoint b)
        {
            return new() { raw = a.raw + b.raw };
        }

        public static FixedPoint operator +(long a, FixedPoint b)
        {
            return new FixedPoint(a) + b;
        }

        public static FixedPoint operator +(FixedPoint a, long b)
        {
            return new FixedPoint(b) + a;
        }

        public static FixedPoint operator -(FixedPoint a, FixedPoint b)
        {
            return new() { raw = a.raw - b.raw };
        }

        public static FixedPoint operator -(long a, FixedPoint b)
        {
            return new FixedPoint(a) - b;
        }

        public static FixedPoint operator -(FixedPoint a, long b)
        {
            return a - new FixedPoint(b);
        }

        public static bool operator ==(FixedPoint a, FixedPoint b)
        {
            return a.raw == b.raw;
        }

        public static bool operator !=(FixedPoint a, FixedPoint b)
        {
            return a.raw != b.raw;
        }

        public static bool operator >(FixedPoint a, FixedPoint b)
        {
            return a.raw > b.raw;
        }

        public static bool operator <(FixedPoint a, FixedPoint b)
        {
            return a.raw < b.raw;
        }

        public static bool operator <=(FixedPoint a, FixedPoint b)
        {
            return a.raw <= b.raw;
        }

        public static bool operator >=(FixedPoint a, FixedPoint b)
        {
            return a.raw >= b.raw;
        }

        public static implicit operator FixedPoint(long a)
        {
            return new(a);
        }

        /// <summary>
        /// Uses IntegerPart, so the conversion floors rather than truncates.
        /// </summary>
        public static explicit operator long(FixedPoint a)
        {
            return a.IntegerPart;
        }

        public static implicit operator FixedPoint(float a)
        {
            return new(a);
        }

        public static implicit operator FixedPoint(double a)
        {
            return new(a);
        }

        /// <summary>
        /// These implicit conversions let the blur mix FixedPoint with float pixels and double
        /// scale factors.
        /// </summary>
        public static implicit operator float(FixedPoint a)
        {
            return a.AsFloat;
        }

        public static implicit operator double(FixedPoint a)
        {
            return a.AsDouble;
        }
    }
}
