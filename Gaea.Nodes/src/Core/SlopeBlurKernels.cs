/*
 * Smears and advects square, row-major height grids along a direction field taken from the
 * central-difference gradient of a guide grid and turned by an angle. Smear and Push run a set
 * number of passes. Each pass builds a FlowLevel chain, where every level halves the size of the
 * one before and holds downsampled heights, guide values and its own direction field, then fills a
 * job object and hands its ProcessRow to Parallel.For. For every pixel and start offset,
 * ProcessRow marches a path through the chain and moves to the next coarser level after every
 * spectralQuality + 1 steps; the per-start results are averaged with weight QCoeff. The smear jobs
 * take a weighted mean of heights along a forward and a backward path split by bias, while the
 * advect jobs read the height where the path ends. The chain, starts and input arrays are shared
 * by all rows and only read, and each row writes its own slice of result.
 */
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Nodes.Core;

internal static partial class SlopeBlurKernels
{
    private static float djt;

    /// <summary>
    /// Weighting of samples along a smear path. Bell turns the fraction t of the reach travelled
    /// into w = (1 - t)^2 and then w * (1 - w), which is 0 at t = 0 and t = 1 and peaks at 0.25
    /// near t = 0.29. Box gives every sample weight 1.
    /// </summary>
    internal enum Window
    {
        Bell,
        Box
    }

    /// <summary>
    /// Runs iterations passes and feeds each pass's output into the next, so later passes trace
    /// over already smeared heights while the guide stays the same. Every pass rebuilds the level
    /// chain from its input. With iterations 0 or less the loop never runs and the caller gets its
    /// own data array back.
    /// </summary>
    internal static float[] Smear(float[] data, float[] guide, int resolution, float intensity, int octave, float angle, float bias, bool normalize, Window window, int ssaa, int spectralQuality, int iterations, bool adaptive = false)
    {
        if (adaptive)
        {
            for (int pass = 0; pass < iterations; pass++)
            {
                data = ConvolveAdaptive(data, guide, resolution, intensity, octave, angle, bias, normalize, window, ssaa, spectralQuality);
            }
        }
        else
        {
            for (int pass = 0; pass < iterations; pass++)
            {
                data = ConvolveFixed(data, guide, resolution, intensity, octave, angle, bias, normalize, window, ssaa, spectralQuality);
            }
        }
        return data;
    }

    /// <summary>
    /// Prepares one adaptive smear pass. The job fields must all be set, the chain built and bias
    /// remapped before Parallel.For starts, because ProcessRow reads them from many threads without
    /// any locking.
    /// </summary>
    private static float[] ConvolveAdaptive(float[] data, float[] guide, int resolution, float intensity, int octave, float angle, float bias, bool normalize, Window window, int ssaa, int spectralQuality)
    {
        AdaptiveSmearJob job = new AdaptiveSmearJob();
        job.bias = bias;
        job.window = window;
        job.ssaa = ssaa;
        job.intensity = intensity;
        job.resolution = resolution;
        job.spectralQuality = spectralQuality;
        job.data = data;
        if (job.window == Window.Bell)
        {
            job.intensity *= 1f;
        }
        job.result = new float[job.resolution * job.resolution];
        // The angle is scaled by 129 / 75 (1.72) before FlowLevel turns gradients with MathF.Sin
        // and MathF.Cos, which take radians; an input of 75 becomes 129.
        angle = angle / 75f * 129f;
        // With normalize set, the path length is tied to the resolution and intensity is reset to
        // 1. For resolution 1024 and intensity 0.5 the length is 1024 * 5E-05 * 0.5 = 0.0256.
        if (normalize)
        {
            job.length = (float)job.resolution * 5E-05f * job.intensity;
            job.intensity = 1f;
        }
        else
        {
            // The power term evaluates to 1, so for resolution 1024 and intensity 0.5 the length
            // is 1024 / 3 * 0.5 ≈ 170.7 and intensity becomes 0.00666. ProcessRow divides each
            // step's travel by this intensity.
            job.length = (float)job.resolution / 3f * MathF.Pow(1f, octave) * job.intensity;
            job.intensity = 666E-05f / MathF.Pow(1f, octave);
        }
        job.rootLod = new FlowLevel(job.resolution, job.data, guide, angle, normalize);
        // The empty body is enough because the child constructor links itself into parent.Next.
        // Each level halves the size until it reaches 1. For example, 1024 gives 512, 256 and so
        // on down to 1, and 1000 gives 500, 250, 125, 62, 31, 15, 7, 3, 1. The chain must be
        // complete before tracing starts, because tracers walk Next without building levels.
        for (FlowLevel lod = job.rootLod; lod.Size > 1; lod = new FlowLevel(lod))
        {
        }
        // GetSampleOffsets gives 1, 5 or 25 starts for ssaa 0, 1 or 2, so QCoeff is 1, 0.2 or
        // 0.04. Any other ssaa throws here, before any row runs.
        job.starts = GetSampleOffsets(job.ssaa);
        job.QCoeff = 1f / (float)job.starts.Length;
        // Maps bias b to b / 2 + 0.5. For example, -1 becomes 0, 0 becomes 0.5 and 1 becomes 1.
        // This must come after the fields above and before the rows run, because ProcessRow reads
        // it as the forward share.
        job.bias = job.bias * 0.5f + 0.5f;
        // q is 0.01 with normalize off and 0.01 * 2E-05 = 2E-07 with it on. ProcessRow scales both
        // the travel count and the movement of each step by it.
        job.q = 0.01f / MathF.Pow(1f, octave) * (normalize ? 2E-05f : 1f);
        // Each row writes only its own range of result, so rows need no locking between them.
        Parallel.For(0, job.resolution, job.ProcessRow);
        return job.result;
    }

    /// <summary>
    /// Prepares one fixed-step smear pass. The setup follows the adaptive pass, but without q,
    /// because FixedSmearJob advances in whole steps of Step and moves by direction * intensity per
    /// step.
    /// </summary>
    private static float[] ConvolveFixed(float[] data, float[] guide, int resolution, float intensity, int octave, float angle, float bias, bool normalize, Window window, int ssaa, int spectralQuality)
    {
        FixedSmearJob job = new FixedSmearJob();
        job.bias = bias;
        job.window = window;
        job.ssaa = ssaa;
        job.intensity = intensity;
        job.resolution = resolution;
        job.spectralQuality = spectralQuality;
        job.data = data;
        if (job.window == Window.Bell)
        {
            job.intensity *= 1f;
        }
        job.result = new float[job.resolution * job.resolution];
        angle = angle / 75f * 129f;
        if (normalize)
        {
            job.length = (float)job.resolution * 5E-05f * job.intensity;
            job.intensity = 1f;
        }
        else
        {
            job.length = (float)job.resolution / 3f * MathF.Pow(1f, octave) * job.intensity;
            job.intensity = 666E-05f / MathF.Pow(1f, octave);
        }
        job.rootLod = new FlowLevel(job.resolution, job.data, guide, angle, normalize);
        for (FlowLevel lod = job.rootLod; lod.Size > 1; lod = new FlowLevel(lod))
        {
        }
        job.starts = GetSampleOffsets(job.ssaa);
        job.QCoeff = 1f / (float)job.starts.Length;
        // Each finished row increments progress through Interlocked, so it counts completed rows
        // of this pass.
        job.progress = 0;
        // Same b / 2 + 0.5 remapping as the adaptive pass. The row code reads the result as the
        // forward share.
        job.bias = job.bias * 0.5f + 0.5f;
        Parallel.For(0, job.resolution, job.ProcessRow);
        return job.result;
    }

