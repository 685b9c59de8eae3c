using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Engine.Services.Export;

/// <summary>
/// Converts a square heightmap into a simplified triangle mesh and exports it
/// to Wavefront .obj or the native mesh format.
/// Intended to be used with height maps.
/// </summary>
public class Sophia
{
    #region Fields

    internal int QuadsPerSide;
    private int Size;
    private float[] Terrain;
    private float[] errorMap;
    private int[] vertIndex;
    private int[] vertices;
    private int[] triangles;
    private int vertexCount;
    private int trianglePointer;
    private int triangleCount;

    #endregion
    #region Properties

    /// <summary>
    /// Maximum error allowed on the initial polygon. Set higher for lower vertex counts.
    /// </summary>
    public float MaxError { get; set; } = 1.0f;
    /// <summary>
    /// Maximum error allowed when reducing the vertex count. Keep it lower to preserve details of a height map.
    /// </summary>
    public float SafetyThreshold { get; set; } = 68;
    /// <summary>
    /// The maximum number of iterations when removing to reduce potential loops caused by stubborn spots
    /// </summary>
    public int OptimizationThreshold { get; set; } = 69;
    /// <summary>
    /// The aggression of error reduction, between 0 and 1. Lower values will increase processing time.
    /// </summary>
    public float Accuracy { get; set; } = 0.69f;
    /// <summary>
    /// Similar to Accuracy, but only applies to the initial polygon count.
    /// </summary>
    public float FinderAccuracy { get; set; } = 0.69f;
    /// <summary>
    /// The main target to hit. The mesh will have at most this polygon count, but will not have precisely it.
    /// </summary>
    public int TargetPolycount { get; set; }
    /// <summary>
    /// Locks the polygons on the edge of the mesh to prevent jagged sides when adjusting a bunch of height maps.
    /// </summary>
    public bool ConstrainBoundary { get; set; }

    /// <summary>Optional callback that supplies the normal for a grid position.</summary>
    public Func<int, int, Vector3>? ExternalNormal { get; set; }

    #endregion
    #region Constructors

    /// <summary>
    /// Creates a new Sophia instance for tearing apart a grayscale image to form a 3D triangle map
    /// </summary>
    /// <param name="terrain">The 2D float array to convert into a 3D polygon mesh</param>
    /// <param name="polygonCount">The target polygon count, as close as we can get it</param>
    public Sophia(ref float[] terrain, int polygonCount = 65000)
    {
        this.Terrain = PadHeightmap(terrain);
        // Size comes from the padded array, so QuadsPerSide is a power of two.
        var size = (int)Math.Sqrt(Terrain.Length);
        this.QuadsPerSide = size - 1;
        this.Size = size;
        this.TargetPolycount = polygonCount;
        if (TargetPolycount <= 150)
            MaxError = 1;
    }

    /// <summary>
    /// Pads a square power-of-two heightmap to 2^n + 1 by repeating its last row and column.
    /// </summary>
    /// <param name="terrain">The original image to crunch</param>
    /// <returns>The padded array, or a copy of the input if it is already padded.</returns>
    internal float[] PadHeightmap(float[] terrain)
    {
        ArgumentNullException.ThrowIfNull(terrain, nameof(terrain));
        var inputSize = (int)Math.Sqrt(terrain.Length);
        if ((long)inputSize * inputSize != terrain.Length)
            throw new ArgumentException(Restrings.SophiaTerrainMismatch, nameof(terrain));

        // If already padded, skip re-padding
        if (inputSize > 1 && System.Numerics.BitOperations.IsPow2((uint)(inputSize - 1)))
            return (float[])terrain.Clone();

        // Only N×N with N a power of two gets here, since 2^n + 1 already returned a copy above (N
        // = 2 counts as padded). An empty array fails here with N = 0.
        if (!System.Numerics.BitOperations.IsPow2((uint)inputSize))
            throw new ArgumentException(Restrings.SophiaTerrainNotPowerOfTwo, nameof(terrain));

        var size = inputSize + 1;
        var image = new float[size * size];
        for (var row = 0; row < inputSize; row++)
        {
            Array.Copy(terrain, row * inputSize, image, row * size, inputSize);
            // After the row is copied, its last sample is repeated into the new column, so a 4×4
            // input becomes 5×5.
            image[row * size + inputSize] = image[row * size + inputSize - 1];
        }
        // This runs after the loop so that the copied last row already holds its padded corner.
        Array.Copy(image, (inputSize - 1) * size, image, inputSize * size, size);
        return image;
    }

