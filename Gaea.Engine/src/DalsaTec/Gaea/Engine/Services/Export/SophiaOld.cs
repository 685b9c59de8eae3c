using System;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Engine.Services.Export;

/// <summary>
/// Converts a heightmap into a simplified triangle mesh by recursively splitting
/// right triangles wherever the approximation error exceeds the allowed maximum.
/// </summary>
public class SophiaOld
{
    internal int CellsPerSide;
    private int gridSize;

    private float[] Terrain;

    private float[] errors;
    private int[] indices;

    //Vertex coordinates, stored as x, y pairs.
    private int[] vertices;

    //Vertex indices of the triangles, three per triangle.
    private int[] triangles;

    //Current Index of allocated triangles.
    private int triangleIndex;

    //Total allocated vertices.
    private int vertexCount;

    //Total allocated triangles.
    private int triangleCount;

    private float maxError = 1;
    private float safetyThreshold = ResourceArrays.GetSingle(68);
    private int optimizationThreshold = ResourceArrays.GetInt32(69);
    private float accuracy = ResourceArrays.GetSingle(69);
    private float finderAccuracy = ResourceArrays.GetSingle(69);
    private int targetPolycount;

    /// <summary>
    /// Sets the maximum allowable error in a mesh.
    /// </summary>
    public float MaxError
    {
        get { return maxError; }
        set { maxError = value; }
    }

    /// <summary>
    /// The lower bound for the maximum error while searching for the target polygon count.
    /// </summary>
    public float SafetyThreshold
    {
        get { return safetyThreshold; }
        set { safetyThreshold = value; }
    }

    /// <summary>
    /// OptimizationThreshold is the bailout in the built in optimization system- 
    /// if the system fails to reach a target poly-count after this many times, 
    /// it will bail.
    /// </summary>
    public int OptimizationThreshold
    {
        get { return optimizationThreshold; }
        set { optimizationThreshold = value; }
    }

    /// <summary>
    /// Factor applied to the maximum error on each optimization pass.
    /// </summary>
    public float Accuracy
    {
        get { return accuracy; }
        set { accuracy = value; }
    }

    /// <summary>
    /// The FinderAccuracy setting helps the optimizer as it tries to get close to the TargetPolycount.
    /// </summary>
    public float FinderAccuracy
    {
        get { return finderAccuracy; }
        set { finderAccuracy = value; }
    }

    /// <summary>
    /// The polygon count the optimizer aims for.
    /// </summary>
    public int TargetPolycount
    {
        get { return targetPolycount; }
        set { targetPolycount = value; }
    }

    /// <summary>
    /// The heightmap is padded to a square grid before processing.
    /// </summary>
    /// <param name="terrain">The heightmap</param>
    /// <param name="polygonCount">The desired number of polygons</param>
    public SophiaOld(ref float[] terrain, int polygonCount = 65000)
    {
        Terrain = PadToSquare(terrain);

        // Forces Integer to round down
        int samplesPerSide = (int)Math.Sqrt(Terrain.Length);
        // Terrain now has CellsPerSide + 1 samples per side. Split midpoints use >> 1, so every
        // split lands on a sample only when CellsPerSide is a power of two. For example, a 1024 x
        // 1024 input pads to 1025 samples and gives 1024 cells.
        CellsPerSide = samplesPerSide - 1;
        gridSize = samplesPerSide;

        TargetPolycount = polygonCount;

        if (TargetPolycount <= ResourceArrays.GetInt32(150))
        {
            MaxError = 1;
        }
    }

