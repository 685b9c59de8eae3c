/*
 * Runs the same fractional-radius sliding-window box blur as the fixed-point version, but with
 * plain float arithmetic. Each DiffusePass builds a ScalarRowWorker that holds the owning instance
 * and the normalising scale. The worker's row method is handed to Parallel.For, and each call
 * blurs one row into one column of dst. src and dst are then swapped, so two passes per iteration
 * blur both axes and restore the original orientation.
 */
using System.Threading.Tasks;

// ReSharper disable InconsistentNaming
internal class HeatDiffuserSimd
{
    /// <summary>
    /// These fields are shared by every parallel row through the worker's owner reference, so only
    /// one Diffuse call may run per instance at a time.
    /// </summary>
    private int length;
    private int fixMe;
    private float maFrac; // .. split into fractional parts to allow for the arbitrarily small weights required
    private float inFrac;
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

        for (int i = 0; i < iterations; i++)
        {
            DiffusePass();
            DiffusePass();
        }

        dst = null;
        return src;
    }

    private void DiffusePass()
    {
        var worker = new ScalarRowWorker { owner = this };
        // Normalises by the window weight 2*radius+1. For radius 1.5 the scale is 1/4.
        worker.scale = 1f / (fixMe + fixMe + maFrac + maFrac + 1f);

        Parallel.For(0, length, worker.ProcessScalarRow);

        (dst, src) = (src, dst);
    }

    private sealed class ScalarRowWorker
    {
        public HeatDiffuserSimd owner;

        public float scale;

        /// <summary>
        /// Reads only row y of owner.src and writes only column y of owner.dst, so parallel rows
        /// never share an output element.
        /// </summary>
        public void ProcessScalarRow(int y)
        {
            int ri = y * owner.length, li = ri;
            float val = owner.src[ri];
            float acc = (owner.fixMe + 1f + owner.maFrac) * val;

            for (int ix = 0; ix < owner.fixMe; ix++)
            {
                acc += owner.src[ri + ix];
            }

            float vr = owner.src[ri + owner.fixMe];

            acc += vr * owner.maFrac;
            int ti = y, vi = ri + owner.fixMe + 1;
            // Until the left edge enters the image, the leaving pixel is always the repeated first
            // pixel, removed at full weight.
            for (int j = 0; j < owner.fixMe + 1; j++)
            {
                acc -= val;
                acc += vr * owner.inFrac;
                vr = owner.src[vi]; // last pixel in
                vi++; // ++
                acc += vr * owner.maFrac;
                owner.dst[ti] = acc * scale;
                ti += owner.length;
            }

            for (int i = owner.fixMe + 1; i < owner.length - owner.fixMe - 1; i++)
            {
                // Both edges slide, so each edge pixel keeps the fractional weight maFrac.
                acc -= val * owner.maFrac;
                val = owner.src[li]; // first pixel out
                li++; // ++
                acc -= val * owner.inFrac;
                acc += vr * owner.inFrac;
                vr = owner.src[vi]; // last pixel in
                vi++; // ++
                acc += vr * owner.maFrac;
                owner.dst[ti] = acc * scale;
                ti += owner.length;
            }

            float last = owner.src[ri + owner.length - 1]; // last pixel
            // The entering value is pinned to the row's last pixel, so reads stay inside the row.
            for (int i = owner.length - owner.fixMe - 1; i < owner.length; i++)
            {
                acc -= val * owner.maFrac;
                val = owner.src[li]; // first pixel out
                li++; // ++
                acc -= val * owner.inFrac;
                acc += vr * owner.inFrac;
                vr = last;
                acc += vr * owner.maFrac;
                owner.dst[ti] = acc * scale;
                ti += owner.length;
            }
        }
    }
}