    /// <summary>
    /// Counts the grid cells that are close to the average of their neighbours and returns their share of the grid.
    /// </summary>
    private float Inflate4()
    {
        var room = new int[Size];
        // Each iteration writes only its own room[i], so rows run in parallel without locking and
        // are summed afterwards.
        Parallel.For(0, Size, i =>
        {
            // Neighbour indices are clamped, so at the border the cell itself or an edge neighbour
            // stands in for a missing one.
            int ii = Math.Max(i - 1, 0);
            int iii = Math.Min(i + 1, Size - 1);

            for (var j = 0; j < Size; j++)
            {
                int jj = Math.Max(j - 1, 0);
                int jjj = Math.Min(j + 1, Size - 1);
                var calc = Math.Abs((Terrain[ii * Size + jj] + Terrain[ii * Size + j] + Terrain[ii * Size + jjj] +
                                    Terrain[i * Size + jj] +
                                    Terrain[i * Size + jjj] + Terrain[iii * Size + jj] + Terrain[iii * Size + j] +
                                    Terrain[iii * Size + jjj])
                                 * 0.69f - Terrain[i * Size + j]);
                // A cell is counted when 0.69 times the sum of its eight neighbours differs from
                // its own height by under 0.72. The result is that count divided by Size².
                if (calc < 0.72f)
                    room[i]++;
            }
        });

        var count = 0;
        for (var i = 0; i < Size; i++)
        {
            count += room[i];
        }

        return count / (float) (Size * Size);
    }

    /// <summary>
    /// Tune the amount of detail in the mesh. The smaller the <see cref="MaxError"/>, the more detail.
    /// </summary>
    public void ProcessMesh()
    {
        // The target is compared against vertexCount, so it bounds vertices, not triangles. It is
        // clamped to 4..Size², and the product is checked for overflow; Size 513 allows at most
        // 263169.
        var polyCount = Math.Max(4, Math.Min(TargetPolycount, checked(Size * Size)));
        while (true)
        {
            // errorMap and vertIndex come from CalculateErrors, which must have run before this.
            Reset();
            Dupe(polyCount);
            Reset();
            var iterationNumber = 0;
            while (true)
            {
                ++iterationNumber;
                DoSomeMath();
                // On break, the buffers from the last pass are kept, and they are what the mesh
                // and export methods read.
                if (vertexCount >= polyCount || iterationNumber > OptimizationThreshold)
                    break;
                // MaxError is never restored, so each pass is finer. Starting from 1.0 with
                // Accuracy 0.69, three passes give about 0.33.
                MaxError *= Accuracy;
                Reset();
            }

            // If more than OptimizationThreshold passes ran, the target is lowered by the share of
            // flat cells and the search restarts from the current MaxError. For example, 25% flat
            // cells turn 65000 into 48750.
            if (iterationNumber > OptimizationThreshold)
            {
                var lowered = (int) (polyCount * (1f - Inflate4()));
                if (lowered < polyCount)
                {
                    polyCount = lowered;
                    continue;
                }
            }

            break;
        }
    }

    /// <summary>
    /// Reset mesh buffers for another error-estimation pass.
    /// </summary>
    private void Reset()
    {
        triangles = null;
        vertices = null;
        trianglePointer = vertexCount = triangleCount = 0;
    }

    /// <summary>
    /// Lowers the max error until the vertex count reaches half of the given count.
    /// </summary>
    private void Dupe(int polyCount)
    {
        int polycheck = polyCount / 2;
        float oldError = 1.0f;

        // This runs only while MaxError exceeds SafetyThreshold, so with the defaults (1 and 68)
        // it does nothing. It stops once half the target is reached, and restores the previous
        // error if MaxError has hit zero.
        while (MaxError > SafetyThreshold)
        {
            if (MaxError == 0f)
            {
                MaxError = oldError;
                break;
            }

            DoSomeMath();
            if (vertexCount >= polycheck)
                break;
            oldError = MaxError;
            MaxError *= FinderAccuracy;
            Reset();
        }
    }