    /// <summary>
    /// Builds a grid whose side is one sample longer than floor(sqrt(length)). The first cells *
    /// cells samples are copied row by row, and then the last row and column repeat their neighbours. For
    /// example, 1024 x 1024 becomes 1025 x 1025. When the length already equals (cells + 1)^2, the
    /// samples are copied unchanged.
    /// </summary>
    internal float[] PadToSquare(float[] source)
    {
        int cells = (int)Math.Sqrt(source.Length);
        int paddedSide = cells + 1;
        bool alreadyPadded = paddedSide * paddedSide == source.Length;
        float[] padded = new float[(cells + 1) * (cells + 1)];
        int sourceIndex = 0;
        if (!alreadyPadded)
        {
            // The stride is paddedSide but only cells columns are written, which leaves the last
            // row and column for the edge copies below.
            for (int i = 0; i < cells; i++)
            {
                for (int j = 0; j < cells; j++)
                {
                    padded[i * paddedSide + j] = source[sourceIndex];
                    sourceIndex++;
                }
            }

            for (int i = 0; i < paddedSide; i++)
            {
                padded[paddedSide * (paddedSide - 1) + i] = padded[paddedSide * (paddedSide - 2) + i];
            }

            for (int i = 0; i < paddedSide; i++)
            {
                padded[paddedSide * i + paddedSide - 1] = padded[paddedSide * i + paddedSide - 2];
            }
        }
        else
        {
            for (int i = 0; i < paddedSide; i++)
            {
                for (int j = 0; j < paddedSide; j++)
                {
                    padded[i * paddedSide + j] = source[sourceIndex];
                    sourceIndex++;
                }
            }
        }

        return padded;
    }

    /// <summary>
    /// Returns the fraction of samples, from 0 to 1, that pass the flatness test. ProcessMesh uses
    /// it to shrink the polygon target after a failed search.
    /// </summary>
    private float EstimateFlatness()
    {
        // Each row counts into its own slot, so parallel iterations never write the same element
        // and no lock is needed.
        int[] flatCounts = new int[gridSize];
        Parallel.For(0, gridSize, row =>
        {
            // Neighbour indices are clamped, so edge and corner samples count some neighbours more
            // than once.
            int above = Math.Max(row - 1, 0);
            int below = Math.Min(row + 1, gridSize - 1);
            for (int column = 0; column < gridSize; column++)
            {
                int left = Math.Max(column - 1, 0);
                int right = Math.Min(column + 1, gridSize - 1);
                float neighbours = Terrain[above * gridSize + left] + Terrain[above * gridSize + column] + Terrain[above * gridSize + right]
                    + Terrain[row * gridSize + left] + Terrain[row * gridSize + right]
                    + Terrain[below * gridSize + left] + Terrain[below * gridSize + column] + Terrain[below * gridSize + right];
                if (Math.Abs(neighbours * ResourceArrays.GetSingle(63) - Terrain[row * gridSize + column]) < ResourceArrays.GetSingle(72))
                {
                    flatCounts[row]++;
                }
            }
        });

        int flatCount = 0;
        for (int i = 0; i < gridSize; i++)
        {
            flatCount += flatCounts[i];
        }

        return flatCount / (float)(gridSize * gridSize);
    }

    /// <summary>
    /// Primary function call. Searches for an error threshold that reaches the target
    /// polygon count and builds the mesh. CalculateErrors must be called first.
    /// </summary>
    public void ProcessMesh()
    {
        // The target is capped at (CellsPerSide - 1)^2. For example, 1024 cells per side allow at
        // most 1,046,529.
        int targetCount = Math.Min(TargetPolycount, (CellsPerSide - 1) * (CellsPerSide - 1));
        while (true)
        {
            // A coarse FinderAccuracy search runs first, then finer Accuracy steps until the
            // target is met or OptimizationThreshold is passed.
            ResetBuffers();
            FindMaxError(targetCount);
            ResetBuffers();

            int attempts = 0;
            while (true)
            {
                attempts++;
                BuildMesh();
                // vertices holds two ints per vertex, so this compares twice the vertex count
                // against targetCount.
                if (vertices.Length >= targetCount || attempts > OptimizationThreshold)
                {
                    break;
                }

                MaxError *= Accuracy;
                ResetBuffers();
            }

            // The method returns only when the target was met within OptimizationThreshold
            // builds. Otherwise the whole search repeats with a smaller target.
            if (attempts <= OptimizationThreshold)
            {
                return;
            }

            // MaxError carries over, so the next pass starts from the already lowered value. For
            // example, a target of 100,000 with a flatness of 0.25 becomes 75,000.
            targetCount = (int)(targetCount * (1f - EstimateFlatness()));
        }
    }
    