    /// <summary>
    /// Averages data along a full-resolution unit direction field from the guide, without a level
    /// chain. The distance is split into whole steps and a fraction. For example, 3.4 gives length
    /// 3 and remainder about 0.4, and -3.4 gives the same because of Math.Abs.
    /// </summary>
    private static float[] ConvolveAlongGradient(float[] data, float[] guide, int resolution, float distance, float angle, bool bidirectional)
    {
        GradientAverageJob job = new GradientAverageJob();
        job.data = data;
        job.resolution = resolution;
        job.bidirectional = bidirectional;
        job.result = new float[job.resolution * job.resolution];
        angle = angle / 75f * 129f;
        job.gradient = ComputeGradient(guide, job.resolution, angle);
        job.length = (int)Math.Abs(distance);
        job.remainder = Math.Abs(distance) - (float)job.length;
        Parallel.For(0, job.resolution, job.ProcessRow);
        return job.result;
    }

    /// <summary>
    /// Builds a finer start pattern. Each input offset o is written four times, doubled and
    /// shifted: 2o at i, 2o + (2, 0) at i + n, 2o + (2, 2) at i + 2n and 2o + (0, 2) at i + 3n,
    /// where n is the input length. For example, (-1, -1) yields (-2, -2), (0, -2), (0, 0) and (-2,
    /// 0). The returned array has five slots per input.
    /// </summary>
    private static Vector2[] Subdivide(Vector2[] offsets)
    {
        Vector2[] subdivided = new Vector2[offsets.Length * 5];
        for (int i = 0; i < offsets.Length; i++)
        {
            subdivided[i] = offsets[i] * 2f;
            subdivided[i + offsets.Length] = new Vector2(offsets[i].X * 2f + 2f, offsets[i].Y * 2f);
            subdivided[i + offsets.Length * 3] = new Vector2(offsets[i].X * 2f, offsets[i].Y * 2f + 2f);
            subdivided[i + offsets.Length * 2] = new Vector2(offsets[i].X * 2f + 2f, offsets[i].Y * 2f + 2f);
        }

        return subdivided;
    }

    /// <summary>
    /// Maps the ssaa mode to start offsets added to each pixel position. Mode 0 uses a single start
    /// at (2, 2), which the samplers' -2 shift cancels so it reads the pixel itself. Mode 1 uses
    /// four diagonal neighbours and the centre, and mode 2 passes the same five through Subdivide.
    /// Any other mode, negative ones included, throws System.Exception.
    /// </summary>
    private static Vector2[] GetSampleOffsets(int mode)
    {
        return mode switch
        {
            0 => new Vector2[1]
            {
                new Vector2(2f, 2f)
            }, 
            1 => new Vector2[5]
            {
                new Vector2(-1f, -1f),
                new Vector2(1f, -1f),
                new Vector2(-1f, 1f),
                new Vector2(1f, 1f),
                new Vector2(0f, 0f)
            }, 
            2 => Subdivide(new Vector2[5]
            {
                new Vector2(-1f, -1f),
                new Vector2(1f, -1f),
                new Vector2(-1f, 1f),
                new Vector2(1f, 1f),
                new Vector2(0f, 0f)
            }), 
            _ => throw new Exception("Unknown anti-aliasing mode!"), 
        };
    }

    /// <summary>
    /// Fills a resolution by resolution unit direction field in parallel, one row per task, from
    /// the guide and the sine and cosine of the already scaled angle.
    /// </summary>
    private static Vector2[] ComputeGradient(float[] guide, int resolution, float angle)
    {
        UnitDirectionRowsJob job = new UnitDirectionRowsJob();
        job.data = guide;
        job.resolution = resolution;
        job.gradient = new Vector2[job.resolution * job.resolution];
        job.sin = MathF.Sin(angle);
        job.cos = MathF.Cos(angle);
        Parallel.For(0, job.resolution, job.ProcessRow);
        return job.gradient;
    }

    /// <summary>
    /// Bilinear sample with coordinates shifted by -2. This matches the +2 that the callers in `GradientAverageJob`
    /// add to pixel positions. Indices clamp to 0 at the low end and to size - 1 for the far
    /// neighbour.
    /// </summary>
    private static float SampleBilinear(float[] values, int size, float x, float y)
    {
        x -= 2f;
        y -= 2f;
        // The int cast truncates toward zero, so an x between -1 and 0 still gets x0 = 0 and
        // leaves fx negative. Only the low index is clamped here; x1 and y1 stop at size - 1.
        int x0 = Math.Max(0, (int)x);
        int y0 = Math.Max(0, (int)y);
        int x1 = Math.Min(x0 + 1, size - 1);
        int y1 = Math.Min(y0 + 1, size - 1);
        float fx = x - (float)x0;
        float fy = y - (float)y0;
        // This is the standard bilinear blend: first along x on rows y0 and y1 with weights 1 - fx
        // and fx, then between those rows with 1 - fy and fy.
        return ((values[size * y0 + x0] * (1f - fx) + values[size * y0 + x1] * fx) * (1f - fy) + (values[size * y1 + x0] * (1f - fx) + values[size * y1 + x1] * fx) * fy) ;
    }

    /// <summary>
    /// Runs iterations masked advection passes, each reading the previous pass's output. With
    /// iterations 0 or less the input array comes back unchanged.
    /// </summary>
    internal static float[] Push(float[] data, float[] guide, float[] custom, int resolution, float intensity, int iterations, float angle, bool normalize, int octave, int ssaa, int spectralQuality)
    {
        for (int pass = 0; pass < iterations; pass++)
        {
            data = AdvectMasked(data, guide, custom, resolution, intensity, angle, normalize, octave, ssaa, spectralQuality);
        }
        return data;
    }

    /// <summary>
    /// Prepares one unmasked advection pass. Each start is traced until its travel count reaches
    /// length, and the height is read where the path stops.
    /// </summary>
    private static float[] Advect(float[] data, float[] guide, int resolution, float intensity, float angle, bool normalize, int octave, int ssaa, int spectralQuality)
    {
        AdvectJob job = new AdvectJob();
        job.intensity = intensity;
        job.resolution = resolution;
        job.spectralQuality = spectralQuality;
        job.result = new float[job.resolution * job.resolution];
        angle = angle / 75f * 129f;
        if (normalize)
        {
            // With normalize set, resolution 512 and intensity 0.5 give length 512 * 0.002 * 0.5 =
            // 0.512, and intensity becomes 1.
            job.length = (float)job.resolution * 0.002f * job.intensity;
            job.intensity = 1f;
        }
        else
        {
            // Without normalize the length is resolution * intensity, because the power term
            // evaluates to 1, and intensity becomes 12. AdvectJob divides each step's travel by
            // that 12.
            job.length = (float)job.resolution / 1f * MathF.Pow(1f, octave) * job.intensity;
            job.intensity = 12f / MathF.Pow(1f, octave);
        }
        job.rootLod = new FlowLevel(job.resolution, data, guide, angle, normalize);
        for (FlowLevel lod = job.rootLod; lod.Size > 1; lod = new FlowLevel(lod))
        {
        }
        job.starts = GetSampleOffsets(ssaa);
        job.QCoeff = 1f / (float)job.starts.Length;
        Parallel.For(0, job.resolution, job.ProcessRow);
        return job.result;
    }