    /// <summary>
    /// Calculate the errors for each pixel. The most error adjustments are done in this function
    /// </summary>
    public void CalculateErrors()
    {
        errorMap = new float[Size * Size];

        // This counts the two root halves and their descendants, down to the level whose
        // hypotenuse midpoint still lands on a grid point. For QuadsPerSide 4 that is 30
        // triangles, and the first 14 (Q² − 2, preHeightTris) have children.
        int totalTris = QuadsPerSide * QuadsPerSide * 2 - 2;
        int preHeightTris = totalTris - (QuadsPerSide * QuadsPerSide);

        vertIndex = new int[Size * Size];

        // Triangles are numbered so that every child has a larger index than its parent. Walking
        // downward therefore visits children first, and a parent can fold in their finished
        // errors.
        for (int tri = totalTris - 1; tri >= 0; tri--)
        {
            CalculateAxes(tri, out int ax, out int ay, out int bx, out int by);

            int cx = (ax + bx) >> 1;
            int cy = (ay + by) >> 1;
            // d is the right-angle apex: c plus (c − a) turned a quarter turn. For the root from
            // (Q,Q) to (0,0), c is (Q/2,Q/2) and d is (0,Q).
            int dx = (cx + cy) - ay;
            int dy = (cy + ax) - cx;
            // This is the height the unsplit triangle would show at c, the mean of its hypotenuse
            // ends. The error is how far the real sample is from it.
            var va = (Terrain[ay * Size + ax] + Terrain[by * Size + bx]) / 2.0f;
            var index = (cy * Size + cx);
            float terrainError = Math.Abs(va - Terrain[index]);

            // A midpoint is shared by the triangles on both sides of its hypotenuse, so the larger
            // error is kept and both see the same value in ProcessTriangle.
            errorMap[index] = Math.Max(errorMap[index], terrainError);

            // index2 and index3 are the hypotenuse midpoints of the two children, already final
            // here. Since a parent's midpoint holds at least its children's errors, splitting a
            // child always splits its ancestors too.
            if (tri < preHeightTris)
            {
                var index2 = ((ay + dy) >> 1) * Size + ((ax + dx) >> 1);
                var index3 = ((by + dy) >> 1) * Size + ((bx + dx) >> 1);
                var m = errorMap[index];
                var l = errorMap[index2];
                var k = errorMap[index3];
                errorMap[index] = Math.Max(Math.Max(m, k), l);
            }

            if (!ConstrainBoundary)
                continue;
            // With ConstrainBoundary, midpoints on the outer border get 69.69. While MaxError
            // stays below that, border triangles keep splitting to the finest level, and parents
            // visited later inherit the value.
            if (cx != 0 && cx != QuadsPerSide && cy != 0 && cy != QuadsPerSide) continue;
            errorMap[index] = 69.69f;
        }
    }

    /// <summary>
    /// Sets the count the total count of vertices, since triangle sides must touch.
    /// Indexes all triangles, adds them to the index list, then indexes the vertex count,
    /// and tells the system to come back later to add the vertices further.
    /// </summary>
    private void DoSomeMath()
    {
        // vertIndex uses 0 for "not numbered yet" and stores 1-based numbers, so it must be
        // cleared before each pass.
        var index = 0;
        while (index < vertIndex.Length)
        {
            vertIndex[index] = 0;
            index++;
        }

        // This is the counting pass; the two roots are the halves of the square on the (0,0)–(Q,Q)
        // diagonal. It only adds to vertexCount and triangleCount, so Reset must run between
        // passes or the totals accumulate.
        ProcessTriangle(0, 0, QuadsPerSide, QuadsPerSide, QuadsPerSide, 0);
        ProcessTriangle(QuadsPerSide, QuadsPerSide, 0, 0, 0, QuadsPerSide);

        // The arrays are sized from the count. ListVertices must walk the same tree with the same
        // MaxError and errorMap so that it fills them exactly.
        vertices = new int[vertexCount * 2];
        triangles = new int[triangleCount * 3];

        ListVertices(0, 0, QuadsPerSide, QuadsPerSide, QuadsPerSide, 0);
        ListVertices(QuadsPerSide, QuadsPerSide, 0, 0, 0, QuadsPerSide);
    }