    /// <summary>
    /// Resets the temporary lists and ints in preparation for the next iteration of the
    /// decimator.
    /// </summary>
    private void ResetBuffers()
    {
        // CountElements increments these counts, so without this reset the sizes from earlier
        // builds would accumulate.
        triangles = null;
        vertices = null;
        triangleIndex = vertexCount = triangleCount = 0;
    }

    private void FindMaxError(int polygonCount)
    {
        // The coarse search stops once vertices.Length reaches half the target. ProcessMesh then
        // closes the remaining gap.
        int halfTarget = polygonCount / 2;
        float lastError = 1f;
        while (MaxError > SafetyThreshold)
        {
            // If repeated scaling reaches exactly zero, the last nonzero value is restored. At
            // zero, any triangle with a nonzero error would split.
            if (MaxError == 0f)
            {
                MaxError = lastError;
                return;
            }

            BuildMesh();
            if (vertices.Length >= halfTarget)
            {
                // The buffers stay filled here, and ProcessMesh resets them straight after this
                // call.
                break;
            }

            lastError = MaxError;
            MaxError *= FinderAccuracy;
            ResetBuffers();
        }
    }

    /// <summary>
    /// First pass of the algorithm. 
    /// Computes the approximation error at the midpoint of every triangle of the full
    /// subdivision and propagates the errors of child triangles to their parents.
    /// It is the first required step before the mesh can be built.
    /// </summary>
    public void CalculateErrors()
    {
        errors = new float[gridSize * gridSize];
        // The count covers every level of the split tree except the one made of single-cell
        // halves. For example, with CellsPerSide 4, parentCount is 30 (ids 2 to 31) and
        // finestParentStart is 14.
        int parentCount = CellsPerSide * CellsPerSide * 2 - 2;
        int finestParentStart = parentCount - CellsPerSide * CellsPerSide;
        indices = new int[gridSize * gridSize];

        // Children have larger ids than their parents, so walking downwards finishes each child
        // before its parent reads it.
        for (int i = parentCount - 1; i >= 0; i--)
        {
            GetTriangleCoordinates(i, out var ax, out var ay,
                out var bx, out var by);
            int mx = ax + bx >> 1;
            int my = ay + by >> 1;
            // c is the right-angle corner, found by rotating a - m by 90 degrees about m.
            int cx = mx + my - ay;
            int cy = my + ax - mx;
            float interpolated = (Terrain[ay * gridSize + ax] + Terrain[by * gridSize + bx]) / 2f;
            int middleIndex = my * gridSize + mx;
            float error = MathF.Abs(interpolated - Terrain[middleIndex]);
            // The two triangles that share a hypotenuse share this midpoint. Taking the maximum
            // makes both read the same value, so they split together.
            errors[middleIndex] = MathF.Max(errors[middleIndex], error);
            // Triangles from finestParentStart to parentCount - 1 split only into single-cell
            // halves, whose hypotenuse midpoints fall between samples, so they have no child
            // errors to take.
            if (i < finestParentStart)
            {
                // These are the hypotenuse midpoints of the two children, a-c and b-c. After this
                // step each entry holds the maximum over its whole subtree, so one test in
                // CountElements covers every descendant.
                int leftIndex = ((ay + cy >> 1) * gridSize + (ax + cx >> 1));
                int rightIndex = ((by + cy >> 1) * gridSize + (bx + cx >> 1));
                float middleError = errors[middleIndex];
                float leftError = errors[leftIndex];
                float rightError = errors[rightIndex];
                errors[middleIndex] = MathF.Max(MathF.Max(middleError, rightError), leftError);
            }
        }
    }

