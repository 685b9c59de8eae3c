using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Contains implementation details for Miscellaneous node
/// </summary>
internal static class Others
{
    /// <summary>
    /// A constant fill-in channel at the build resolution: cleared to zero when value is set.
    /// </summary>
    internal static Map Constant(bool value) => MapFactory.CreateEmpty(value);

    internal static Map ApplyOilPaintEffect(Map heightfield, int brushSize, int coarseness)
    {
        Map result = new(heightfield.Resolution);
        int size = heightfield.Resolution.X;

        Parallel.For(0, size, y =>
        {
            for (int x = 0; x < size; x += 1)
            {
                // Heights are counted by exact float equality, so this only finds a shared value
                // where the map holds repeated, quantised heights.
                Dictionary<float, int> intensityCounts = [];

                // Count occurrences of each intensity value in the brush neighborhood
                for (int dy = -brushSize; dy <= brushSize; dy += 1)
                {
                    for (int dx = -brushSize; dx <= brushSize; dx += 1)
                    {
                        int nx = x + dx;
                        int ny = y + dy;

                        if (nx >= 0 && nx < size && ny >= 0 && ny < size)
                        {
                            float intensity = heightfield[nx, ny];

                            if (!intensityCounts.ContainsKey(intensity))
                            {
                                intensityCounts[intensity] = 0;
                            }
                            intensityCounts[intensity]++;
                        }
                    }
                }

                // Find the most frequent intensity value
                float maxCount = 0f;
                float mostFrequentIntensity = 0f;

                foreach (var pair in intensityCounts)
                {
                    // Strictly greater keeps the first intensity that reached the top count; ties
                    // are broken by dictionary order.
                    if (pair.Value > maxCount)
                    {
                        maxCount = pair.Value;
                        mostFrequentIntensity = pair.Key;
                    }
                }

                // Set the result value
                result[x, y] = mostFrequentIntensity;
            }
        });

        return result;
    }

    internal static Map SmoothedMedianBlur(Map heightfield, int size, int size2, int width)
    {
        Map result = new(width);
        // The radius grows with resolution in steps of 29 cells: width 1024 and size 5 give (5 /
        // 2) * (1024 / 29) = 2 * 35 = 70. Below width 29 the radius is 0.
        int halfSize = (size / 2) * (width / 29);
        int halfSize2 = (size2 / 2) * (width / 29);

        Parallel.For(0, width, y =>
        {
            // One buffer per row, reused for every x in that row, so parallel rows never share it.
            float[] neighborhood = new float[(2 * halfSize + 1) * (2 * halfSize2 + 1)];

            int index = 0;
            for (int x = 0; x < width; x += 1)
            {
                index = 0;
                for (int dy = -halfSize; dy <= halfSize; dy += 1)
                {
                    for (int dx = -halfSize2; dx <= halfSize2; dx += 1)
                    {
                        int nx = x + dx;
                        int ny = y + dy;

                        if (nx >= 0 && nx < width && ny >= 0 && ny < width)
                        {
                            neighborhood[index] = heightfield[nx, ny];
                            index += 1;
                        }
                    }
                }

                // Sorts only the entries written for the current x, since part of the window may
                // fall outside the map.
                Array.Sort(neighborhood, 0, index);

                int middleIndex = index / 2;
                // Averages the two values on either side of the middle instead of taking the
                // middle itself, which softens the result slightly. The window always has a
                // count of at least 1, and the neighbours are kept within the written entries.
                result[x, y] = (neighborhood[Math.Max(middleIndex - 1, 0)] + neighborhood[Math.Min(middleIndex + 1, index - 1)]) / 2f;
            }
        });

        return result;
    }

    internal static Map MedianBlur(Map heightfield, int size, int size2, int width)
    {
        Map result = new(width);
        int halfSize = (size / 2) * (width / 29);
        int halfSize2 = (size2 / 2) * (width / 29);

        Parallel.For(0, width, y =>
        {
            for (int x = 0; x < width; x += 1)
            {
                float averageHeight = 0f;
                int count = 0;
                for (int dy = -halfSize; dy <= halfSize; dy += 1)
                {
                    for (int dx = -halfSize2; dx <= halfSize2; dx += 1)
                    {
                        int nx = x + dx;
                        int ny = y + dy;

                        if (nx >= 0 && nx < width && ny >= 0 && ny < width)
                        {
                            averageHeight += heightfield[nx, ny];
                            count += 1;
                        }
                    }
                }

                // The divisor is the number of cells actually summed, so edge cells that were
                // skipped do not count.
                result[x, y] = averageHeight / count;
            }
        });

        return result;
    }