    /// <summary>
    /// Dives into a triangle to find its largest error, if it's greater than the tolerance, subdivides it.
    /// </summary>
    /// <param name="bl">X of the first corner</param>
    /// <param name="br">Y of the first corner</param>
    /// <param name="tr">X of the second corner</param>
    /// <param name="tl">Y of the second corner</param>
    /// <param name="apex">X of the apex</param>
    /// <param name="side">Y of the apex</param>
    private void ProcessTriangle(int bl, int br, int tr, int tl, int apex, int side)
    {
        int mx = (bl + tr) >> 1, my = (br + tl) >> 1;

        // A leg of Manhattan length 1 is the finest triangle. Its midpoint would fall off the
        // grid, so recursion stops there whatever the error.
        if (Math.Abs(bl - apex) + Math.Abs(br - side) > 1 && (errorMap[(my) * Size + mx] > MaxError))
        {
            ProcessTriangle(apex, side, bl, br, mx, my);
            ProcessTriangle(tr, tl, apex, side, mx, my);
        }
        else
        {
            int a = br * Size + bl;
            int b = tl * Size + tr;
            int c = side * Size + apex;
            if (vertIndex[a] == 0)
            {
                vertexCount++;
                vertIndex[a] = vertexCount;
            }

            if (vertIndex[b] == 0)
            {
                vertexCount++;
                vertIndex[b] = vertexCount;
            }

            if (vertIndex[c] == 0)
            {
                vertexCount++;
                vertIndex[c] = vertexCount;
            }

            triangleCount++;
        }
    }

    /// <summary>
    /// Collects the vertices of this triangle, and adds them to the array
    /// </summary>
    private void ListVertices(int bl, int br, int tr, int tl, int apex, int side)
    {
        int mx = (bl + tr) >> 1, my = (br + tl) >> 1;
        if (Math.Abs(bl - apex) + Math.Abs(br - side) > 1 && (errorMap[(my) * Size + mx] > MaxError))
        {
            ListVertices(apex, side, bl, br, mx, my);
            ListVertices(tr, tl, apex, side, mx, my);
        }
        else
        {
            // vertIndex holds the number plus one, so subtracting 1 gives 0-based indices.
            var a = vertIndex[br * Size + bl] - 1;
            var b = vertIndex[tl * Size + tr] - 1;
            var c = vertIndex[side * Size + apex] - 1;
            // A shared vertex is written once per triangle touching it, always with the same
            // coordinates.
            vertices[2 * a] = bl;
            vertices[2 * a + 1] = br;
            vertices[2 * b] = tr;
            vertices[2 * b + 1] = tl;
            vertices[2 * c] = apex;
            vertices[2 * c + 1] = side;
            triangles[trianglePointer++] = a;
            triangles[trianglePointer++] = c;
            triangles[trianglePointer++] = b;
        }
    }

    /// <summary>
    /// Calculates the two base corners of the triangle with the given index.
    /// </summary>
    /// <param name="aIndex">index of the triangle</param>
    /// <param name="ax">x of the first corner</param>
    /// <param name="ay">y of the first corner</param>
    /// <param name="bx">x of the second corner</param>
    /// <param name="by">y of the second corner</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void CalculateAxes(int aIndex, out int ax, out int ay, out int bx, out int by)
    {
        // Adding 2 gives a leading sentinel bit. The lowest bit picks one of the two root halves,
        // each next bit picks a child, and the loop stops when only the sentinel remains. Index 0
        // (a = 2) is the half from (Q,Q) to (0,0) with apex (0,Q).
        int a = aIndex + 2;
        int cx, cy;
        ax = ay = bx = by = cx = cy = 0;
        if ((a & 1) == 1)
        {
            bx = QuadsPerSide;
            by = QuadsPerSide;
            cx = QuadsPerSide;
        }
        else
        {
            ax = QuadsPerSide;
            ay = QuadsPerSide;
            cy = QuadsPerSide;
        }

        while ((a >>= 1) > 1)
        {
            // The old hypotenuse midpoint becomes the next apex, so it is taken before a and b
            // move.
            int cix = (ax + bx) >> 1;
            int ciy = (ay + by) >> 1;
            if ((a & 1) == 1)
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

            cx = cix;
            cy = ciy;
        }
    }

