/*
 * Turns a heightmap into a sparse point cloud and rasterizes it back into maps. Build first
 * derives a per-pixel probability mask from local curvature and slope. It then fills a Vector3
 * array with points placed by one of two strategies, chosen by Version, and passes the array to
 * MeshRasterizer. Both strategies use exponential-key weighted sampling over a priority queue, and
 * each point sits at a pixel centre with the heightmap value as Z. PlacePoints1 also writes zeros
 * into the mask it receives, so the mask is changed during placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;
using Serilog;

namespace DalsaTec.Gaea.Nodes;

[Name("Meshify")]
[Family("Shape")]
[ShortCode("msf")]
[Toolbox(NodeCategory.Shape)]
[Classification(Classification.New)]
public class Meshify : Node
{
    private float vertices = 98f;

    [Group("Meshify")]
    [Parameter(min: 4, max: 1000000, defaultValue: 10000f)]
    [Curve(8f)]
    public float Vertices
    {
        get => vertices;
        set => vertices = value;
    }

    private int seed = Global.GetRandomSeed();

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => seed;
        set => seed = value;
    }

    private float density = 0.5f;

    [Parameter(min: 0f, max: 1f, defaultValue: 0.5f)]
    public float DetailSensitivity
    {
        get => density;
        set => density = value;
    }

    public Meshify()
    {
        Name = "Meshify";
        Ports.Add(new Port("In", PortType.Image) { RenderIntent = RenderIntent.Color });
        Ports.Add(new Port("heightOut", PortType.Data) { RenderIntent = RenderIntent.Color });
        Ports.Add(new Port("control", PortType.Data) { RenderIntent = RenderIntent.Height });
        Version = 1;
    }

    /// <summary>
    /// The mask is disposed by the using block only after rasterization and the commits, because
    /// placement reads it and PlacePoints1 writes into it.
    /// </summary>
    internal override void Build()
    {
        var input = GetMap(In);
        var controlMap = GetMap("control")?.Copy();
        var resolution = context.Resolution;
        // Vertices is truncated to an int for the array length, so a value of 10000.7 gives 10000
        // slots.
        var points = new Vector3[(int)Vertices];
        Map probability;
        (Map Height, Map Normal) outputs = default;
        using (probability = GetProbabilityMask(input, DetailSensitivity))
        {
            Log.Information(Version.ToString());
            // The constructor sets Version to 1, which selects PlacePoints1; a Version of 0
            // selects PlacePoints0.
            if (Version == 0)
                PlacePoints0(input, probability, points, (int)Vertices, Seed);
            else
                PlacePoints1(input, probability, points, (int)Vertices, Seed);
            MeshRasterizer.RasterizePointCloud(new MeshRasterizer.Parameters { Resolution = resolution }, points, ref outputs, controlMap);
            Commit(outputs.Height, true, true);
            Commit("heightOut", outputs.Normal);
            if (controlMap != null)
                Commit("normalOutScale", controlMap, RenderIntent.Color);
        }
    }

    /// <summary>
    /// Builds a one-channel mask the size of the input, where larger values mark pixels that should
    /// attract more points. Each pixel scores its absolute Laplacian response, plus 20.5 if it is
    /// flat but touches a sloped neighbour. The scores are then raised to a power and floored.
    /// </summary>
    internal Map GetProbabilityMask(Map input, float detailSensitivity)
    {
        var resolution = input.Resolution;
        var mask = new Map(resolution, 1);

        using var slope = input.GetSlope(0f, 0f, 0f);

        // Rows run in parallel; each iteration writes only its own row of mask and only reads
        // input and slope, so rows never write to the same pixel.
        Parallel.For(0, resolution.Y, y =>
        {
            // Neighbour indices clamp to the border, so edge pixels reuse their own row or column
            // in place of the missing one.
            int yMinus = Math.Max(y - 1, 0);
            int yPlus = Math.Min(y + 1, resolution.Y - 1);

            for (int x = 0; x < resolution.X; x += 1)
            {
                // edge conditions
                int xMinus = Math.Max(x - 1, 0);
                int xPlus = Math.Min(x + 1, resolution.X - 1);

                // grid for center pixel
                float a = input[xMinus, yMinus];
                float b = input[x, yMinus];
                float c = input[xPlus, yMinus];

                float d = input[xMinus, y];
                float e = input[x, y];
                float f = input[xPlus, y];

                float g = input[xMinus, yPlus];
                float h = input[x, yPlus];
                float i = input[xPlus, yPlus];

                // Discrete Laplacian with weights 1/16 for diagonals and 1/8 for edges, normalised to
                // sum to one, so a flat or linear patch scores near zero and a value of 1 beside zeros scores 1.
                float curvature = MathF.Abs(e - ((a + c + g + i) * 0.0625f + (b + d + f + h) * 0.125f) / 0.75f);

                float sa = slope[xMinus, yMinus];
                float sb = slope[x, yMinus];
                float sc = slope[xPlus, yMinus];

                float sd = slope[xMinus, y];
                float se = slope[x, y];
                float sf = slope[xPlus, y];

                float sg = slope[xMinus, yPlus];
                float sh = slope[x, yPlus];
                float si = slope[xPlus, yPlus];
                // A pixel with zero slope beside any sloped neighbour marks the rim of a flat
                // area; the fixed 20.5 bonus is over twenty times the score of an isolated 1 among
                // zeros, so these rims are strongly favoured.
                bool addCurvature = se == 0 &&
                                    (sa > 0 || sb > 0 || sc > 0 || sd > 0 || sf > 0 || sg > 0 || sh > 0 || si > 0);
                curvature += addCurvature ? 20.5f : 0f;
                mask[x, y] = curvature;
            }
        });
        var ds = new Vector<float>(detailSensitivity * 33 + 8);
        mask = mask.Abs();
        // The exponent is DetailSensitivity times 5, and the 0.08 floor keeps every pixel
        // eligible. At the default 0.5, a score of 0.1 becomes 0.1^2.5 ≈ 0.0032 and is lifted to
        // 0.08, while a rim score of 20.5 grows to about 1900.
        mask.Process(mask,
            x => MathV.Max(MathV.Pow(x, new Vector<float>(detailSensitivity * 5)), new Vector<float>(0.08f)));

        return mask;
    }

    /// <summary>
    /// Shuffles map.Data in place with a Fisher-Yates pass from the last index down, swapping each
    /// slot with one drawn by NextInt(index + 1), so the same seed gives the same order.
    /// </summary>
    private static void ShuffleMapT<T>(Map<T> map, int seed)
    {
        var xorShift64Star = new XorShift64Star(seed);
        var resolution = map.Resolution;
        for (int index = resolution.Area - 1; index > 0; --index)
        {
            int swapIndex = xorShift64Star.NextInt(index + 1);
            T value = map.Data[index];
            map.Data[index] = map.Data[swapIndex];
            map.Data[swapIndex] = value;
        }
    }

    /// <summary>
    /// Pins the four corner pixel centres, then keeps a weighted random sample of the other pixels.
    /// Each pixel gets the key -ln(u)/weight, so higher-probability pixels tend to draw smaller
    /// keys, and the queue retains the smallest ones.
    /// </summary>
    private static void PlacePoints0(Map heightmap, Map probability, Vector3[] points, int pointsCount, int seed)
    {
        var resolution = probability.Resolution;
        // make 4 point in corners for clean tris
        points[0] = new Vector3(0.5f, 0.5f, heightmap[0, 0]);
        points[1] = new Vector3(0.5f, resolution.Y - .5f, heightmap[0, resolution.Y - 1]);
        points[3] = new Vector3(resolution.X - .5f, .5f, heightmap[resolution.X - 1, 0]);
        points[2] = new Vector3(resolution.X - .5f, resolution.Y - 0.5f, heightmap[resolution.X - 1, resolution.Y - 1]);
        // The corners occupy slots 0 to 3 and the sampled points are written from slot 5, so the
        // queue is capped at pointsCount minus 5.
        pointsCount -= 5;
        var priorityQueue = new PriorityQueue<(int X, int Y), float>();
        var xorShift64Star = new XorShift64Star(seed);
        for (int y = 0; y < resolution.Y; y += 1)
        {
            for (int x = 0; x < resolution.X; x += 1)
            {
                // Skips the four corner pixels so they cannot be picked a second time.
                if ((x != 0 || y != 0) && (x != 0 || y != resolution.Y - 1) &&
                    (x != resolution.X - 1 || y != 0) &&
                    (x != resolution.X - 1 || y != resolution.Y - 1))
                {
                    float weight = probability[x, y];
                    float uniform = xorShift64Star.NextDouble();
                    // A zero draw would make -ln(u) infinite; 1E-10 caps the key numerator at
                    // about 23.
                    if (uniform == 0.0)
                        uniform = 1E-10f;
                    float key = -MathF.Log(uniform) / weight;
                    // PriorityQueue dequeues the lowest priority first, so enqueuing -key and
                    // dequeuing on overflow drops the pixel with the largest key, leaving the
                    // smallest keys.
                    priorityQueue.Enqueue((x, y), -key);
                    if (priorityQueue.Count > pointsCount)
                        priorityQueue.Dequeue();
                }
            }
        }

        int pointIndex = 5;
        while (priorityQueue.Count > 0)
        {
            (int, int) element = priorityQueue.Dequeue();
            points[pointIndex++] = new Vector3(element.Item1 + 0.5f, element.Item2 + 0.5f, heightmap[element.Item1, element.Item2]);
        }
    }

    /// <summary>
    /// Lays a jittered grid whose size grows with the square root of pointsCount, then fills the
    /// rest with the same exponential-key weighted sampling as PlacePoints0, keeping grid pixels
    /// out of it by zeroing them in probability.
    /// </summary>
    private static void PlacePoints1(Map heightmap, Map probability, Vector3[] points, int pointsCount, int seed)
    {
        float jitterFactor = 0.746f;
        
        var resolution = heightmap.Resolution;
        // For pointsCount 10000: 10000 * 0.746 = 7460 and sqrt(10000) * 2 = 200, so 200 grid
        // points are requested. A square map then gives baseGridDim = round(sqrt(200)) = 14, a 14
        // x 14 grid of 196 points, and 9804 sampled points.
        int requiredPointsCount = Math.Min((int) (pointsCount * jitterFactor), (int) MathF.Sqrt(pointsCount) * 2);
        
        var rng = new XorShift64Star(seed);

        // --- 1. Calculate Grid Dimensions ---
        // Calculate grid size to roughly fill the pointsCount, maintaining map aspect ratio.
        float aspectRatio = (float) resolution.X / resolution.Y;

        // Base grid dimension calculation
        int baseGridDim = (int) Math.Round(Math.Sqrt(requiredPointsCount / aspectRatio));

        // Adjust X and Y grid counts to better fit the aspect ratio
        // Ensure at least a minimal grid resolution (e.g., 3x3)
        int gridCountX = (int) Math.Round(baseGridDim * aspectRatio);
        // With very small pointsCount the 3 x 3 minimum can exceed it; for 4 vertices the grid is
        // 9 points, pointsToSample clamps to 0 and only the first 4 grid points are stored.
        if (gridCountX < 3) gridCountX = 3;

        int gridCountY = (int) Math.Round((double) baseGridDim);
        if (gridCountY < 3) gridCountY = 3;


        // Recalculate total actual points based on the corrected grid count
        int actualRequiredPoints = gridCountX * gridCountY;

        // Points remaining to be sampled from the probability mask
        int pointsToSample = pointsCount - actualRequiredPoints;

        if (pointsToSample < 0)
        {
            pointsToSample = 0;
        }

        // Grid spacing should be based on (grid size - 1) to ensure points hit the image corners
        float dxGrid = (float) (resolution.X - 1) / (gridCountX - 1);
        float dyGrid = (float) (resolution.Y - 1) / (gridCountY - 1);


        // --- 2. Place Grid Points (Corners and Jittered Internals) ---
        int currentPointIndex = 0;

        for (int y = 0; y < gridCountY; y += 1)
        {
            for (int x = 0; x < gridCountX; x += 1)
            {
                // Calculate base position on the grid for corners (0, N-1) and internal points
                float baseX = x * dxGrid;
                float baseY = y * dyGrid;

                // Calculate jitter for internal points ONLY (ensures corners are not jittered off the edge)
                float jitterX = 0;
                float jitterY = 0;

                if (x != 0 && x != gridCountX - 1)
                {
                    // Jitter spans ±0.37 of a cell, about ±29 pixels at that spacing, so two
                    // neighbouring jittered points cannot swap order along an axis.
                    jitterX = (rng.NextDouble() * 2 - 1) * 0.37f * dxGrid;
                }

                if (y != 0 && y != gridCountY - 1)
                {
                    jitterY = (rng.NextDouble() * 2 - 1) * 0.37f * dyGrid;
                }

                // Apply jitter only to internal points
                int finalX = (int) Math.Clamp(baseX + jitterX, 0, resolution.X - 1);
                int finalY = (int) Math.Clamp(baseY + jitterY, 0, resolution.Y - 1);

                if (currentPointIndex < pointsCount)
                    points[currentPointIndex++] =
                        new Vector3(finalX + 0.5f, finalY + 0.5f, heightmap[finalX, finalY]);
                
                // Give the grid point location zero weight in the probability map so it is not sampled again
                probability[finalX, finalY] = 0;
            }
        }


        // --- 3. Probabilistically Sample Remaining Points ---
        var priorityQueue = new PriorityQueue<(int X, int Y), float>();

        // Iterate through the entire map, treating every pixel as a candidate for filling the remaining pointsToSample
        for (int y = 0; y < resolution.Y; y++)
        {
            for (int x = 0; x < resolution.X; x++)
            {
                // Skip pixels without a positive probability
                if (!(probability[x, y] <= 0))
                {
                    float probVal = probability[x, y];
                    float randomX = rng.NextDouble();
                    if (randomX == 0.0)
                        randomX = 1E-10f;

                    // Score higher for higher probability
                    float score = -MathF.Log(randomX) / probVal;

                    priorityQueue.Enqueue((x, y), -score);
                    // When pointsToSample is 0, each enqueue is removed at once, leaving the queue
                    // empty.
                    if (priorityQueue.Count > pointsToSample)
                    {
                        priorityQueue.Dequeue();
                    }
                }
            }
        }

        // The index cap keeps writes inside the array even when the grid has already filled it.
        while (priorityQueue.Count > 0 && currentPointIndex < pointsCount)
        {
            (int X, int Y) element = priorityQueue.Dequeue();
            var x = element.X;
            var y = element.Y;
            points[currentPointIndex++] = new Vector3(x + 0.5f, y + 0.5f, heightmap[x, y]);
        }
    }
}