    internal static Map PixelateHeightfield(Map original, float pixelSizeRatio, bool antiAlias = true)
    {
        int resX = original.Resolution.X;
        // The block size is a fraction of the width, for example 0.05 at 1024 gives 51 cells. It
        // is at least 1 so the loops always advance.
        int pixelSize = (int)(pixelSizeRatio * resX);
        if (pixelSize < 1)
        {
            pixelSize = 1;
        }

        Map pixelized = new(original.Resolution);

        for (int i = 0; i < resX; i += pixelSize)
        {
            for (int j = 0; j < resX; j += pixelSize)
            {
                float averageHeight = 0;
                if (antiAlias)
                {
                    float totalHeight = 0;
                    int count = 0;
                    for (int x = 0; x < pixelSize && i + x < resX; x++)
                    {
                        for (int y = 0; y < pixelSize && j + y < resX; y++)
                        {
                            // Data is read with i as the row index; this function uses the same
                            // layout for both reading and writing, so blocks stay consistent.
                            int pixelIndex = (i + x) * resX + (j + y);
                            totalHeight += original.Data[pixelIndex];
                            count++;
                        }
                    }
                    // count is never zero, because the block start is always inside the map.
                    averageHeight = totalHeight / count;
                }
                else
                {
                    // No antialiasing, take the middle of the pixel. Constrain values to available size
                    int middleX = Math.Min(i + pixelSize / 2, resX - 1);
                    int middleY = Math.Min(j + pixelSize / 2, resX - 1);
                    averageHeight = original.Data[middleX * resX + middleY];
                }

                for (int x = 0; x < pixelSize && i + x < resX; x++)
                {
                    for (int y = 0; y < pixelSize && j + y < resX; y++)
                    {
                        int pixelIndex = (i + x) * resX + (j + y);
                        pixelized.Data[pixelIndex] = averageHeight;
                    }
                }
            }
        }

        return pixelized;
    }


    internal static Map HardDenoise(Map m)
    {
        var stride = m.Resolution.X;
        // Reads use the original map and writes use the copy, so cells changed in this pass do
        // not affect their neighbours.
        var hx = m.Copy();

        // The one-cell border is never visited, so its heights are passed through unchanged.
        Parallel.For(1, stride - 1, y =>
        {
            for (int x = 1; x < stride - 1; x++)
            {
                float left = m[x - 1, y], right = m[x + 1, y];
                float down = m[x, y - 1], up = m[x, y + 1];

                float current = m[x, y];
                float noise = (left + right + down + up) * 0.19f;
                if ((current > noise * 1.2f && left <= noise) ||
                    right <= noise ||
                    down <= noise ||
                    up <= noise)
                {
                    hx[x, y] = noise;
                }
            }
        }
        );
        return hx;
    }

    internal static Map SwirlHeightfield(Map original, float swirlAmount, Float2 center)
    {
        int dimension = original.Resolution.X;

        var result = new Map(original.Resolution);
        // The centre is given as a fraction of the map, so (0.5, 0.5) is the middle.
        float centerX = center.X * dimension;
        float centerY = center.Y * dimension;


        for (int y = 0; y < dimension; y++)
        {
            for (int x = 0; x < dimension; x++)
            {
                // Calculate the offset from the center point for this pixel
                float dx = x - centerX;
                float dy = y - centerY;

                // Calculate the distance from the center
                float distance = MathF.Sqrt(dx * dx + dy * dy);

                // Calculate the swirl angle based on the distance from the center
                float theta = swirlAmount * distance;

                // Calculate the rotated x and y coordinates using the swirl angle
                float rotatedX = MathF.Sin(theta);
                float rotatedY = MathF.Cos(theta);

                // Calculate the final x and y coordinates after swirling
                float finalX = rotatedY * dx - rotatedX * dy + centerX;
                // This is a standard 2D rotation of (dx, dy) by theta around the centre, used as
                // the source position to sample from.
                float finalY = rotatedX * dx + rotatedY * dy + centerY;

                // Sample the height from the original heightfield using interpolation
                float interpolatedHeight = InterpolateHeight(original.Data, dimension, finalX, finalY);

                // Set the height for the current pixel in the result heightfield
                result.Data[y * dimension + x] = interpolatedHeight;
            }
        }

        return result;
    }

    private static float InterpolateHeight(float[] heightfield, int dimension, float x, float y)
    {
        x = MirrorCoordinate(x, dimension);
        y = MirrorCoordinate(y, dimension);


        int x0 = (int)x;
        int y0 = (int)y;
        // Clamping the upper neighbour keeps the last row and column readable; there the fraction
        // is zero, so the clamped sample adds no weight.
        int x1 = Math.Min(x0 + 1, dimension - 1);
        int y1 = Math.Min(y0 + 1, dimension - 1);

        float fractionX = x - x0;
        float fractionY = y - y0;

        float heightSW = heightfield[y0 * dimension + x0];
        float heightSE = heightfield[y0 * dimension + x1];
        float heightNW = heightfield[y1 * dimension + x0];
        float heightNE = heightfield[y1 * dimension + x1];

        float interpolatedHeightWest = heightSW + (heightSE - heightSW) * fractionX;
        float interpolatedHeightEast = heightNW + (heightNE - heightNW) * fractionX;
        float interpolatedHeight = interpolatedHeightWest + (interpolatedHeightEast - interpolatedHeightWest) * fractionY;

        return interpolatedHeight;
    }

    private static float MirrorCoordinate(float coordinate, int dimension)
    {
        if (coordinate < 0)
        {
            coordinate = -coordinate;
        }
        else if (coordinate >= dimension)
        {
            // Mirrors across the far edge so that dimension maps to dimension - 1 and dimension +
            // 3 maps to dimension - 4, keeping the sampled terrain continuous instead of clamped
            // flat.
            coordinate = 2 * dimension - coordinate - 1;
        }

        // Ensure the coordinate is within the valid range
        coordinate = MathF.Max(0, MathF.Min(dimension - 1, coordinate));

        return coordinate;
    }
}