    /// <summary>
    /// Tear-rectangle-o apart. With triangles!
    /// </summary>
    /// <param name="options">Options for the mesh to craete like scale, position, coordinates.</param>
    /// <returns>A mesh with optional indices, normals, UV coordinates, and triangules.</returns>
    /// <exception cref="ArgumentNullException">Options must be non-null.</exception> 
    /// <exception cref="InvalidOperationException">At the end of the day Sophia needs to do her job.</exception> 
    /// <exception cref="ArgumentException">Some of the setup parameters in Options were incorrect.</exception> 
    /// <exception cref="ArgumentOutOfRangeException">You did it wrong, kinda.</exception> 
    public Mesh CreateTerrainMesh(TerrainMeshOptions options)
    {
        ArgumentNullException.ThrowIfNull(options, nameof(options));
        // A finished ProcessMesh is needed, and the last pass's vertices and triangles are used as
        // they are.
        if (vertices is null || triangles is null || vertices.Length == 0 || triangles.Length == 0)
            throw new InvalidOperationException(Restrings.SophiaCreateMeshNotPrepared);
        if (Size < 2 || QuadsPerSide < 1)
            throw new InvalidOperationException(Restrings.SophiaHeightMapInvalid);
        if (options.Topology != MeshTopology.Triangles)
            throw new ArgumentException(Restrings.SophiaTopologyNotImplemented, nameof(options));

        if (options.SkirtDepth < 0f || !float.IsFinite(options.SkirtDepth))
            throw new ArgumentOutOfRangeException(nameof(options), Restrings.SophiaSkirtDepthInvalid);
        // SolidBase sets the lower ring to BaseHeight, so a skirt depth at the same time is
        // rejected.
        if (options.SolidBase && options.SkirtDepth > 0f)
            throw new ArgumentException(Restrings.SophiaSkirtRequiresClosedBase, nameof(options));

        if (options.ExternalTilesPerAxis <= 0 || options.ExternalTileX < 0 || options.ExternalTileY < 0 ||
            options.ExternalTileX >= options.ExternalTilesPerAxis ||
            options.ExternalTileY >= options.ExternalTilesPerAxis)
            throw new ArgumentException(Restrings.SophiaExternalTileCoordinates, nameof(options));

        if (options.UseWorldScale &&
            (!float.IsFinite(options.TerrainSize.X) || options.TerrainSize.X <= 0f ||
             !float.IsFinite(options.TerrainSize.Y) || options.TerrainSize.Y <= 0f ||
             !float.IsFinite(options.TerrainSize.Z) || options.TerrainSize.Z <= 0f))
            throw new ArgumentException(Restrings.SophiaTerrainSizeInvalid, nameof(options));

        var vertexTotal = vertices.Length / 2;

        // Without world scale the grid maps to 0..1 (a step of 1/512 for QuadsPerSide 512), and
        // CenterMesh shifts it to −0.5..0.5. TerrainSize.Y scales grid y, and TerrainSize.Z scales
        // height.
        var scaleX = options.UseWorldScale ? options.TerrainSize.X / QuadsPerSide : 1f / QuadsPerSide;
        var scaleZ = options.UseWorldScale ? options.TerrainSize.Y / QuadsPerSide : 1f / QuadsPerSide;
        var heightScale = options.UseWorldScale ? options.TerrainSize.Z : 1f;

        var shiftX = (options.CenterMesh ? -QuadsPerSide * scaleX * 0.5f : 0f) + options.WorldOffset.X;
        var shiftZ = (options.CenterMesh ? -QuadsPerSide * scaleZ * 0.5f : 0f) + options.WorldOffset.Y;

        var positions = new List<Vector3>(vertexTotal);
        var uvs = new List<Vector2>(options.UVMode == UVMode.None ? 0 : vertexTotal);
        var normals = new List<Vector3>(
            options.GenerateNormals ? vertexTotal : 0);

        // The first vertexTotal positions keep the order of vertices, so indices from triangles
        // stay valid. Skirt and cap vertices are appended after them.
        for (var i = 0; i < vertexTotal; i++)
        {
            var ii = vertices[2 * i];
            var jj = vertices[2 * i + 1];

            Vector3 position = CreatePosition(ii, jj, null);
            Vector2 uv = CreateUV(ii, jj);
            Vector3 n = new();
            if (options.GenerateNormals)
            {
                if (ExternalNormal is not null)
                    n = ExternalNormal(ii, jj);
                else
                    n = TerrainNormal(ii, jj);
            }
            AddVertex(position, uv, n);
        }

        List<int> meshTriangles = triangles.ToList();
        if (options.SkirtDepth > 0f || options.SolidBase)
        {
            var edges = new List<(int x, int y)>[4];
            for (var edge = 0; edge < edges.Length; edge++)
                edges[edge] = [];

            // Clockwise boundary traversal: top/right/bottom/left.
            for (var vertex = 0; vertex < vertexTotal; vertex++)
            {
                var x = vertices[2 * vertex];
                var y = vertices[2 * vertex + 1];

                // A corner vertex falls in two lists, so neighbouring walls meet at the corner.
                if (y == 0) edges[0].Add((x, y));
                if (x == QuadsPerSide) edges[1].Add((x, y));
                if (y == QuadsPerSide) edges[2].Add((x, y));
                if (x == 0) edges[3].Add((x, y));
            }

            // The lists are sorted to run clockwise around the border: top by rising x, right by
            // rising y, bottom by falling x, left by falling y.
            edges[0].Sort(static (a, b) => a.x.CompareTo(b.x));
            edges[1].Sort(static (a, b) => a.y.CompareTo(b.y));
            edges[2].Sort(static (a, b) => b.x.CompareTo(a.x));
            edges[3].Sort(static (a, b) => b.y.CompareTo(a.y));

            if (edges[0].Count < 2 || edges[1].Count < 2 || edges[2].Count < 2 || edges[3].Count < 2)
                throw new InvalidOperationException(Restrings.SophiaBoundaryReconstructionFailed);

            for (var direction = 0; direction < 4; direction++)
            {
                var firstSkirtIndex = positions.Count;
                Vector3 sideNormal = direction switch
                {
                    0 => -Vector3.UnitY,
                    1 => Vector3.UnitX,
                    2 => Vector3.UnitY,
                    _ => -Vector3.UnitX
                };
                Vector3 skirtNormal = ToExportSpace(in sideNormal, options);

                for (var edgeIndex = 0; edgeIndex < edges[direction].Count; edgeIndex++)
                {
                    var (x, y) = edges[direction][edgeIndex];
                    // This uses the same height formula as CreatePosition, so the top of the wall
                    // matches the terrain edge.
                    var displacement = Terrain[y * Size + x] * heightScale + options.HeightOffset;
                    var skirtPosition = options.SolidBase
                        ? options.BaseHeight
                        : displacement - options.SkirtDepth;
                    // Each border vertex gets a new top copy and a lower copy instead of reusing
                    // the surface vertex, so the wall carries its own side normal. An edge of n
                    // vertices adds 2n vertices and 2(n − 1) triangles.
                    AddVertex(CreatePosition(x, y, displacement), CreateUV(x, y), skirtNormal);
                    AddVertex(CreatePosition(x, y, skirtPosition), CreateUV(x, y), skirtNormal);
                }

                for (var segment = 0; segment < edges[direction].Count - 1; segment++)
                {
                    var surfaceA = firstSkirtIndex + segment * 2;
                    var skirtA = surfaceA + 1;
                    var surfaceB = surfaceA + 2;
                    var skirtB = surfaceA + 3;
                    meshTriangles.AddRange(
                    [
                        surfaceA, skirtA, skirtB,
                        surfaceA, skirtB, surfaceB
                    ]);
                }
            }

            if (options.SolidBase)
            {
                var capFirst = positions.Count;
                var corners = new[] { (0, 0), (0, QuadsPerSide), (QuadsPerSide, QuadsPerSide), (QuadsPerSide, 0) };
                foreach (var (x, y) in corners)
                    AddVertex(CreatePosition(x, y, options.BaseHeight), CreateUV(x, y), ToExportSpace(-Vector3.UnitZ, options));
                // Two triangles over the four base corners close the bottom. These corners are
                // separate vertices from the wall's lower ones.
                meshTriangles.AddRange([capFirst, capFirst + 1, capFirst + 2, capFirst, capFirst + 2, capFirst + 3]);
            }
        }

        return new Mesh
        {
            Vertices = positions.ToArray(),
            TextureCoordinates = uvs.ToArray(),
            Normals = normals.ToArray(),
            Indices = meshTriangles.ToArray(),
            Topology = MeshTopology.Triangles
        };

        Vector3 CreatePosition(int x, int y, float? height)
        {
            var px = x * scaleX + shiftX;
            var pz = y * scaleZ + shiftZ;
            var py = height ?? Terrain[y * Size + x] * heightScale + options.HeightOffset;
            // Internally the vector is (grid x, grid y, height), and ToExportSpace decides the
            // final axes.
            return ToExportSpace(new Vector3(px, pz, py), options);
        }

        Vector2 CreateUV(int x, int y)
        {
            var u = x / (float)QuadsPerSide;
            var v = y / (float)QuadsPerSide;
            if (options.ExternalTileMap && options.UVMode == UVMode.ExternalUV)
            {
                // ExternalUV: local UV is tiled inside the map UV rectangle.
                u = (options.ExternalTileX + u) / options.ExternalTilesPerAxis;
                v = (options.ExternalTileY + v) / options.ExternalTilesPerAxis;
            }

            // == binds tighter than ^, so V is flipped when exactly one of FlipV and a top-left
            // origin holds; both together cancel.
            if (options.FlipV ^ options.VOrigin == UVOrigin.TopLeft)
                v = 1f - v;
            if (options.UVMode == UVMode.RawUV)
            {
                // RawUV: offset by the tile index within a 27-column atlas.
                var tileIndex = options.ExternalTileMap ? checked(options.ExternalTileY * options.ExternalTilesPerAxis + options.ExternalTileX) : 0;
                // For example, tile index 30 adds 3 to u and 1 to v.
                u += tileIndex % 27;
                v += tileIndex / 27;
            }
            return new Vector2(u, v);
        }

        Vector3 TerrainNormal(int x, int y)
        {
            var xa = Math.Max(x - 1, 0);
            var xb = Math.Min(x + 1, QuadsPerSide);
            var ya = Math.Max(y - 1, 0);
            var yb = Math.Min(y + 1, QuadsPerSide);

            // These are central differences, one-sided at the border where the span drops from 2
            // to 1. They are scaled by heightScale and the grid step so the normal matches the
            // scaled mesh.
            var dx = (Terrain[y * Size + xb] - Terrain[y * Size + xa]) * heightScale / ((xb - xa) * scaleX);
            var dy = (Terrain[yb * Size + x] - Terrain[ya * Size + x]) * heightScale / ((yb - ya) * scaleZ);
            return Vector3.Normalize(ToExportSpace(new Vector3(-dx, -dy, 1f), options));
        }

        // This keeps uvs and normals the same length as positions whenever they are enabled.
        void AddVertex(Vector3 position, Vector2 uv, Vector3 normal)
        {
            positions.Add(position);
            if (options.UVMode != UVMode.None)
                uvs.Add(uv);
            if (options.GenerateNormals)
                normals.Add(normal);
        }
    }

