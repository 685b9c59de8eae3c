/*
 * Represents one level of a square multi-resolution grid. Each level has size×size arrays for
 * heights, flow and slope, and links to the next finer level through Finer. The base level adopts
 * the caller's height array and, when normals are given, allocates Slope and runs a parallel
 * per-row job over them. Each coarser level is built from a finer one at half the size. Compute,
 * Downsample, Upsample and the per-cell accessors pass the level to static helpers.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;

namespace Gaea.Engine;

internal class HeightPyramidLevel
{
    /// <summary>
    /// Side length of the square grid; each array allocated here holds size*size values.
    /// </summary>
    private int size;

    public HeightPyramidLevel Finer;

    public float[] Heights;

    public float[] Flow;

    public float[] Scratch;

    public float[] Slope;

    public HeightPyramidLevel(float[] heights, Vector3[] normals, int size)
    {
        // The job object carries the size, the normals and this level into each row call, because
        // Parallel.For's delegate receives only the row index.
        NormalRowJob job = new NormalRowJob();
        job.Size = size;
        job.Normals = normals;
        job.Owner = this;
        this.size = job.Size;
        // The heights array is referenced, not copied, so the caller and this level share it.
        this.Heights = heights;
        this.Flow = new float[job.Size * job.Size];
        this.Finer = null;
        // Without normals, Slope stays null and no rows are processed.
        if (job.Normals != null)
        {
            this.Slope = new float[job.Size * job.Size];
            // Parallel.For returns only after every row from 0 to size-1 has run, so all row work
            // is done before the constructor returns.
            Parallel.For(0, job.Size, new Action<int>(job.Process));
        }
    }

    public HeightPyramidLevel(HeightPyramidLevel finer)
    {
        // Halves by shift: both 512 and 513 give 256, so an odd finer size drops its last row and
        // column, and a finer size of 1 yields an empty level.
        this.size = finer.size >> 1;
        // These are fresh zero-filled arrays; Scratch is left null by this constructor.
        Heights = new float[this.size * this.size];
        Flow = new float[this.size * this.size];
        Slope = new float[this.size * this.size];
        Finer = finer;
    }

    public void Compute()
    {
        YKZ.C(this);
    }

    private float HeightAt(int x, int y)
    {
        return XKZ.C(this, x, y);
    }

    private float FlowAt(int x, int y)
    {
        return HKZ.C(this, x, y);
    }

    private float ScratchAt(int x, int y)
    {
        return KKZ.C(this, x, y);
    }

    private float SlopeAt(int x, int y)
    {
        return UKZ.C(this, x, y);
    }

    private float ClampedHeightAt(int x, int y)
    {
        return OKZ.C(this, x, y);
    }

    private float ClampedFlowAt(int x, int y)
    {
        return FKZ.C(this, x, y);
    }

    private float ClampedScratchAt(int x, int y)
    {
        return NKZ.C(this, x, y);
    }

    private float ClampedSlopeAt(int x, int y)
    {
        return BKZ.C(this, x, y);
    }

    public void Downsample()
    {
        WKZ.C(this);
    }

    public void Upsample()
    {
        LKZ.C(this);
    }

    private void ProcessRow(int row)
    {
        JKZ.C(this, row);
    }

    private sealed class NormalRowJob
    {
        public int Size;

        public HeightPyramidLevel Owner;

        public Vector3[] Normals;

        internal void Process(int row)
        {
            CBV.C(this, row);
        }
    }
}