    /// <summary>
    /// Prepares one masked advection pass. custom, when set, scales and can flip the travel
    /// distance per pixel inside MaskedAdvectJob.
    /// </summary>
    private static float[] AdvectMasked(float[] data, float[] guide, float[] custom, int resolution, float intensity, float angle, bool normalize, int octave, int ssaa, int spectralQuality)
    {
        MaskedAdvectJob job = new MaskedAdvectJob();
        job.custom = custom;
        job.resolution = resolution;
        job.intensity = intensity;
        job.spectralQuality = spectralQuality;
        job.result = new float[job.resolution * job.resolution];
        angle = angle / 75f * 129f;
        if (normalize)
        {
            job.length = (float)job.resolution * 0.002f * job.intensity;
            job.intensity = 1f;
        }
        else
        {
            // Without normalize, resolution 1024 and intensity 1 give length 256 and intensity
            // 235. Here the intensity multiplies the movement of each step rather than dividing
            // the travel.
            job.length = (float)job.resolution / 4f * MathF.Pow(1f, octave) * job.intensity;
            job.intensity = 235f / MathF.Pow(1f, octave);
        }
        job.rootLod = new FlowLevel(job.resolution, data, guide, angle, normalize);
        for (FlowLevel lod = job.rootLod; lod.Size > 1; lod = new FlowLevel(lod))
        {
        }
        job.starts = GetSampleOffsets(ssaa);
        job.QCoeff = 1f / (float)job.starts.Length;
        job.progress = 0;
        Parallel.For(0, job.resolution, job.ProcessRow);
        return job.result;
    }

    private partial class FlowLevel
    {
        /// <summary>
        /// Side length of this level's square grids. The root uses the full resolution, and each
        /// child uses half its parent's size, rounded down.
        /// </summary>
        private int size;

        /// <summary>
        /// Row-major size by size heights. The root keeps a reference to the caller's array, and
        /// each child allocates its own downsampled array.
        /// </summary>
        private float[] levelHeights;

        private float[] levelGuide;

        /// <summary>
        /// Per-cell turned guide gradient for this level, filled row by row by DirectionRowsJob.
        /// </summary>
        private Vector2[] directions;

        private float levelAngle;

        /// <summary>
        /// Factor from full-resolution coordinates to this level: 1 at the root, 0.5 at the next
        /// level, 0.25 after that. Samplers apply it before the -2 shift.
        /// </summary>
        private float scale;

        /// <summary>
        /// Coarser level, or null for the last level built. It is set only by the child
        /// constructor.
        /// </summary>
        private FlowLevel next;

        /// <summary>
        /// Step length along a path at this level. It is 1 at the root, and each child takes its
        /// parent's value times 1.
        /// </summary>
        private float step;

        private bool normalizeDirections;

        internal float Step => step;

        internal FlowLevel Next => next;

        internal int Size => size;

        /// <summary>
        /// Root level. It keeps references to the heights and guide passed in and builds directions
        /// from the guide at full size.
        /// </summary>
        internal FlowLevel(int resolution, float[] heights, float[] guide, float angle, bool normalize)
        {
            scale = 1f;
            normalizeDirections = normalize;
            size = resolution;
            levelHeights = heights;
            levelGuide = guide;
            levelAngle = angle;
            // Builds the direction field. Size and angle must already be set, because BuildDirections reads
            // both.
            BuildDirections();
            next = null;
            step = 1f;
        }

        /// <summary>
        /// Coarser level at half the parent's size and half the coordinate scale. It links itself
        /// as the parent's next level, which is the only thing that grows the chain. With odd sizes
        /// the shift rounds down.
        /// </summary>
        internal FlowLevel(FlowLevel parent)
        {
            // Halving scale keeps full-resolution positions valid, because a point at x = 100 maps
            // to 50 here and to 25 on the next level.
            scale = parent.scale * 0.5f;
            size = parent.size >> 1;
            // size must be halved before these allocations and before Downsample runs, because
            // Downsample iterates over the child size and reads the parent as size << 1.
            levelHeights = new float[size * size];
            levelGuide = new float[size * size];
            // Heights and guide are reduced with the same filter, so directions built from this
            // level's guide match its heights.
            Downsample(parent.levelHeights, levelHeights);
            Downsample(parent.levelGuide, levelGuide);
            levelAngle = parent.levelAngle;
            normalizeDirections = parent.normalizeDirections;
            BuildDirections();
            next = null;
            // Linking here lets the caller's empty for loop grow the chain by just constructing
            // children until Size reaches 1.
            parent.next = this;
            step = parent.step * 1f;
        }

        /// <summary>
        /// Bilinear height lookup at a full-resolution position. The position is scaled to this
        /// level and shifted by -2, with the same clamping as SampleBilinear.
        /// </summary>
        internal float SampleHeight(float x, float y)
        {
            // A full-resolution position (10, 6) at scale 0.5 becomes (5, 3), then (3, 1) after
            // the shift, and the result blends cells (3, 1), (4, 1), (3, 2) and (4, 2).
            x *= scale;
            y *= scale;
            x -= 2f;
            y -= 2f;
            int x0 = Math.Max(0, (int)x);
            int y0 = Math.Max(0, (int)y);
            int x1 = Math.Min(x0 + 1, size - 1);
            int y1 = Math.Min(y0 + 1, size - 1);
            float fx = x - (float)x0;
            float fy = y - (float)y0;
            return ((levelHeights[size * y0 + x0] * (1f - fx) + levelHeights[size * y0 + x1] * fx) * (1f - fy) + (levelHeights[size * y1 + x0] * (1f - fx) + levelHeights[size * y1 + x1] * fx) * fy) ;
        }

        /// <summary>
        /// The same bilinear lookup as SampleHeight, but on the guide values.
        /// </summary>
        internal float SampleGuide(float x, float y)
        {
            x *= scale;
            y *= scale;
            x -= 2f;
            y -= 2f;
            int x0 = Math.Max(0, (int)x);
            int y0 = Math.Max(0, (int)y);
            int x1 = Math.Min(x0 + 1, size - 1);
            int y1 = Math.Min(y0 + 1, size - 1);
            float fx = x - (float)x0;
            float fy = y - (float)y0;
            return((levelGuide[size * y0 + x0] * (1f - fx) + levelGuide[size * y0 + x1] * fx) * (1f - fy) + (levelGuide[size * y1 + x0] * (1f - fx) + levelGuide[size * y1 + x1] * fx) * fy);
        }

        /// <summary>
        /// Nearest-cell direction lookup with the same -2 shift as SampleDirection, so it reads the
        /// cell the +2 start offset points at; cells left of or above the grid clamp to 0.
        /// </summary>
        internal Vector2 NearestDirection(float x, float y)
        {
            x *= scale;
            y *= scale;
            x -= 2f;
            y -= 2f;
            // This truncates to one cell with no blending. Negative coordinates clamp to 0, and
            // the high side is left to the callers' bounds checks on position.
            return directions[Math.Max(0, (int)y) * size + Math.Max(0, (int)x)];
        }