    private void BuildMesh()
    {
        // Zero marks a sample with no vertex yet, and stored vertex numbers are 1-based.
        int i = 0;
        while (i < indices.Length)
        {
            indices[i] = 0;
            i++;
        }

        // Counting first sizes the arrays exactly. Both passes must take identical splits, so
        // MaxError and errors must not change between them. The two roots share the diagonal from
        // (0,0) to (C,C).
        CountElements(0, 0, CellsPerSide, CellsPerSide, CellsPerSide, 0);
        CountElements(CellsPerSide, CellsPerSide, 0, 0, 0, CellsPerSide);
        vertices = new int[vertexCount * 2];
        triangles = new int[triangleCount * 3];
        ProcessTriangle(0, 0, CellsPerSide, CellsPerSide, CellsPerSide, 0);
        ProcessTriangle(CellsPerSide, CellsPerSide, 0, 0, 0, CellsPerSide);
    }

    private void CountElements(int ax, int ay, int bx, int by, int cx, int cy)
    {
        int mx = ax + bx >> 1;
        int my = ay + by >> 1;
        // A Manhattan distance of 1 means the legs are one cell long, which is the finest
        // triangle.
        if (Math.Abs(ax - cx) + Math.Abs(ay - cy) > 1 && errors[my * gridSize + mx] > MaxError)
        {
            // This child order matches the one GetTriangleCoordinates walks.
            CountElements(cx, cy, ax, ay, mx, my);
            CountElements(bx, by, cx, cy, mx, my);
            return;
        }

        int aIndex = ay * gridSize + ax;
        int bIndex = by * gridSize + bx;
        int cIndex = cy * gridSize + cx;
        if (indices[aIndex] == 0)
        {
            vertexCount++;
            indices[aIndex] = vertexCount;
        }

        if (indices[bIndex] == 0)
        {
            vertexCount++;
            indices[bIndex] = vertexCount;
        }

        if (indices[cIndex] == 0)
        {
            vertexCount++;
            indices[cIndex] = vertexCount;
        }

        triangleCount++;
    }