    /// <summary>
    /// Exports the Sophia result as an OBJ (obj) Wavefront file spec 
    /// </summary> 
    /// <param name="filename">The filename to export</param>
    /// <param name="scale">The amount to scale it based on image height.</param>
    public void SaveOBJ(string filename, MeshScale scale = MeshScale.Normalized)
    {
        float ratio = ProjectSession.Terrain.Height / ProjectSession.Terrain.Width;
        var hms = 1f;
        switch (scale)
        {
            case MeshScale.Edited:
                hms = ProjectSession.Terrain.Width;
                ratio = ProjectSession.Terrain.Height;
                break;
            case MeshScale.HalfEdited:
                hms = ProjectSession.Terrain.Width * 0.5f;
                ratio = ProjectSession.Terrain.Height * 0.5f;
                break;
        }

        var offset = new Vector2(0.5f, 0.5f);
        using var stream = new StreamWriter(filename, false, Encoding.Default, 600);
        stream.Write($"# Gaea Terrain Object File v{BuildInfo.VersionMajorMinor}{Environment.NewLine}");
        stream.Write($"o {Path.GetFileNameWithoutExtension(filename)}{Environment.NewLine}");
        var total = vertices.Length + triangles.Length / 3;
        var count = 0;
        var frames = 0;
        for (var i = 0; i < vertices.Length; i += 2)
        {
            var vec = new Vector2(vertices[i], vertices[i + 1]);
            vec /= Size;
            vec -= offset;
            vec *= hms;
            var height = Terrain[vertices[i + 1] * Size + vertices[i]];
            height *= ratio;
            // Height goes in the middle component, so the OBJ is Y-up.
            stream.Write(FormattableString.Invariant($"v {vec.X} {height} {vec.Y}{Environment.NewLine}"));
            count++;
            frames++;
            // Progress is reported once per 601 lines rather than on every line.
            if (frames > 600)
            {
                frames = 0;
                ProgressTracker.SetProgress((float)count / total);
            }
        }

        stream.Flush();
        for (var i = 0; i < vertices.Length; i += 2)
        {
            var vec = new Vector2(vertices[i], vertices[i + 1]);
            vec /= QuadsPerSide;
            // This is flipped because OBJ texture coordinates start at the bottom, which puts
            // heightmap row 0 at the top.
            vec.Y = 1f - vec.Y;
            stream.Write(FormattableString.Invariant($"vt {vec.X} {vec.Y}{Environment.NewLine}"));
            count++;
            frames++;
            if (frames > 600)
            {
                frames = 0;
                ProgressTracker.SetProgress((float)count / total);
            }
        }

        stream.Flush();
        for (var i = 0; i < triangles.Length; i += 3)
        {
            // OBJ indices are 1-based, and each vertex's vt line has the same number, so both
            // slots use one index.
            stream.Write(
                $"f {triangles[i] + 1}/{triangles[i] + 1} {triangles[i + 1] + 1}/{triangles[i + 1] + 1} {triangles[i + 2] + 1}/{triangles[i + 2] + 1}{Environment.NewLine}");
            count++;
            frames++;
            if (frames > 600)
            {
                frames = 0;
                ProgressTracker.SetProgress((float)count / total);
            }
        }
    }