        /// <summary>
        /// Bilinear direction lookup. When normalizeDirections is set the result is scaled to unit length. A zero
        /// vector is returned as zero instead of being divided.
        /// </summary>
        internal Vector2 SampleDirection(float x, float y)
        {
            x *= scale;
            y *= scale;
            x -= 2f;
            y -= 2f;
            int x0 = Math.Max(0, (int)x);
            int y0 = Math.Max(0, (int)y);
            int x1 = Math.Min(x0 + 1, size - 1);
            int y1 = Math.Min(y0 + 1, size - 1);
            float fx = x - (float)x0;
            float fy = y - (float)y0;
            // The four corner vectors are blended with the same weights that SampleHeight uses for
            // heights.
            Vector2 vector = (directions[size * y0 + x0] * (1f - fx) + directions[size * y0 + x1] * fx) * (1f - fy) + (directions[size * y1 + x0] * (1f - fx) + directions[size * y1 + x1] * fx) * fy;
            // A blend of unit-length neighbours can be shorter than 1, so normalizing restores
            // unit length for callers that divide travel or steps by the magnitude.
            if (normalizeDirections)
            {
                float length = vector.Length();
                if (length != 0f)
                {
                    vector /= length;
                }
            }

            return vector;
        }

        /// <summary>
        /// Downsamples `source` (size * 2 wide) into `destination` (size wide) with a 4x4 weighted
        /// tap around each 2x2 block. Reads past the edge are clamped by ClampedTap.
        /// </summary>
        private void Downsample(float[] source, float[] destination)
        {
            // Rows run in parallel, and each writes only its own destination row, so no locking is
            // needed.
            Parallel.For(0, size, delegate (int row)
            {
                for (int column = 0; column < size; column++)
                {
                    // (sx, sy) is the top-left of the 2x2 source block behind this destination
                    // cell. The taps cover sx - 1 to sx + 2 and sy - 1 to sy + 2.
                    int sx = column << 1;
                    int sy = row << 1;
                    float value = -0.09f * ClampedTap(source, size << 1, sx - 1, sy - 1);
                    value += 0.15f * ClampedTap(source, size << 1, sx, sy - 1);
                    value += 0.15f * ClampedTap(source, size << 1, sx + 1, sy - 1);
                    value += -0.09f * ClampedTap(source, size << 1, sx + 2, sy - 1);
                    value += 0.15f * ClampedTap(source, size << 1, sx - 1, sy);
                    value += 0.22f * ClampedTap(source, size << 1, sx, sy);
                    value += 0.22f * ClampedTap(source, size << 1, sx + 1, sy);
                    value += 0.15f * ClampedTap(source, size << 1, sx + 2, sy);
                    value += 0.15f * ClampedTap(source, size << 1, sx - 1, sy + 1);
                    value += 0.22f * ClampedTap(source, size << 1, sx, sy + 1);
                    value += 0.22f * ClampedTap(source, size << 1, sx + 1, sy + 1);
                    value += 0.15f * ClampedTap(source, size << 1, sx + 2, sy + 1);
                    value += -0.09f * ClampedTap(source, size << 1, sx - 1, sy + 2);
                    value += 0.15f * ClampedTap(source, size << 1, sx, sy + 2);
                    value += 0.15f * ClampedTap(source, size << 1, sx + 1, sy + 2);
                    value += -0.09f * ClampedTap(source, size << 1, sx + 2, sy + 2);
                    // The weights sum to 4 * -0.09 + 8 * 0.15 + 4 * 0.22 = -0.36 + 1.2 + 0.88 =
                    // 1.72, so this division makes them sum to 1, and a constant field stays
                    // constant after downsampling.
                    value /= 1.72f;
                    destination[row * size + column] = value;
                }
            });
        }

        /// <summary>
        /// size and levelAngle must be set before this runs, and levelGuide must already be filled,
        /// because every row reads them.
        /// </summary>
        private void BuildDirections()
        {
            DirectionRowsJob builder = new DirectionRowsJob();
            builder.level = this;
            // The array is allocated before Parallel.For, because the rows write straight into it.
            directions = new Vector2[size * size];
            builder.sin = MathF.Sin(levelAngle);
            builder.cos = MathF.Cos(levelAngle);
            Parallel.For(0, size, builder.ProcessRow);
        }

        /// <summary>
        /// Replaces each direction with the 3x3 mean around it. The means are written into a
        /// separate buffer, so every row reads the old field, never a neighbour's half-updated
        /// values.
        /// </summary>
        private void SmoothDirections()
        {
            SmoothDirectionRowsJob resampler = new SmoothDirectionRowsJob();
            resampler.level = this;
            resampler.gradientNew = new Vector2[size * size];
            Parallel.For(0, size, resampler.ProcessRow);
            // Swapping the buffers installs the smoothed field and hands the old one back to the
            // resampler.
            Vector2[] previous = directions;
            directions = resampler.gradientNew;
            resampler.gradientNew = previous;
        }

        /// <summary>
        /// Here size is the width of values and not this level's size, because Downsample passes
        /// the parent's width. An out-of-range coordinate snaps to the nearest edge; for example, x
        /// = -1 reads column 0.
        /// </summary>
        private float ClampedTap(float[] values, int size, int x, int y)
        {
            if (x < 0)
            {
                x = 0;
            }
            else if (x > size - 1)
            {
                x = size - 1;
            }

            if (y < 0)
            {
                y = 0;
            }
            else if (y > size - 1)
            {
                y = size - 1;
            }

            return values[y * size + x];
        }

        /// <summary>
        /// Central-difference gradient of `values` (size by size, edges clamped) at (x, y), in
        /// height per map width, turned by the angle whose sine and cosine are given.
        /// </summary>
        private static Vector2 RotatedGradient(float[] values, int size, int x, int y, float sin, float cos)
        {
            // Interior cells use (right - left) / 2, and edge cells use a one-sided difference
            // halved. Multiplying by size gives height per map width: for a ramp from 0 to 1
            // across N cells, neighbours differ by 1 / N, so gx = (2 / N) * 0.5 * N = 1. This
            // keeps magnitudes comparable between levels.
            float gx = (values[y * size + Math.Min(x + 1, size - 1)] - values[y * size + Math.Max(x - 1, 0)]) * 0.5f * size;
            float gy = (values[Math.Min(y + 1, size - 1) * size + x] - values[Math.Max(y - 1, 0) * size + x]) * 0.5f * size;
            // Turns (gx, gy) by the angle with the standard 2D rotation, so an angle of 0 leaves
            // the gradient as it is.
            return new Vector2(gx * cos - gy * sin, gx * sin + gy * cos);
        }

        internal sealed partial class DirectionRowsJob
        {
            public FlowLevel level;

            public float cos;

            public float sin;

            /// <summary>One row of the level's direction field, from the level's guide values.</summary>
            internal void ProcessRow(int row)
            {
                // Each row task writes only its own row of level.directions.
                for (int x = 0; x < level.size; x++)
                {
                    level.directions[row * level.size + x] = RotatedGradient(level.levelGuide, level.size, x, row, sin, cos);
                }
            }
        }

        internal sealed partial class SmoothDirectionRowsJob
        {
            public FlowLevel level;

            public Vector2[] gradientNew;

