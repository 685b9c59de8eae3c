/*
 * Grows the bright areas of a square height map with a flat shape (a disk, line, arc, cone or
 * cross), and gets erosion by inverting the map before and after the same growth. Apply turns the
 * chosen shape into a list of direction vectors and per-direction lengths, then passes them to a
 * DirectionalFilter. The filter runs a one-dimensional running maximum along parallel wrapped
 * lines for each direction. Small disks skip the line passes and use DiskMax, a brute-force
 * windowed maximum. Large disks run DiskMax with a capped radius and then refine the result with
 * many short chained line passes. Filter keeps its working maps in fields that FilterDirection and
 * FilterLine read, so one filter instance runs one Filter call at a time.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Core;

/// <summary>
/// Each path returns a newly allocated map. For erosion the caller's map is inverted in place for a
/// while and restored before returning.
/// </summary>
internal static class ApertureMorphology
{
    /// <summary>
    /// size is a length in pixels, and angle and crossAngle are in degrees. With the defaults, a
    /// Disk dilation of the given size is produced with antialiasing on.
    /// </summary>
    internal static Map Apply(Map map, float size, ApertureKernel kernel = ApertureKernel.Disk, ApertureMode mode = ApertureMode.Dilation,
        int count = 4, bool antialias = true, float angle = 0, float crossAngle = 90f)
    {
        // Degrees are turned into radians because MathF.Cos and MathF.Sin take radians; 90 becomes
        // π/2.
        angle = angle / 180f * MathF.PI;
        crossAngle = crossAngle / 180f * MathF.PI;

        DirectionalFilter filter = new DirectionalFilter(map.Resolution.X);

        bool chained, ownsInput, symmetric, bidirectional;
        int steps;

        // Lines and arcs need a count of at least five, which the halving below turns into two
        // directions.
        if (kernel is ApertureKernel.Line or ApertureKernel.Arc)
        {
            count = Math.Max(count, 5);
        }
        // A cone is run as a line with a count of two, which the halving below turns into a single
        // direction.
        if (kernel == ApertureKernel.Cone)
        {
            kernel = ApertureKernel.Line;
            count = 2;
        }
        Vector2[] directions = null!;
        float[] sizes = null!;
        chained = true;
        ownsInput = false;

        // Erosion is done as the dual of dilation: invert, dilate, and then invert both the result
        // and the caller's map.
        if (mode == ApertureMode.Erosion)
        {
            Process.Invert(map);
        }
        // Each direction is walked in both orientations, so only half the count is needed; the
        // default of 4 gives 2 directions.
        count /= 2;

        symmetric = true;
        bidirectional = true;
        steps = count;

        if (kernel is ApertureKernel.Disk or ApertureKernel.Line or ApertureKernel.Arc)
        {
            if (kernel == ApertureKernel.Disk)
            {
                float thresholdEpsilon = 0;
                Map? dilated = null;

                // Sizes up to this limit are handled entirely by DiskMax with radius size + 1
                // (size 10 gives radius 11), and the line passes are skipped.
                if (size <= 431.5f)
                {
                    thresholdEpsilon = size + 1;
                    dilated = filter.DiskMax(map, thresholdEpsilon, antialias);

                    // This undoes the earlier inversion of the caller's map and turns the dilation
                    // of the inverted map into an erosion.
                    if (mode == ApertureMode.Erosion)
                    {
                        Process.Invert(map);
                        Process.Invert(dilated);
                    }
                    return dilated;
                }

                // Larger disks get a DiskMax pre-pass with the radius capped at 436, followed by
                // chained line passes over that intermediate map.
                thresholdEpsilon = Math.Min(size + 1, 436);
                dilated = filter.DiskMax(map, thresholdEpsilon, antialias);

                if (mode == ApertureMode.Erosion)
                {
                    // The caller's map is restored here because map is about to point at the
                    // intermediate result. ownsInput marks that result for disposal, which also
                    // keeps the final restore below from running.
                    Process.Invert(map);
                }
                map = dilated;
                ownsInput = true;

                // The number of line directions grows with size and is clamped. For example, size
                // 500 gives (int)(500 × 0.8242) = 412, which is clamped to 97 and then raised to
                // 99 steps.
                steps = (int)(size * (0.32f * 255f / 99f));
                steps = Math.Clamp(steps, 3, 97) + 2;
                bidirectional = true;
            }
            // structural elements, such as lines and arcs
            directions = new Vector2[steps];
            sizes = new float[steps];

            if (kernel is ApertureKernel.Disk or ApertureKernel.Line)
            {
                chained = true;
            }

            // The directions are spread evenly over a half turn, because each line is walked both
            // ways. With 2 steps they sit at angle and angle + 90°.
            float vectorStep = MathF.PI / steps;

            if (!symmetric)
            {
                vectorStep *= 2f;
            }

            LinkedList<float> angles = new LinkedList<float>();
            for (int index = 0; index < steps; index += 1)
            {
                float current = index * vectorStep + angle;

                // This keeps each angle within one turn when the angle offset pushes it past 2π.
                if (current > MathF.Tau)
                {
                    current -= MathF.Tau;
                }
                angles.AddLast(current);
            }

            // The directions are reordered greedily so that each next direction differs as much as
            // possible from the previous one. This starts from the first angle, and each chosen
            // angle is removed from the list.
            directions[0] = new Vector2(MathF.Cos(angles.First!.Value), MathF.Sin(angles.First.Value));
            float last = angles.First.Value;

            angles.RemoveFirst();

            for (int step = 1; step < steps; step += 1)
            {
                float best = 0;
                LinkedListNode<float> bestNode = null!;

                for (var node = angles.First; node != null; node = node.Next)
                {
                    // The angular distance is folded so that opposite orientations count as the
                    // same direction (modulo π when symmetric), and the largest folded distance
                    // wins.
                    float difference = MathF.Abs(node.Value - last);

                    if (symmetric)
                    {
                        difference = MathF.Min(difference, MathF.PI - difference);
                    }
                    else
                    {
                        difference = MathF.Min(difference, MathF.Tau - difference);
                    }
                    if (difference > best)
                    {
                        best = difference;
                        bestNode = node;
                    }
                }
                float current = bestNode!.Value;

                angles.Remove(bestNode);
                directions[step] = new Vector2(MathF.Cos(current), MathF.Sin(current));
                last = current;
            }

            // Arc directions are applied independently and merged by maximum rather than feeding
            // each other.
            if (kernel == ApertureKernel.Arc)
            {
                chained = false;
            }
            for (int index = 0; index < steps; index += 1)
            {
                // When chained, each pass gets 2/steps of the size, so the chained passes add up
                // to twice the size. For example, size 500 with 99 steps gives about 10.1 per
                // pass. Unchained passes each use the full size.
                sizes[index] = size * (chained ? 1f / steps * 2f : 1f);
            }
        }
        else if (kernel == ApertureKernel.Cross)
        {
            // A cross is two one-sided lines, at angle and at angle + crossAngle, each with length
            // 2 × size, merged by maximum.
            chained = false;
            bidirectional = false;
            directions = new Vector2[2];
            directions[0] = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            directions[1] = new Vector2(MathF.Cos(angle + crossAngle), MathF.Sin(angle + crossAngle));
            sizes = new float[2];
            sizes[0] = size * 2;
            sizes[1] = size * 2;
        }
        bool highQuality, bilinear;
        // Antialiasing turns on both the sub-pixel splatting of output values and the bilinear
        // sampling of input values.
        if (antialias)
        {
            highQuality = true;
            bilinear = true;
        }
        else
        {
            highQuality = false;
            bilinear = false;
        }
        Map result = filter.Filter(map, directions, sizes, chained, highQuality, bilinear, bidirectional);

        // Only the intermediate DiskMax map is disposed here; the caller's map is never disposed.
        if (ownsInput)
        {
            map.Dispose();
        }
        if (mode == ApertureMode.Erosion)
        {
            // The caller's map still holds inverted values only when no intermediate map replaced
            // it, so it is restored here. The result is then inverted to complete the erosion.
            if (!ownsInput)
            {
                Process.Invert(map);
            }
            Process.Invert(result);
        }

        return result;
    }

    /// <summary>
    /// Runs a running maximum of a chosen length along straight lines that wrap around the map
    /// edges, one direction at a time, and combines the directions either by chaining them or by
    /// taking a per-pixel maximum.
    /// </summary>
    private class DirectionalFilter
    {
        private int resolution;
        /// <summary>
        /// source is the working copy that lines are sampled from, output receives the current
        /// pass, and accumulated holds the running maximum for unchained passes.
        /// </summary>
        private Map source = null!, output = null!, accumulated = null!;
        private Fixed wrap;
        private float aspect, maxCoordinate;
        private Vector2[] directions = null!;

        public DirectionalFilter(int resolution)
        {
            this.resolution = resolution;
            // wrap is the map size as a fixed-point number. Step uses it as the modulus for
            // toroidal wrapping.
            wrap = (Fixed)this.resolution;
            aspect = Session.Terrain.Width / (Session.Terrain.Height * this.resolution);
            // This gives the largest float just below resolution - 1. For 512 that is about
            // 510.99997.
            maxCoordinate = NextAfterF(this.resolution - 1, 0f);
        }

        internal Map Filter(Map input, Vector2[] vectors, float[] sizes, bool chained, bool hq, bool bilinear, bool bidirectional)
        {
            directions = new Vector2[vectors.Length];
            if (input.Resolution.X != input.Resolution.Y && input.Resolution.X != resolution)
            {
                throw new ArgumentException("Ensure the input image is a square, with a power of 2 resolution.");
            }
            // The input is copied, so the caller's map is left unchanged by the passes.
            source = input.Copy();
            output = new Map(input.Resolution, 1);

            if (!chained)
            {
                accumulated = new Map(input.Resolution, 1);
                // The per-pixel maximum across directions starts from a cleared map.
                accumulated.Clear();
            }

            for (int i = 0; i < vectors.Length; i += 1)
            {
                directions[i] = Vector2.Normalize(vectors[i]);
            }

            for (int j = 0; j < vectors.Length; j += 1)
            {
                // output is cleared before each pass because the high-quality path adds values
                // into it rather than overwriting them.
                output.Clear();

                FilterDirection(directions[j], sizes[j], chained, hq, bilinear, bidirectional, true);

                if (chained)
                {
                    // source.Process is run against output with an identity function, so that in
                    // chained mode the next direction works on this pass's result.
                    source.Process(output, (v) => v);
                }
                else
                {
                    // For unchained passes, each direction's result is folded into accumulated
                    // with a per-pixel maximum.
                    accumulated.Process(accumulated, output, MathV.Max);
                }
            }
            if (!chained)
            {
                // The maps are swapped so that the returned output holds the merged maximum, and
                // the last per-pass map is disposed.
                Map temp = output;
                output = accumulated;
                accumulated = temp;
                accumulated.Dispose();
            }
            source.Dispose();

            return output;
        }

        private void FilterDirection(Vector2 direction, float size, bool chained, bool hq, bool bilinear, bool bidirectional, bool fractional = false)
        {
            Fixed startsX = (Fixed)0.5f, startsY = (Fixed)0.5f;
            // Lines are walked against the direction, with the step scaled so that its larger
            // component is exactly ±1. For example, a direction of (0.6, 0.8) becomes the step
            // (-0.75, -1).
            Vector2 step = -direction;
            Vector2 magnitude = Vector2.Abs(direction);

            // The major axis decides the line layout: there is one line per row (or column), each
            // starting at the pixel centre 0.5 on the near or far edge and moving one pixel per
            // step.
            if (magnitude.X > magnitude.Y)
            {
                step /= magnitude.X;
                Fixed stepY = (Fixed)step.Y;
                void forwardX(int i)
                {
                    for (int j = i * 4; j < i * 4 + 4; j += 1)
                    {
                        // Lines are handled in groups of four per parallel task, so the resolution
                        // / 4 tasks cover all rows when the resolution is a multiple of four.
                        FilterLine(startsX, j + startsY, Fixed.One, stepY, size, hq, bilinear, bidirectional, fractional);
                    }
                }
                void backwardX(int i)
                {
                    for (int j = i * 4; j < i * 4 + 4; j += 1)
                    {
                        // A negative major step starts each line at the last pixel centre, wrap -
                        // 1 + 0.5.
                        FilterLine(wrap - Fixed.One + startsX, j + startsY, -Fixed.One, stepY, size, hq, bilinear, bidirectional, fractional);
                    }
                }

                if (step.X > 0)
                {
                    Parallel.For(0, resolution / 4, forwardX);
                }
                else
                {
                    Parallel.For(0, resolution / 4, backwardX);
                }
            }
            else
            {
                step /= magnitude.Y;
                Fixed stepX = (Fixed)step.X;
                void forwardY(int i)
                {
                    for (int j = i * 4; j < i * 4 + 4; j += 1)
                    {
                        FilterLine(j + startsX, startsY, stepX, Fixed.One, size, hq, bilinear, bidirectional, fractional);
                    }
                }
                void backwardY(int i)
                {
                    for (int j = i * 4; j < i * 4 + 4; j += 1)
                    {
                        FilterLine(j + startsX, wrap - Fixed.One + startsY, stepX, -Fixed.One, size, hq, bilinear, bidirectional, fractional);
                    }
                }

                if (step.Y > 0)
                {
                    Parallel.For(0, resolution / 4, forwardY);
                }
                else
                {
                    Parallel.For(0, resolution / 4, backwardY);
                }
            }
        }

        /// <summary>
        /// Advances one step and wraps both coordinates into [0, limit), treating the map as a
        /// torus. It returns true when either coordinate wrapped, which FilterLine uses to start a
        /// new segment.
        /// </summary>
        private bool Step(ref Fixed x, ref Fixed y, ref Fixed dx, ref Fixed dy, ref Fixed limit)
        {
            x += dx;
            y += dy;
            bool wrapped = false;

            if (y < Fixed.Zero)
            {
                y += limit;
                wrapped = true;
            }
            if (y >= limit)
            {
                y -= limit;
                wrapped = true;
            }
            if (x < Fixed.Zero)
            {
                x += limit;
                wrapped = true;
            }
            if (x >= limit)
            {
                x -= limit;
                wrapped = true;
            }

            return wrapped;
        }

        internal Map DiskMax(Map heightmap, float radius, bool antialiased)
        {
            Map result = new Map(heightmap.Resolution, 1);
            // r2max is the squared radius reduced by half a pixel.
            float r2max = (radius - 0.5f) * (radius - 0.5f);
            Parallel.For(0, heightmap.Resolution.Y, row);

            void row(int y)
            {
                // The scanned window is clamped to the map, so DiskMax does not wrap at the edges
                // the way the line passes do.
                int top = Math.Max(y - (int)radius - 1, 0);
                int bottom = Math.Min(y + (int)radius + 1, heightmap.Resolution.Y - 1);
                for (int x = 0; x < heightmap.Resolution.X; x += 1)
                {
                    float peak = -214f;
                    int left = Math.Max(x - (int)radius - 1, 0);
                    int right = Math.Min(x + (int)radius + 1, heightmap.Resolution.X - 1);
                    for (int sy = top; sy <= bottom; sy += 1)
                    {
                        for (int sx = left; sx <= right; sx += 1)
                        {
                            float distanceSquared = (x - sx) * (x - sx) + (y - sy) * (y - sy);

                            if (distanceSquared <= r2max * r2max)
                            {
                                float distance = MathF.Sqrt(distanceSquared);
                                // The weight fades to zero near the rim. For radius 5 at distance
                                // 4.8 it is min(0.2 × 2.1, 1) = 0.42. Without antialiasing it
                                // becomes 0 here, because weights above 0.5 are rounded to 1 and
                                // the rest to 0.
                                float weight = Math.Min((radius - distance) * 2.1f, 1);

                                weight = antialiased ? weight : (weight > 0.5f) ? 1 : 0;
                                float value = heightmap[sx, sy];
                                // The weight multiplies the height, so rim samples contribute
                                // scaled-down values to the maximum.
                                peak = Math.Max(peak, value * weight);
                            }
                        }
                    }
                    result[x, y] = peak;
                }
            }

            return result;
        }

        private void FilterLine(Fixed x, Fixed y, Fixed dx, Fixed dy, float size, bool hq, bool bilinear, bool bidirectional = true, bool fractional = false)
        {
            // reach 1 gives each sample a window on both sides. With reach 0 a sample only covers
            // the positions from itself up to size ahead, so the output looks back along the line
            // only.
            float reach = bidirectional ? 1 : 0;
            // The length is converted into a half-width in samples. Each step covers |(dx, dy)|
            // pixels, so size 10 along the diagonal step (1, 1) becomes 10 / 2.83, about 3.54
            // samples on each side.
            size /= 2 * MathF.Sqrt(dx.Float * dx.Float + dy.Float * dy.Float);
            Fixed startX = x;
            Fixed startY = y;
            // The first set of buffers holds the part of the line before its first wrap, and the
            // second set holds the part after it. This keeps the maximum from spreading across the
            // wrap.
            using (PoolArray<int> firstIndices = new PoolArray<int>(resolution))
            {
                using (PoolArray<int> secondIndices = new PoolArray<int>(resolution))
                {
                    using (PoolArray<float> firstBounds = new PoolArray<float>(resolution + 1))
                    {
                        using (PoolArray<float> secondBounds = new PoolArray<float>(resolution + 1))
                        {
                            using (PoolArray<float> firstValues = new PoolArray<float>(resolution))
                            {
                                using (PoolArray<float> heightProcess = new PoolArray<float>(resolution))
                                {
                                    bool horizontal = Math.Abs((float)dx) > Math.Abs((float)dy);
                                    PoolArray<float> heightValues = firstValues;
                                    // The first pass samples the whole line. After a wrap, values
                                    // go into heightProcess starting again at position 0.
                                    for (int i = 0, position = 0; i < resolution; i += 1)
                                    {
                                        heightValues[position] = bilinear ? SampleBilinear(source, x, y) : source[x.Int, y.Int];
                                        if (Step(ref x, ref y, ref dx, ref dy, ref wrap))
                                        {
                                            heightValues = heightProcess;
                                            position = -1;
                                        }
                                        position += 1;
                                    }

                                    x = startX;
                                    y = startY;
                                    PoolArray<float> bounds = firstBounds;
                                    PoolArray<int> indices = firstIndices;
                                    heightValues = firstValues;
                                    int top = 0;
                                    bool restart = true;

                                    // The second pass builds a stack of dominant samples. Each
                                    // entry owns the interval from bounds[top] to bounds[top + 1]
                                    // within which it is the largest value in reach.
                                    for (int i = 0, position = 0; i < resolution; i += 1)
                                    {
                                        if (restart)
                                        {
                                            indices[0] = 0;
                                            // Each segment starts with its first sample owning the
                                            // window from -size to size.
                                            bounds[0] = -size;
                                            bounds[1] = size;
                                            restart = false;
                                            position = 0;
                                        }
                                        else
                                        {
                                            float bound = position - size * reach;
                                            // A new sample that is not higher than the top entry
                                            // only takes over once the top entry's window ends. A
                                            // higher sample claims its full window, starting from
                                            // position - size × reach.
                                            if (heightValues[position] <= heightValues[indices[top]])
                                            {
                                                bound = bounds[top + 1];
                                            }
                                            // Entries whose intervals would start after the new
                                            // sample's bound are fully covered by it, so they are
                                            // popped.
                                            while (bound < bounds[top])
                                            {
                                                top -= 1;
                                                bound = position - size * reach;
                                                if (heightValues[position] <= heightValues[indices[top]])
                                                {
                                                    bound = bounds[top + 1];
                                                }
                                            }
                                            top += 1;
                                            indices[top] = position;
                                            bounds[top] = bound;
                                            // The new entry's window ends at position + size.
                                            bounds[top + 1] = position + size;
                                        }
                                        // A wrap switches to the second buffers and restarts the
                                        // stack. The position is reset to 0 after the increment
                                        // below.
                                        if (Step(ref x, ref y, ref dx, ref dy, ref wrap))
                                        {
                                            heightValues = heightProcess;
                                            bounds = secondBounds;
                                            indices = secondIndices;
                                            top = 0;
                                            restart = true;
                                            position = -1;
                                        }
                                        position += 1;
                                    }

                                    x = startX;
                                    y = startY;
                                    bounds = firstBounds;
                                    indices = firstIndices;
                                    heightValues = firstValues;
                                    top = 0;

                                    // The third pass walks the line again and moves up the stack
                                    // until it finds the entry whose interval contains the current
                                    // position. That entry's sample is the maximum for this
                                    // position.
                                    for (int i = 0, position = 0; i < resolution; i += 1)
                                    {
                                        while (bounds[top + 1] < position)  // pop higher stacks
                                        {
                                            top += 1;
                                        }

                                        float value;
                                        if (fractional)
                                        {
                                            // Fractional mode blends with the previous stack entry
                                            // across the non-integer boundary. For bounds[top] =
                                            // 4.3 at position 4, blend = (0.3 + 1) / 2 = 0.65, so
                                            // the result is 0.65 of the previous entry plus 0.35
                                            // of the current one. Filter always passes fractional
                                            // as true.
                                            float blend = bounds[top] - position;
                                            blend += 1f;
                                            blend *= 0.5f;
                                            blend = Math.Clamp(blend, 0f, 1f);
                                            value = heightValues[indices[top]];
                                            value = heightValues[indices[Math.Max(top - 1, 0)]] * blend + value * (1 - blend);
                                        }
                                        else
                                        {
                                            value = heightValues[indices[top]];
                                        }
                                        if (!hq)
                                        {
                                            // Without high quality, the value is written straight
                                            // to the integer cell under the line's position.
                                            output[x.Int, y.Int] = value;
                                        }
                                        else if (horizontal)
                                        {
                                            // High quality splats the value across two cells along
                                            // the minor axis, by the sub-pixel offset from the
                                            // cell centre. A fraction of 0.8 gives 0.7 to row y
                                            // and 0.3 to row y + 1. AtomicAdd is used because
                                            // parallel lines can touch the same cell.
                                            float weight = y.Fraction - 0.5f;
                                            if (weight > 0)
                                            {
                                                output.AtomicAdd(x.Int, y.Int, value * (1 - weight));
                                                if ((int)y < resolution - 2)
                                                {
                                                    output.AtomicAdd(x.Int, y.Int + 1, value * weight);
                                                }
                                            }
                                            else
                                            {
                                                // Below the centre the weight is shifted into 0..1.
                                                // A fraction of 0.2 gives 0.7 to row y and 0.3 to
                                                // row y - 1. A line running exactly through pixel
                                                // centres (fraction 0.5) puts the full value in one
                                                // cell.
                                                weight += 1;
                                                output.AtomicAdd(x.Int, y.Int, value * weight);
                                                if ((int)y > 1)
                                                {
                                                    output.AtomicAdd(x.Int, y.Int - 1, value * (1 - weight));
                                                }
                                            }

                                            if (y.Int == 0 || y.Int == resolution - 1)
                                            {
                                                // The first and last rows are overwritten with the
                                                // unsplatted value.
                                                output.Data[resolution * (int)y + (int)x] = value;
                                            }
                                        }
                                        else
                                        {
                                            float weight = x.Fraction - 0.5f;
                                            if (weight > 0)
                                            {
                                                output.AtomicAdd(x.Int, y.Int, value * (1 - weight));
                                                if ((int)x < resolution - 2)
                                                {
                                                    output.AtomicAdd(x.Int + 1, y.Int, value * weight);
                                                }
                                            }
                                            else
                                            {
                                                weight += 1;
                                                output.AtomicAdd(x.Int, y.Int, value * weight);
                                                if ((int)x > 1)
                                                {
                                                    output.AtomicAdd(x.Int - 1, y.Int, value * (1 - weight));
                                                }
                                            }

                                            if (x.Int == 0 || x.Int == resolution - 1)
                                            {
                                                // The same direct overwrite applies to the first and
                                                // last columns for lines that run mainly vertically.
                                                output.Data[resolution * (int)y + (int)x] = value;
                                            }
                                        }
                                        // The third pass follows the same segment switch as the
                                        // second pass, so positions line up with the stored
                                        // stacks.
                                        if (Step(ref x, ref y, ref dx, ref dy, ref wrap))
                                        {
                                            heightValues = heightProcess;
                                            bounds = secondBounds;
                                            indices = secondIndices;

                                            top = 0;
                                            position = -1;
                                        }
                                        position += 1;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private float SampleBilinear(Map map, Fixed x, Fixed y)
        {
            Fixed maxX = (Fixed)(map.Resolution.X - 1);

            // The upper clamp is one raw fixed-point unit below the last pixel index, so x1 = x0 +
            // 1 stays inside the map.
            maxX.Raw -= 1;
            Fixed maxY = (Fixed)(map.Resolution.Y - 1);

            maxY.Raw -= 1;
            // The half-pixel shift moves to pixel centres, so a coordinate of 0.5 samples cell 0
            // exactly (fx = 0).
            x -= Fixed.Half;
            y -= Fixed.Half;

            if (x < Fixed.Zero)
            {
                x = Fixed.Zero;
            }
            else if (x > maxX)
            {
                x = maxX;
            }
            if (y < Fixed.Zero)
            {
                y = Fixed.Zero;
            }
            else if (y > maxY)
            {
                y = maxY;
            }
            int x0 = x.Int;
            int y0 = y.Int;
            int x1 = x0 + 1;
            int y1 = y0 + 1;
            float fx = x.Fraction;
            float fy = y.Fraction;
            float v00 = source[x0, y0];
            float v10 = source[x1, y0];
            float v01 = source[x0, y1];
            float v11 = source[x1, y1];
            // The four neighbours are interpolated first along x and then along y.
            float top = v00 + (v10 - v00) * fx;
            float bottom = v01 + (v11 - v01) * fx;
            return top + (bottom - top) * fy;
        }

        /// <summary>
        /// Returns the neighbouring float from `from` in the direction of `to`. It works by
        /// stepping the raw bit pattern one unit through the FloatBits overlay.
        /// </summary>
        public static float NextAfterF(float from, float to = float.MaxValue)
        {
            if (float.IsNaN(from) || float.IsNaN(to))
            {
                // NaN in either argument propagates through the sum.
                return from + to;
            }
            if (from == to)
            {
                return to;
            }

            FloatBits ans;
            ans.i = 0;
            ans.f = from;

            if (from == 0.0f)
            {
                // From zero, the result is the smallest subnormal, signed toward `to`.
                ans.i = 1;
                if (to > 0)
                    return ans.f;
                else
                    return -ans.f;
            }
            // Raising a positive value or lowering a negative one both increase the magnitude, so
            // the integer bits go up by one. Otherwise they go down by one.
            if ((from > 0) == (to > from))
            {
                ans.i++;
            }
            else
            {
                ans.i--;
            }
            return ans.f;
        }

        [StructLayout(LayoutKind.Explicit)]
        internal struct FloatBits
        {
            [FieldOffset(0)]
            public int i;
            [FieldOffset(0)]
            public float f;
        }
    }
}