    /// <summary>
    /// Exports the Sophia result through the native mesh writer.
    /// </summary>
    /// <param name="filename">The filename to export</param>
    /// <param name="scale">How to scale the resulting terrain model</param>
    /// <param name="centered">Should the mesh be centered</param>
    /// <param name="exportNormals">Should normals be exported</param>
    /// <param name="exportUVs">Should UVs be exported</param>
    /// <param name="uVOrigin">Origin of the UV coordinates</param>
    /// <param name="topLeft">Top corner of the map</param>
    /// <param name="bottomRight">Bottom corner of the map</param>
    public void SaveMesh(string filename, MeshScale scale = MeshScale.Normalized, bool centered = true,
        bool exportNormals = false, bool exportUVs = false, UVOrigin uVOrigin = UVOrigin.BottomLeft,
        Vector2 topLeft = default(Vector2), Vector2 bottomRight = default(Vector2))
    {
        float ratio = ProjectSession.Terrain.Ratio;
        var hms = 1f;
        switch (scale)
        {
            case MeshScale.Edited:
                hms = ProjectSession.Terrain.Width;
                break;
            case MeshScale.HalfEdited:
                hms = ProjectSession.Terrain.Width * 0.5f;
                break;
        }

        var uvs = new Vector3[vertices.Length / 2];
        for (var i = 0; i < vertices.Length; i += 2)
        {
            var vec = new Vector2(vertices[i], vertices[i + 1]);
            vec /= Size;

            var height = Terrain[vertices[i + 1] * Size + vertices[i]];
            height *= ratio;
            uvs[i / 2] = new Vector3(vec.X, vec.Y, height);
        }

        var tris = new NativeBindings.MeshPort.MeshTriangle[triangles.Length / 3];
        for (var i = 0; i < triangles.Length; i += 3)
        {
            // Indices are never negative, so the uint cast keeps their value.
            tris[i / 3] = new NativeBindings.MeshPort.MeshTriangle((uint) triangles[i], (uint) triangles[i + 1], (uint) triangles[i + 2]);
        }

        using var mesh = NativeBindings.MeshPort.TrianglesToMesh(uvs, tris, new Resolution(Size, Size), false);

        NativeBindings.MeshPort.Save(filename, mesh, hms, centered, exportNormals, false, exportUVs, uVOrigin, topLeft, bottomRight);
    }

    /// <summary>
    /// Remaps a position or direction into export space according to the up axis of the options.
    /// </summary>
    private Vector3 ToExportSpace(in Vector3 worldSpace, in TerrainMeshOptions options)
    {
        if (options.UpAxis == MeshUpAxis.Y)
            return worldSpace;
        // (x, y, z) → (x, z, −y) is a rotation, so directions can use the same mapping and
        // triangle winding is kept.
        return new Vector3(worldSpace.X, worldSpace.Z, -worldSpace.Y);
    }
    #endregion
}