            /// <summary>One row of the new direction field: the 3x3 mean of the current one, edges clamped.</summary>
            internal void ProcessRow(int row)
            {
                // The size is cached from the level, and neighbour indices clamp to 0 and size -
                // 1, so edge cells reuse their border values in the 3x3 window.
                int size = level.size;
                for (int x = 0; x < size; x++)
                {
                    Vector2 sum = Vector2.Zero;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            sum += level.directions[Math.Clamp(row + dy, 0, size - 1) * size + Math.Clamp(x + dx, 0, size - 1)];
                    // Dividing by 9 gives the plain mean of the nine clamped taps, corners
                    // included.
                    gradientNew[row * size + x] = sum / 9f;
                }
            }
        }
    }

    /// <summary>
    /// State for one unmasked advection pass. The caller sets every field before Parallel.For, and
    /// rows only read them apart from their own slice of result.
    /// </summary>
    private sealed class AdvectJob
    {
        public Vector2[] starts;

        public FlowLevel rootLod;

        public float intensity;

        public float length;

        public int resolution;

        public int spectralQuality;

        public float QCoeff;

        public float[] result;

        /// <summary>
        /// For each pixel and each start, follows the direction field from the start until the
        /// travel count reaches length or the path leaves the grid, then adds the root-level height
        /// there times QCoeff.
        /// </summary>
        internal void ProcessRow(int row)
        {
            for (int column = 0; column < resolution; column++)
            {
                float sum = 0f;
                Vector2[] offsets = starts;
                for (int s = 0; s < offsets.Length; s++)
                {
                    Vector2 offset = offsets[s];
                    FlowLevel lod = rootLod;
                    int lodSteps = 0;
                    Vector2 position = new Vector2((float)column + offset.X, (float)row + offset.Y);
                    float travelled = 0f;
                    lod.SampleDirection(position.X, position.Y);
                    // speed is the direction magnitude capped at 1. It scales both the travel
                    // count and the move of each step.
                    float speed = 1f;
                    float sample;
                    while (travelled < length)
                    {
                        float step = lod.Step;
                        Vector2 direction = lod.SampleDirection(position.X, position.Y);
                        float magnitude = direction.Length();
                        float previous = travelled;
                        if (magnitude < 1f)
                        {
                            speed = magnitude;
                        }
                        else
                        {
                            speed = 1f;
                        }

                        // For magnitude below 1 the count grows by step / intensity, and for
                        // magnitude 1 or more by step / (magnitude * intensity). A zero direction
                        // gives 0 / 0 = NaN, and since NaN < length is false the while loop ends
                        // at the current point.
                        travelled += speed * step / (magnitude * intensity);
                        if (travelled > length)
                        {
                            // On overshoot the last step is cut to the part that fits. For
                            // example, with previous 9.5, travelled 10.5 and length 10, the step
                            // becomes 1 - 0.5 / 1 = 0.5.
                            step *= 1f - (travelled - length) / (travelled - previous);
                        }

                        // The direction is made unit length so that speed alone decides how far
                        // this step moves.
                        if (magnitude > 0f)
                        {
                            direction /= magnitude;
                        }

                        position += speed * direction * step;
                        // If the path leaves the grid, the position is clamped into 0 to
                        // resolution - 2 before sampling. The trace then stops.
                        if (position.X < 0f || position.X >= (float)resolution || position.Y < 0f || position.Y >= (float)resolution)
                        {
                            position = Vector2.Max(position, Vector2.Zero);
                            position = Vector2.Min(position, new Vector2((float)resolution - 2f));
                            break;
                        }

                        // After spectralQuality + 1 steps at one level the path moves to the next
                        // coarser level; the last level is kept once Next is null. With
                        // spectralQuality 3, the switch happens every 4 steps.
                        lodSteps++;
                        if (lodSteps > spectralQuality)
                        {
                            lodSteps = 0;
                            if (lod.Next != null)
                            {
                                lod = lod.Next;
                            }
                        }
                    }

                    // The height is always read from the root level, whichever level the path
                    // ended on.
                    sample = rootLod.SampleHeight(position.X, position.Y);
                    sum += sample * QCoeff;
                }

                result[row * resolution + column] = sum;
            }
        }
    }

    /// <summary>
    /// State for one masked advection pass. It is like AdvectJob, but takes a fixed count of steps
    /// per pixel that custom can scale or flip.
    /// </summary>
    private sealed class MaskedAdvectJob
    {
        public Vector2[] starts;

        public FlowLevel rootLod;

        public float length;

        public float[] custom;

        public int resolution;

        public float intensity;

        public int spectralQuality;

        public float QCoeff;

        public float[] result;

        /// <summary>
        /// Incremented once per finished row through Interlocked, because rows run on several
        /// threads.
        /// </summary>
        public int progress;

        internal void ProcessRow(int row)
        {
            for (int column = 0; column < resolution; column++)
            {
                float sum = 0f;
                Vector2[] offsets = starts;
                for (int s = 0; s < offsets.Length; s++)
                {
                    Vector2 offset = offsets[s];
                    FlowLevel lod = rootLod;
                    int lodSteps = 0;
                    Vector2 position = new Vector2((float)column + offset.X, (float)row + offset.Y);
                    Vector2 lastPosition = position;
                    bool hitEdge = false;
                    float distance = length;
                    float strength = 1f;
                    float sample;
                    // Without a mask, strength stays 1 and every pixel travels the full length.
                    if (custom != null)
                    {
                        // A mask value c in 0 to 1 maps to 2c - 1 in -1 to 1. For example, 0.75
                        // gives 0.5 and 0.25 gives -0.5.
                        float amount = custom[row * resolution + column] * 2f - 1f;
                        if (amount < 0f)
                        {
                            // For a negative amount, strength becomes 235 / 255 ≈ 0.92. It scales
                            // the distance below and every move in this trace.
                            strength = 235f/255;
                        }

                        // For example, length 4 and amount -0.5 give distance 4 * -0.5 * 0.92 ≈
                        // -1.84, so the loop below does not run.
                        distance *= amount * strength;
                    }

                    int travelled = 0;
                    // The count goes up in whole steps of (int)Step, which is 1 at every level. A
                    // distance of 0 or less skips the loop and leaves only the fractional step
                    // below.
                    for (; (float)travelled < distance; travelled += (int)lod.Step)
                    {
                        float step = lod.Step;
                        // The move per step is direction * step * intensity * strength, with no
                        // normalizing of the direction.
                        position += lod.SampleDirection(position.X, position.Y) * step * intensity * strength;
                        if (position.X < 0f || position.X >= (float)resolution || position.Y < 0f || position.Y >= (float)resolution)
                        {
                            position = Vector2.Max(position, Vector2.Zero);
                            position = Vector2.Min(position, new Vector2((float)resolution - 2f));
                            hitEdge = true;
                            break;
                        }

                        lodSteps++;
                        if (lodSteps > spectralQuality)
                        {
                            lodSteps = 0;
                            if (lod.Next != null)
                            {
                                lod = lod.Next;
                            }
                        }

                        // lastPosition only advances after a step that stayed inside the grid, and
                        // the fractional step after the loop starts from it.
                        lastPosition = position;
                    }

                    // A path that hit the edge keeps its clamped position and gets no fractional
                    // step.
                    if (!hitEdge)
                    {
                        float step = lod.Step;
                        // For distance 3.4 the loop takes four whole steps (travelled 0 to 3) and
                        // ends at 4, so fraction = (3.4 - 3) / 1 = 0.4. When the loop never runs,
                        // travelled is 0 and fraction is distance + 1; for example, -0.4 gives
                        // 0.6.
                        float fraction = (distance - (float)(travelled - (int)lod.Step)) / lod.Step;
                        position = lastPosition + lod.SampleDirection(lastPosition.X, lastPosition.Y) * step * intensity * fraction * strength;
                        position = Vector2.Max(position, Vector2.Zero);
                        position = Vector2.Min(position, new Vector2((float)resolution - 2f));
                    }

                    sample = rootLod.SampleHeight(position.X, position.Y);
                    sum += sample * QCoeff;
                }

                result[row * resolution + column] = sum;
            }

            // Counts this row as done once all of its columns are written.
            Interlocked.Increment(ref progress);
        }
    }