    private void ProcessTriangle(int ax, int ay, int bx, int by, int cx, int cy)
    {
        int mx = ax + bx >> 1;
        int my = ay + by >> 1;
        if (Math.Abs(ax - cx) + Math.Abs(ay - cy) > 1 && errors[my * gridSize + mx] > MaxError)
        {
            ProcessTriangle(cx, cy, ax, ay, mx, my);
            ProcessTriangle(bx, by, cx, cy, mx, my);
            return;
        }

        // The 1-based numbers are converted back to 0-based. Shared vertices are written more than
        // once with the same coordinates.
        int aVertex = indices[ay * gridSize + ax] - 1;
        int bVertex = indices[by * gridSize + bx] - 1;
        int cVertex = indices[cy * gridSize + cx] - 1;
        vertices[2 * aVertex] = ax;
        vertices[2 * aVertex + 1] = ay;
        vertices[2 * bVertex] = bx;
        vertices[2 * bVertex + 1] = by;
        vertices[2 * cVertex] = cx;
        vertices[2 * cVertex + 1] = cy;
        triangles[triangleIndex] = aVertex;
        triangleIndex++;
        triangles[triangleIndex] = bVertex;
        triangleIndex++;
        triangles[triangleIndex] = cVertex;
        triangleIndex++;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void GetTriangleCoordinates(int triangle, out int ax, out int ay, out int bx, out int by)
    {
        // Ids 2 and 3 are the two roots. Bits are read from the lowest up: the first picks the
        // root, and each later bit picks a child.
        int id = triangle + 2;
        ax = ay = bx = by = 0;
        int cx = 0;
        int cy = 0;
        if ((id & 1) == 1)
        {
            bx = CellsPerSide;
            by = CellsPerSide;
            cx = CellsPerSide;
        }
        else
        {
            ax = CellsPerSide;
            ay = CellsPerSide;
            cy = CellsPerSide;
        }

        // The walk stops at the leading 1 bit, so its position sets the depth.
        while ((id >>= 1) > 1)
        {
            int mx = ax + bx >> 1;
            int my = ay + by >> 1;
            if ((id & 1) == 1)
            {
                bx = ax;
                by = ay;
                ax = cx;
                ay = cy;
            }
            else
            {
                ax = bx;
                ay = by;
                bx = cx;
                by = cy;
            }

            cx = mx;
            cy = my;
        }
    }

    /// <summary>
    /// Optional function that can be called once the final mesh information has been calculated.
    /// Writes the mesh as a Wavefront .OBJ file.
    /// </summary>
    /// <param name="filename">The output filename with path</param>
    /// <param name="scale">Optional scale to output as</param>
    public void SaveOBJ(string filename, MeshScale scale = MeshScale.Normalized)
    {
        float heightScale = ProjectSession.Terrain.Height / ProjectSession.Terrain.Width;
        float widthScale = 1f;
        switch (scale)
        {
            case MeshScale.Normalized:
                widthScale = ProjectSession.Terrain.Width;
                heightScale = ProjectSession.Terrain.Height;
                break;
            case MeshScale.WorldMachine:
                widthScale = ProjectSession.Terrain.Width * ResourceArrays.GetSingle(71);
                heightScale = ProjectSession.Terrain.Height * ResourceArrays.GetSingle(71);
                break;
        }

        // Positions are divided by gridSize and then centred. For example, with gridSize 1025, x =
        // 1024 gives about 0.499.
        Vector2 centre = new Vector2(0.5f, 0.5f);
        StreamWriter streamWriter = new StreamWriter(filename, append: false, Encoding.Default, ResourceArrays.GetInt32(151));
        try
        {
            streamWriter.Write(string.Concat(ResourceStrings.LookupString(21479), BuildInfo.VersionMajorMinor, ResourceStrings.LookupString(22347), Environment.NewLine));
            streamWriter.Write(string.Concat("o ", Path.GetFileNameWithoutExtension(filename), Environment.NewLine));
            int totalLines = vertices.Length + triangles.Length / 3;
            int linesWritten = 0;
            int linesSinceReport = 0;
            for (int i = 0; i < vertices.Length; i += 2)
            {
                Vector2 position = new Vector2(vertices[i], vertices[i + 1]);
                position /= gridSize;
                position -= centre;
                position *= widthScale;
                float height = Terrain[vertices[i + 1] * gridSize + vertices[i]];
                height *= heightScale;
                // Height is written as the middle component, so the OBJ is y-up.
                streamWriter.Write(FormattableString.Invariant($"v {position.X} {height} {position.Y}{Environment.NewLine}"));
                linesWritten++;
                linesSinceReport++;
                // Progress is reported only every so many lines to limit calls.
                if (linesSinceReport > ResourceArrays.GetInt32(152))
                {
                    linesSinceReport = 0;
                    ProgressTracker.SetProgress((float)linesWritten / totalLines);
                }
            }

            streamWriter.Flush();
            for (int j = 0; j < vertices.Length; j += 2)
            {
                Vector2 uv = new Vector2(vertices[j], vertices[j + 1]);
                uv /= CellsPerSide;
                // V is flipped so that row 0 maps to the top of the texture.
                uv.Y = 1f - uv.Y;
                streamWriter.Write(FormattableString.Invariant($"vt {uv.X} {uv.Y}{Environment.NewLine}"));
                linesWritten++;
                linesSinceReport++;
                if (linesSinceReport > ResourceArrays.GetInt32(152))
                {
                    linesSinceReport = 0;
                    ProgressTracker.SetProgress((float)linesWritten / totalLines);
                }
            }

            streamWriter.Flush();
            for (int k = 0; k < triangles.Length; k += 3)
            {
                // OBJ indices are 1-based. v and vt share the same index because exactly one vt
                // was written per v, in the same order.
                streamWriter.Write($"f {triangles[k] + 1}/{triangles[k] + 1} {triangles[k + 1] + 1}/{triangles[k + 1] + 1} {triangles[k + 2] + 1}/{triangles[k + 2] + 1}{Environment.NewLine}");
                linesWritten++;
                linesSinceReport++;
                if (linesSinceReport > ResourceArrays.GetInt32(152))
                {
                    linesSinceReport = 0;
                    ProgressTracker.SetProgress((float)linesWritten / totalLines);
                }
            }
        }
        finally
        {
            if (streamWriter != null)
            {
                streamWriter.Dispose();
            }
        }
    }

    /// <summary>
    /// Optional function that can be called once the final mesh information has been calculated.
    /// Writes the mesh through the native mesh exporter.
    /// </summary>
    /// <param name="filename">The output filename with path</param>
    /// <param name="scale">Optional scale to output as</param>
    /// <param name="centered">Whether to center the pixel-to-vertex offset</param>
    /// <param name="exportNormals">Whether to also export normals</param>
    /// <param name="exportUVs">Whether to also export UVs</param>
    /// <param name="uVOrigin">Defines where in 2D space the UV origin will be (0,0)</param>
    /// <param name="topLeft">The top left UV coordinate of the resulting Model</param>
    /// <param name="bottomRight">The bottom right UV coordinate of the resulting Model</param>
    public void SaveMesh(string filename, MeshScale scale = MeshScale.Normalized, bool centered = true,
        bool exportNormals = false, bool exportUVs = false,
        UVOrigin uVOrigin = UVOrigin.BottomLeft,
        Vector2 topLeft = default(Vector2), Vector2 bottomRight = default(Vector2))
    {
        float heightScale = ProjectSession.Terrain.Ratio;
        float unitScale = 1f;
        switch (scale)
        {
            case MeshScale.Normalized:
                unitScale = ProjectSession.Terrain.Width;
                break;
            case MeshScale.WorldMachine:
                unitScale = ProjectSession.Terrain.Width * ResourceArrays.GetSingle(71);
                break;
        }

        Vector3[] positions = new Vector3[vertices.Length / 2];
        for (int i = 0; i < vertices.Length; i += 2)
        {
            Vector2 position = new Vector2(vertices[i], vertices[i + 1]);
            position /= gridSize;
            float height = Terrain[vertices[i + 1] * gridSize + vertices[i]];
            height *= heightScale;
            // Height is stored as Z here, unlike the y-up layout in SaveOBJ.
            positions[i / 2] = new Vector3(position.X, position.Y, height);
        }

        NativeBindings.MeshPort.MeshTriangle[] meshTriangles = new NativeBindings.MeshPort.MeshTriangle[triangles.Length / 3];
        for (int j = 0; j < triangles.Length; j += 3)
        {
            // The native triangles keep 0-based indices.
            meshTriangles[j / 3] = new NativeBindings.MeshPort.MeshTriangle((uint)triangles[j], (uint)triangles[j + 1],
                (uint)triangles[j + 2]);
        }

        NativeBindings.MeshPort.MeshHandle mesh = NativeBindings.MeshPort.TrianglesToMesh(positions, meshTriangles, new Resolution(gridSize, gridSize), false);
        try
        {
            NativeBindings.MeshPort.Save(filename, mesh, unitScale, centered, exportNormals, false,
                exportUVs, uVOrigin, topLeft, bottomRight);
        }
        finally
        {
            if (mesh != null)
            {
                mesh.Dispose();
            }
        }
    }
}