    /// <summary>
    /// State for one adaptive smear pass. Steps are damped by the local direction magnitude, and
    /// travel is counted as a float that q scales.
    /// </summary>
    private sealed class AdaptiveSmearJob
    {
        public Vector2[] starts;

        public FlowLevel rootLod;

        public float length;

        /// <summary>
        /// After the caller's remap this is the forward share, between 0 and 1: the forward path
        /// gets length * bias and the backward path gets the rest.
        /// </summary>
        public float bias;

        public Window window;

        public int ssaa;

        /// <summary>
        /// q scales both the travel count and the movement of each step. It is 0.01, or 2E-07 with
        /// normalize on.
        /// </summary>
        public float q;

        public float intensity;

        public int resolution;

        public int spectralQuality;

        public float QCoeff;

        public float[] data;

        public float[] result;

        /// <summary>
        /// For each pixel and start, averages heights along a forward path and a backward path with
        /// window weights, then adds that mean times QCoeff. If no weight accumulated, the pixel's
        /// input value is added instead.
        /// </summary>
        internal void ProcessRow(int row)
        {
            for (int column = 0; column < resolution; column++)
            {
                float sum = 0f;
                Vector2[] offsets = starts;
                for (int s = 0; s < offsets.Length; s++)
                {
                    Vector2 offset = offsets[s];
                    FlowLevel lod = rootLod;
                    int lodSteps = 0;
                    Vector2 position = new Vector2((float)column + offset.X, (float)row + offset.Y);
                    Vector2 lastPosition = new Vector2(0f, 0f);
                    float weightedSum = 0f;
                    float weightTotal = 0f;
                    float sample = 0f;
                    // With length 10 and bias 0.7 the forward reach is 7 and the backward reach is
                    // 3. A reach of 0 skips that side.
                    float reach = length * bias;
                    float travelled = 0f;
                    bool done = false;
                    if (reach > 0f)
                    {
                        float weight;
                        float step;
                        Vector2 direction;
                        while (true)
                        {
                            // The forward window divides by reach + 1, so t stays below 1 even at
                            // the end. With Bell, the weight at travelled 0 is 1 * (1 - 1) = 0.
                            if (window == Window.Bell)
                            {
                                weight = 1f - travelled / (reach + 1f);
                                weight *= weight;
                                weight *= 1f - weight;
                            }
                            else
                            {
                                weight = 1f;
                            }

                            step = lod.Step;
                            // The first forward sample also carries the bias share. With Box its
                            // weight is then just bias.
                            if (travelled == 0f)
                            {
                                weight *= bias;
                            }

                            // With ssaa 0 the direction comes from the nearest cell; otherwise it
                            // is blended bilinearly.
                            direction = ((ssaa != 0) ? lod.SampleDirection(position.X, position.Y) : lod.NearestDirection(position.X, position.Y));
                            float damping = 1f;
                            // damping is 72 + 74 * |direction|, for example 146 at magnitude 1. It
                            // shrinks both the move and the weight of this sample, so steep areas
                            // move less and count less.
                            damping = 72f + 74f * direction.Length();
                            float stepDamping = damping;
                            direction /= damping;
                            weight /= damping;
                            // A sample is read again only when the position has moved since the
                            // last read; otherwise the previous value is reused.
                            if (lastPosition != position)
                            {
                                sample = lod.SampleHeight(position.X, position.Y);
                            }

                            // Each sample adds height * step * weight, and weightTotal gets step *
                            // weight, so the result below is a weighted mean.
                            weightedSum += sample * step * weight;
                            weightTotal += step * weight;
                            lastPosition = position;
                            float previous = travelled;
                            // With q 0.01, intensity 0.00666 and damping 146, each step adds 0.01
                            // / 0.972 ≈ 0.0103 to travelled.
                            travelled += q * step / (stepDamping * intensity);
                            if (travelled >= reach)
                            {
                                // The last step is cut to the share that fits. For example, with
                                // previous 9.9, travelled 10.3 and reach 10 it is scaled by 0.1 /
                                // 0.4 = 0.25; travelled is then pinned to reach and the loop ends
                                // after the move.
                                step *= (reach - previous) / (travelled - previous);
                                travelled = reach;
                                done = true;
                            }

                            // The position moves forward by q * step times the damped direction,
                            // which is about 0.01 / 146 ≈ 6.8E-05 pixels at magnitude 1.
                            position += q * direction * step;
                            if (done || position.X < 0f || position.X >= (float)resolution || position.Y < 0f || position.Y >= (float)resolution)
                            {
                                break;
                            }

                            lodSteps++;
                            if (lodSteps > spectralQuality)
                            {
                                lodSteps = 0;
                                if (lod.Next != null)
                                {
                                    lod = lod.Next;
                                }
                            }
                        }

                        // The end point is clamped into the grid and gets one more sample, at t =
                        // reach / (reach + 1) when done. For reach 3 that is t = 0.75, which gives
                        // Bell weight 0.0625 * 0.9375 ≈ 0.059.
                        position = Vector2.Max(position, Vector2.Zero);
                        position = Vector2.Min(position, new Vector2((float)resolution - 2f));
                        if (window == Window.Bell)
                        {
                            weight = 1f - travelled / (reach + 1f);
                            weight *= weight;
                            weight *= 1f - weight;
                        }
                        else
                        {
                            weight = 1f;
                        }

                        step = lod.Step;
                        direction = lod.SampleDirection(position.X, position.Y);
                        float magnitude = direction.Length();
                        // The end sample's weight is divided by magnitude + 1 instead of the
                        // damping used inside the loop.
                        weight /= magnitude + 1f;
                        if (lastPosition != position)
                        {
                            sample = lod.SampleHeight(position.X, position.Y);
                        }

                        weightedSum += sample * step * weight;
                        weightTotal += step * weight;
                    }

                    // The backward path restarts at the same start offset on the root level, with
                    // fresh step and travel state.
                    reach = length * (1f - bias);
                    position = new Vector2((float)column + offset.X, (float)row + offset.Y);
                    lod = rootLod;
                    lodSteps = 0;
                    lastPosition = new Vector2(0f, 0f);
                    done = false;
                    travelled = 0f;
                    if (reach > 0f)
                    {
                        float weight;
                        float step;
                        float magnitude;
                        Vector2 direction;
                        while (true)
                        {
                            if (window == Window.Bell)
                            {
                                // The backward window divides by reach itself, not reach + 1, so a
                                // Bell weight falls to 0 exactly at the reach.
                                weight = 1f - travelled / reach;
                                weight *= weight;
                                weight *= 1f - weight;
                            }
                            else
                            {
                                weight = 1f;
                            }

                            if (travelled == 0f)
                            {
                                weight *= 1f - bias;
                            }

                            step = lod.Step;
                            direction = ((ssaa != 0) ? lod.SampleDirection(position.X, position.Y) : lod.NearestDirection(position.X, position.Y));
                            magnitude = direction.Length();
                            // The backward path damps by magnitude + 1 instead of 72 + 74 *
                            // magnitude, so its moves are larger for the same direction.
                            direction /= magnitude + 1f;
                            weight /= magnitude + 1f;
                            if (lastPosition != position)
                            {
                                sample = lod.SampleHeight(position.X, position.Y);
                            }

                            weightedSum += sample * step * weight;
                            weightTotal += step * weight;
                            lastPosition = position;
                            float previous = travelled;
                            // The travel per step is q * step / (magnitude * intensity), so
                            // stronger directions advance the count more slowly.
                            travelled += q * step / (magnitude * intensity);
                            if (travelled >= reach)
                            {
                                step *= 1f - (travelled - reach) / (travelled - previous);
                                travelled = reach;
                                done = true;
                            }

                            // Subtracting the direction walks against the field, which is what
                            // makes this the backward half.
                            position -= q * direction * step;
                            if (done || position.X < 0f || position.X >= (float)resolution || position.Y < 0f || position.Y >= (float)resolution)
                            {
                                break;
                            }

                            lodSteps++;
                            if (lodSteps > spectralQuality)
                            {
                                lodSteps = 0;
                                if (lod.Next != null)
                                {
                                    lod = lod.Next;
                                }
                            }
                        }

                        position = Vector2.Max(position, Vector2.Zero);
                        position = Vector2.Min(position, new Vector2((float)resolution - 2f));
                        if (window == Window.Bell)
                        {
                            weight = 1f - travelled / (reach + 1f);
                            weight *= weight;
                            weight *= 1f - weight;
                        }
                        else
                        {
                            weight = 1f;
                        }

                        step = lod.Step;
                        direction = lod.SampleDirection(position.X, position.Y);
                        magnitude = direction.Length();
                        weight /= magnitude + 1f;
                        if (lastPosition != position)
                        {
                            sample = lod.SampleHeight(position.X, position.Y);
                        }

                        weightedSum += sample * step * weight;
                        weightTotal += step * weight;
                    }

                    // The weighted mean of both halves is used when any weight accumulated. A zero
                    // total, for example when both reaches are 0, falls back to the unblurred
                    // input pixel.
                    if (weightTotal != 0f)
                    {
                        weightedSum /= weightTotal;
                        sum += weightedSum * QCoeff;
                    }
                    else
                    {
                        sum += data[row * resolution + column] * QCoeff;
                    }
                }

                result[row * resolution + column] = sum;
            }
        }
    }

    /// <summary>
    /// State for one fixed-step smear pass. Each whole step moves by the direction times intensity
    /// and adds one weighted sample.
    /// </summary>
    private sealed class FixedSmearJob
    {
        public Vector2[] starts;

        public FlowLevel rootLod;

        public float length;

        public float bias;

        public Window window;

        public int ssaa;

        public float intensity;

        public int resolution;

        public int spectralQuality;

        public float QCoeff;

        public float[] data;

        public float[] result;

        public int progress;

        internal void ProcessRow(int row)
        {
            for (int column = 0; column < resolution; column++)
            {
                float sum = 0f;
                Vector2[] offsets = starts;
                for (int s = 0; s < offsets.Length; s++)
                {
                    Vector2 offset = offsets[s];
                    FlowLevel lod = rootLod;
                    int lodSteps = 0;
                    Vector2 position = new Vector2((float)column + offset.X, (float)row + offset.Y);
                    Vector2 lastPosition = new Vector2(0f, 0f);
                    float weightedSum = 0f;
                    float weightTotal = 0f;
                    bool hitEdge = false;
                    int travelled;
                    float sample = 0f;
                    // The forward reach is length * bias in whole steps; for example, 2.5 gives
                    // loop steps at 0, 1 and 2.
                    float reach = length * bias;
                    // `travelled` counts whole steps of (int)Step, which is 1. A fractional reach
                    // is finished by the tail block below.
                    for (travelled = 0; (float)travelled < reach; travelled += (int)lod.Step)
                    {
                        float weight;
                        if (window == Window.Bell)
                        {
                            // With Bell, t = travelled / reach. For reach 2.5 the weights at
                            // travelled 0, 1 and 2 are 0, 0.36 * 0.64 ≈ 0.23 and 0.04 * 0.96 ≈
                            // 0.038.
                            weight = 1f - (float)travelled / reach;
                            weight *= weight;
                            weight *= 1f - weight;
                        }
                        else
                        {
                            weight = 1f;
                        }

                        if (travelled == 0)
                        {
                            weight *= bias;
                        }

                        float step = lod.Step;
                        // The sample is taken before the move, so a step that leaves the grid adds
                        // nothing from outside it.
                        if (lastPosition != position)
                        {
                            sample = lod.SampleHeight(position.X, position.Y);
                        }

                        weightedSum += sample * step * weight;
                        weightTotal += step * weight;
                        lastPosition = position;
                        Vector2 velocity;
                        // ssaa 0 uses the nearest cell's direction; other modes blend bilinearly.
                        if (ssaa == 0)
                        {
                            velocity = lod.NearestDirection(position.X, position.Y) * intensity;
                        }
                        else
                        {
                            velocity = lod.SampleDirection(position.X, position.Y) * intensity;
                        }

                        position += velocity * step;
                        // Leaving the grid ends this half and marks hitEdge, which skips the
                        // fractional tail.
                        if (position.X < 0f || position.X >= (float)resolution || position.Y < 0f || position.Y >= (float)resolution)
                        {
                            hitEdge = true;
                            break;
                        }

                        lodSteps++;
                        if (lodSteps > spectralQuality)
                        {
                            lodSteps = 0;
                            if (lod.Next != null)
                            {
                                lod = lod.Next;
                            }
                        }
                    }

                    // For reach 2.5 the loop ends with travelled 3, so fraction = (2.5 - 2) / 1 =
                    // 0.5. The tail sample is taken half a step past the last position and clamped
                    // into the grid.
                    if (!hitEdge && reach > 0f)
                    {
                        float fraction = (reach - (float)(travelled - (int)lod.Step)) / lod.Step;
                        float step = lod.Step;
                        position = lastPosition + lod.SampleDirection(lastPosition.X, lastPosition.Y) * step * intensity * fraction;
                        position = Vector2.Max(position, Vector2.Zero);
                        position = Vector2.Min(position, new Vector2((float)resolution - 2f));
                        float weight;
                        if (window == Window.Bell)
                        {
                            if (reach == 0f)
                            {
                                weight = 0f;
                            }
                            else
                            {
                                // With fraction 0.5 and reach 2.5, t = 2 * 0.5 / 2.5 = 0.4, so w =
                                // 0.36 and the weight is 0.36 * 0.64 ≈ 0.23. The tail then adds
                                // fraction * height * weight.
                                weight = 1f - 2f * fraction / reach;
                                weight *= weight;
                                weight *= 1f - weight;
                            }
                        }
                        else
                        {
                            weight = 1f;
                        }

                        weightedSum += fraction * lod.SampleHeight(position.X, position.Y) * weight;
                        weightTotal += fraction * weight;
                    }

                    // The backward half restarts at the same start on the root level and uses the
                    // rest of the length.
                    reach = length * (1f - bias);
                    hitEdge = false;
                    position = new Vector2((float)column + offset.X, (float)row + offset.Y);
                    lod = rootLod;
                    lodSteps = 0;
                    lastPosition = new Vector2(0f, 0f);
                    for (travelled = 0; (float)travelled < reach; travelled += (int)lod.Step)
                    {
                        float weight;
                        if (window == Window.Bell)
                        {
                            weight = 1f - (float)travelled / reach;
                            weight *= weight;
                            weight *= 1f - weight;
                        }
                        else
                        {
                            weight = 1f;
                        }

                        if (travelled == 0)
                        {
                            weight *= 1f - bias;
                        }

                        float step = lod.Step;
                        if (lastPosition != position)
                        {
                            sample = lod.SampleHeight(position.X, position.Y);
                        }

                        weightedSum += sample * step * weight;
                        weightTotal += step * weight;
                        lastPosition = position;
                        Vector2 velocity;
                        if (ssaa == 0)
                        {
                            velocity = lod.NearestDirection(position.X, position.Y) * intensity;
                        }
                        else
                        {
                            velocity = lod.SampleDirection(position.X, position.Y) * intensity;
                        }

                        // Subtracting the velocity walks against the direction field.
                        position -= velocity * step;
                        if (position.X < 0f || position.X >= (float)resolution || position.Y < 0f || position.Y >= (float)resolution)
                        {
                            hitEdge = true;
                            break;
                        }

                        lodSteps++;
                        if (lodSteps > spectralQuality)
                        {
                            lodSteps = 0;
                            if (lod.Next != null)
                            {
                                lod = lod.Next;
                            }
                        }
                    }

                    if (!hitEdge && reach > 0f)
                    {
                        float fraction = (reach - (float)(travelled - (int)lod.Step)) / lod.Step;
                        float step = lod.Step;
                        position = lastPosition + lod.SampleDirection(lastPosition.X, lastPosition.Y) * step * intensity * fraction;
                        position = Vector2.Max(position, Vector2.Zero);
                        position = Vector2.Min(position, new Vector2((float)resolution - 2f));
                        float weight;
                        if (window == Window.Bell)
                        {
                            if (reach == 0f)
                            {
                                weight = 0f;
                            }
                            else
                            {
                                // The backward tail weight uses t = fraction / reach. For fraction
                                // 0.5 and reach 2.5 that is 0.2, giving 0.04 * 0.96 ≈ 0.038.
                                weight = fraction / reach;
                                weight *= weight;
                                weight *= 1f - weight;
                            }
                        }
                        else
                        {
                            weight = 1f;
                        }

                        weightedSum += fraction * lod.SampleHeight(position.X, position.Y) * weight;
                        weightTotal += fraction * weight;
                    }

                    // A zero total falls back to the unblurred input pixel for this start.
                    if (weightTotal != 0f)
                    {
                        weightedSum /= weightTotal;
                        sum += weightedSum * QCoeff;
                    }
                    else
                    {
                        sum += data[row * resolution + column] * QCoeff;
                    }
                }

                result[row * resolution + column] = sum;
            }

            // Counts this row as done once all of its columns are written.
            Interlocked.Increment(ref progress);
        }
    }

    /// <summary>
    /// State for averaging data along the unit field from ComputeGradient. It uses whole steps of
    /// one pixel plus a fractional remainder.
    /// </summary>
    private sealed class GradientAverageJob
    {
        public float[] data;

        public int resolution;

        public Vector2[] gradient;

        public int length;

        public float remainder;

        public bool bidirectional;

        public float[] result;

        internal void ProcessRow(int row)
        {
            for (int column = 0; column < resolution; column++)
            {
                // The +2 cancels SampleBilinear's -2 shift, so the first sample lands on the pixel itself.
                Vector2 position = new Vector2((float)column + 2f, (float)row + 2f);
                float total = 0f;
                float count = 0f;
                bool hitEdge = false;
                // The forward loop samples at the pixel and then after each move, up to length
                // samples, stopping early if the path leaves the grid.
                for (int step = 0; step < length; step++)
                {
                    total += SampleBilinear(data, resolution, position.X, position.Y);
                    count += 1f;
                    // The direction is read from the cell at the integer part of the shifted
                    // position, so the bounds check on the previous move keeps this index in
                    // range.
                    position += gradient[(int)position.Y * resolution + (int)position.X];
                    if (position.X < 0f || position.X >= (float)resolution || position.Y < 0f || position.Y >= (float)resolution)
                    {
                        hitEdge = true;
                        break;
                    }
                }

                // The remainder adds a partial sample at the last position. For length 3 and
                // remainder 0.4, the forward half counts 3.4.
                if (!hitEdge)
                {
                    total += remainder * SampleBilinear(data, resolution, position.X, position.Y);
                    count += remainder;
                }

                // The backward half walks the negated field. Step 0 only moves, because the centre
                // was already counted, so for length 3 and remainder 0.4 it adds 2 + 0.4 and the
                // total count is 5.8.
                if (bidirectional)
                {
                    hitEdge = false;
                    position = new Vector2((float)column + 2f, (float)row + 2f);
                    for (int step = 0; step < length; step++)
                    {
                        if (step != 0)
                        {
                            total += SampleBilinear(data, resolution, position.X, position.Y);
                            count += 1f;
                        }

                        position -= gradient[(int)position.Y * resolution + (int)position.X];
                        if (position.X < 0f || position.X >= (float)resolution || position.Y < 0f || position.Y >= (float)resolution)
                        {
                            hitEdge = true;
                            break;
                        }
                    }

                    if (!hitEdge)
                    {
                        total += remainder * SampleBilinear(data, resolution, position.X, position.Y);
                        count += remainder;
                    }
                }

                // A zero count, for example with distance 0, keeps the input pixel unchanged.
                if (count != 0f)
                {
                    total /= count;
                    result[row * resolution + column] = total;
                }
                else
                {
                    result[row * resolution + column] = data[row * resolution + column];
                }
            }
        }
    }

    private sealed partial class UnitDirectionRowsJob
    {
        public float[] data;

        public int resolution;

        public float cos;

        public float sin;

        public Vector2[] gradient;

        /// <summary>
        /// One row of the full-resolution direction field: the guide's turned gradient at unit
        /// length (zero stays zero), since `GradientAverageJob` steps one pixel along it per sample.
        /// </summary>
        internal void ProcessRow(int row)
        {
            for (int x = 0; x < resolution; x++)
            {
                // The size factor is left out here because the vector is made unit length below
                // anyway.
                float gx = (data[row * resolution + Math.Min(x + 1, resolution - 1)] - data[row * resolution + Math.Max(x - 1, 0)]) * 0.5f;
                float gy = (data[Math.Min(row + 1, resolution - 1) * resolution + x] - data[Math.Max(row - 1, 0) * resolution + x]) * 0.5f;
                Vector2 direction = new Vector2(gx * cos - gy * sin, gx * sin + gy * cos);
                float length = direction.Length();
                gradient[row * resolution + x] = length > 0f ? direction / length : Vector2.Zero;
            }
        }
    }
}
