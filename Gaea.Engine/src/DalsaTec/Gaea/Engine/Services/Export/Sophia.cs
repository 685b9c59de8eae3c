/*
 * Builds a triangle mesh from a square heightmap by splitting right triangles where the error is
 * high. The heightmap is first padded to a side of a power of two plus one. CalculateErrors then
 * fills a per-point error table, and ProcessMesh tessellates again and again with a falling error
 * limit until the vertex count reaches the target. CreateTerrainMesh turns the result into scaled
 * vertices, UVs, normals and optional skirts or a base. Each tessellation makes two recursive
 * passes over the same split decisions: Calc numbers vertices and counts triangles, then Render
 * fills arrays sized from those counts. The calls must come in this order, because errors,
 * indicesVertex, indices and gridVect are shared state written by the earlier steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Engine.Services.Export
{
    /// <summary>
    /// Heightmap decimator and mesh generator.
    /// </summary>
    public class Sophia
    {
        /// <summary>
        /// Highest grid coordinate on each axis, the padded side minus one; it is a power of two,
        /// so every hypotenuse midpoint down to unit-leg triangles falls on a grid point.
        /// </summary>
        internal int MaxIndex;
        /// <summary>
        /// Side of the padded grid; every flat index below is y * length + x.
        /// </summary>
        private int length;
        /// <summary>
        /// Padded copy of the heightmap, stored row by row, so the caller's array is never written.
        /// </summary>
        private float[] Terrain;
        /// <summary>
        /// Per grid point, the largest interpolation error of any triangle whose hypotenuse
        /// midpoint is that point, raised so a parent is never below its children; Calc and Render
        /// split only where this exceeds MaxError.
        /// </summary>
        private float[] errors;
        /// <summary>
        /// One-based vertex number per grid point, where 0 means the point is not used yet; Calc
        /// assigns numbers in first-visit order.
        /// </summary>
        private int[] indicesVertex;
        /// <summary>
        /// x and y grid coordinates of each vertex, stored as a pair at 2 * zero-based vertex
        /// number.
        /// </summary>
        private int[] indices;
        /// <summary>
        /// Three zero-based vertex numbers per triangle, in the order Render emits them.
        /// </summary>
        private int[] gridVect;
        /// <summary>
        /// Write position in gridVect while Render runs.
        /// </summary>
        private int m_numTriangleVertices;
        /// <summary>
        /// Counts from the last Calc pass; Tessellate sizes indices and gridVect from them, and
        /// ProcessMesh compares m_numVertices against the target.
        /// </summary>
        private int m_numVertices;
        private int m_numTriangles;

        /// <summary>
        /// Maximum interpolation error allowed before a triangle is subdivided.
        /// </summary>
        public float MaxError { get; set; } = 1f;

        /// <summary>
        /// Lowest error the initial error search goes down to.
        /// </summary>
        public float SafetyThreshold { get; set; } = 0.5f;

        /// <summary>
        /// Number of refinement passes before the target count is lowered.
        /// </summary>
        public int OptimizationThreshold { get; set; } = 70;

        /// <summary>
        /// Factor applied to the error on each refinement pass.
        /// </summary>
        public float Accuracy { get; set; } = 0.9f;

        /// <summary>
        /// Factor applied to the error while searching for the initial error value.
        /// </summary>
        public float FinderAccuracy { get; set; } = 0.9f;

        /// <summary>
        /// Polygon count of terrain mesh to decimate to.
        /// </summary>
        public int TargetPolycount { get; set; }

        /// <summary>
        /// Forces full detail along the terrain boundaries.
        /// </summary>
        public bool ConstrainBoundary { get; set; }

        /// <summary>
        /// Optional provider of vertex normals, used instead of the computed ones.
        /// </summary>
        public Func<int, int, Vector3> ExternalNormal { get; set; }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        public Sophia(ref float[] terrain, int polygonCount = 65000)
        {
            // Padding comes before the size is read, so length and MaxIndex describe the padded
            // grid; for example, a 1024 x 1024 input gives length 1025 and MaxIndex 1024.
            Terrain = PadHeightmap(terrain);
            var Size = (int)Math.Sqrt(Terrain.Length);
            MaxIndex = Size - 1;
            length = Size;
            TargetPolycount = polygonCount;
            if (TargetPolycount <= 150)
            {
                MaxError = 1f;
            }
        }

        /// <summary>
        /// Returns a copy whose side is a power of two plus one, the shape the split tree needs. A
        /// side already of that form is cloned, a power-of-two side gains one column and one row
        /// that repeat the last ones, and any other side throws. Example: a 4 x 4 map becomes 5 x
        /// 5, where column 4 copies column 3 and row 4 copies row 3.
        /// </summary>
        internal float[] PadHeightmap(float[] heightmap)
        {
            ArgumentNullException.ThrowIfNull(heightmap, nameof(heightmap));
            var width = (int)Math.Sqrt(heightmap.Length);
            // The product is taken as long so that a very large side can't overflow and pass the
            // check.
            if ((long)width * width != heightmap.Length)
            {
                throw new ArgumentException("Terrain length must be a perfect square (square image).", nameof(heightmap));
            }

            // A 1 x 1 map does not match here and is padded to 2 x 2 below.
            if (width > 1 && BitOperations.IsPow2(width - 1))
            {
                return (float[])heightmap.Clone();
            }
            if (!BitOperations.IsPow2(width))
            {
                throw new ArgumentException("Terrain dimensions must be a power of 2 or power of 2 + 1.", nameof(heightmap));
            }
            var expandedSize = width + 1;
            var finalTerrain = new float[expandedSize * expandedSize];
            for (var y = 0; y < width; y++)
            {
                Array.Copy(heightmap, y * width, finalTerrain, y * expandedSize, width);
                // Each row gets one extra cell that repeats its last height.
                finalTerrain[y * expandedSize + width] = finalTerrain[y * expandedSize + width - 1];
            }
            // Copies padded row width - 1, including its repeated cell, into the new last row, so
            // the new corner repeats as well.
            Array.Copy(finalTerrain, (width - 1) * expandedSize, finalTerrain, width * expandedSize, expandedSize);
            return finalTerrain;
        }

        /// <summary>
        /// Returns the fraction, between 0 and 1, of grid points where the neighbour sum times
        /// 0.125, minus the point's own height, is below 0.25 in absolute value; for example, an
        /// all-zero terrain gives 1. ProcessMesh uses this value to shrink its target.
        /// </summary>
        private float GetCurrentError()
        {
            var threadCounts = new int[length];
            // Each row writes only its own slot in threadCounts, so parallel rows never share a
            // counter; the slots are summed afterwards.
            Parallel.For(0, length, i =>
            {
                // Neighbour indices are clamped at the edges, so border points reuse their own row
                // or column in place of the missing one.
                var idxPos = Math.Max(i - 1, 0);
                var idxNeg = Math.Min(i + 1, length - 1);
                for (var j = 0; j < length; j++)
                {
                    var jPos = Math.Max(j - 1, 0);
                    var jNeg = Math.Min(j + 1, length - 1);
                    if (
                          Math.Abs(
                             (Terrain[idxPos * length + jPos]
                           + Terrain[idxPos * length + j]
                           + Terrain[idxPos * length + jNeg]
                           + Terrain[i * length + jPos]
                           + Terrain[i * length + jNeg]
                           + Terrain[idxNeg * length + jPos]
                           + Terrain[idxNeg * length + j]
                           + Terrain[idxNeg * length + jNeg]
                           ) * 0.125f
                           - Terrain[i * length + j]) < 0.25f
                       )
                    {
                        threadCounts[i]++;
                    }
                }
            });
            var numPoints = 0;
            for (var i = 0; i < length; i++)
            {
                numPoints += threadCounts[i];
            }
            return (float)numPoints / (length * length);
        }

        /// <summary>
        /// Process the mesh.
        /// </summary>
        public void ProcessMesh()
        {
            // The target is kept between 4 and the number of grid points, and checked makes an
            // overflowing product throw.
            var polygonCount = Math.Max(4, Math.Min(TargetPolycount, checked(length * length)));
            // Each outer round restarts the error search for the current target.
            while (true)
            {
                ClearMeshData();
                SetError(polygonCount);
                ClearMeshData();
                var breakout = 0;
                while (true)
                {
                    ++breakout;
                    // Tessellate uses errors and indicesVertex, so CalculateErrors must have run
                    // first.
                    Tessellate();
                    // Reaching the target returns with the arrays from this pass still filled,
                    // and CreateTerrainMesh reads them.
                    if (m_numVertices >= polygonCount || breakout > OptimizationThreshold)
                    {
                        if (m_numVertices < polygonCount)
                        {
                            // Example: a target of 65000 with GetCurrentError 0.2 gives 52000.
                            // MaxError is not reset, so the next SetError continues from the
                            // lowered value.
                            polygonCount = (int)(polygonCount * (1f - GetCurrentError()));
                            break;
                        }
                        return;
                    }
                    // A lower limit means more splits on the next pass; with the default Accuracy
                    // it goes 1, 0.9, 0.81.
                    MaxError *= Accuracy;
                    ClearMeshData();
                }
            }
        }

        private void ClearMeshData()
        {
            gridVect = null;
            indices = null;
            // The counters must start at zero because Calc and Render only increment them.
            m_numTriangleVertices = m_numVertices = m_numTriangles = 0;
        }

        /// <summary>
        /// Multiplies MaxError by FinderAccuracy until a tessellation gives at least half of
        /// polyCount vertices, or until MaxError is no longer above SafetyThreshold. With the
        /// defaults it tries 1, 0.9 and so on down to 0.531441, then stops at 0.4782969 without
        /// tessellating.
        /// </summary>
        private void SetError(int polyCount)
        {
            var constraint = polyCount / 2;
            var prevError = 1f;
            while (MaxError > SafetyThreshold)
            {
                // This can only be reached when SafetyThreshold is below zero; it restores the
                // last non-zero value and stops.
                if (MaxError == 0f)
                {
                    MaxError = prevError;
                    break;
                }
                Tessellate();
                if (m_numVertices >= constraint)
                {
                    // Mesh data is left in place here, and ProcessMesh clears it right after.
                    break;
                }
                prevError = MaxError;
                MaxError *= FinderAccuracy;
                ClearMeshData();
            }
        }

        /// <summary>
        /// Calculate normalized error for each vertex on the mesh.
        /// </summary>
        public void CalculateErrors()
        {
            errors = new float[length * length];
            // Number of triangles in the two split trees whose hypotenuse midpoint is a grid
            // point, which is every triangle except those with unit legs: 2 * (MaxIndex² - 1). For
            // MaxIndex 2 that is 6: two roots and their four children.
            var problematicSteps = MaxIndex * MaxIndex * 2 - 2;
            // Only steps below this value have children with grid midpoints, so only they take
            // their children's errors; for MaxIndex 2 that means steps 0 and 1, the two roots.
            var ignoreSteps = problematicSteps - MaxIndex * MaxIndex;
            // Allocated here so that Tessellate can run, which is why CalculateErrors must come
            // before ProcessMesh.
            indicesVertex = new int[length * length];
            // Deeper triangles have larger step numbers, so walking downward finishes every
            // child's error before its parent reads it.
            for (var steps = problematicSteps - 1; steps >= 0; steps--)
            {
                //Get vertices on the triangle.
                RetrieveTriangle(steps, out var d1x, out var d1y, out var d2x, out var d2y);
                //Make vectors between points
                int middleX = d1x + d2x >> 1;
                int middleY = d1y + d2y >> 1;
                // Rotates d1 a quarter turn about the midpoint to get the right-angle corner; for
                // d1 (0,0) and d2 (4,4) the midpoint is (2,2) and the corner is (4,0).
                var distanceX = middleX + middleY - d1y;
                var distanceY = middleY + d1x - middleX;
                // The height that linear interpolation along the hypotenuse would give at its
                // midpoint.
                var error = (Terrain[d1y * length + d1x] + Terrain[d2y * length + d2x]) / 2f;
                var temp1 = middleY * length + middleX;
                var interpolationError = Math.Abs(error - Terrain[temp1]);
                //Update error for current step
                errors[temp1] = Math.Max(errors[temp1], interpolationError);
                if (steps < ignoreSteps)
                { //Make sure parent is at least same error than child 
                    // Midpoints of the two children's hypotenuses, each halfway between one end of
                    // this hypotenuse and the corner.
                    var child1 = (d1y + distanceY >> 1) * length + (d1x + distanceX >> 1);
                    var child2 = (d2y + distanceY >> 1) * length + (d2x + distanceX >> 1);
                    var a = errors[temp1];
                    var b = errors[child1];
                    var c = errors[child2];
                    // Keeps errors nested: if a child would split, its parent's midpoint is at
                    // least as high, so the parent splits too and the recursion reaches the child.
                    errors[temp1] = Math.Max(Math.Max(a, c), b);
                }
                // Boundary midpoints get error 2, which is above any MaxError below 2, so
                // triangles along the edge split down to unit legs.
                if (ConstrainBoundary)
                {
                    if (middleX != 0 && middleX != MaxIndex && middleY != 0 && middleY != MaxIndex)
                    {
                        continue;
                    }
                    errors[temp1] = 2f;
                }
            }
        }

        /// <summary>
        /// Calc counts first so that both arrays can be sized exactly, then Render fills them; both
        /// read the same errors and MaxError, so they make the same splits.
        /// </summary>
        private void Tessellate()
        {
            // Zero marks every point as unused before a new numbering.
            for (var i = 0; i < indicesVertex.Length; i++)
            {
                indicesVertex[i] = 0;
            }
            //Tessellate top/left then down/right.
            Calc(0, 0, MaxIndex, MaxIndex, MaxIndex, 0);
            Calc(MaxIndex, MaxIndex, 0, 0, 0, MaxIndex);
            // Two ints per vertex, for its x and y.
            indices = new int[m_numVertices * 2];
            gridVect = new int[m_numTriangles * 3];
            //Render top/left then down/right.
            Render(0, 0, MaxIndex, MaxIndex, MaxIndex, 0);
            Render(MaxIndex, MaxIndex, 0, 0, 0, MaxIndex);
        }

        /// <summary>
        /// d1 to d2 is the hypotenuse and d3 the right-angle corner. A split gives the children
        /// (d3, d1) and (d2, d3), each with the hypotenuse midpoint as its new corner; a leaf
        /// numbers any new corners and counts one triangle.
        /// </summary>
        private void Calc(int d1x, int d1y, int d2x, int d2y, int d3x, int d3y)
        {
            var middleX = d1x + d2x >> 1;
            var middleY = d1y + d2y >> 1;
            // The Manhattan distance from d1 to d3 is the leg length; at 1 the hypotenuse midpoint
            // is off the grid, so such a triangle is never split. For the first root it is
            // MaxIndex.
            if (Math.Abs(d1x - d3x) + Math.Abs(d1y - d3y) > 1 && errors[middleY * length + middleX] > MaxError)
            {
                Calc(d3x, d3y, d1x, d1y, middleX, middleY);
                Calc(d2x, d2y, d3x, d3y, middleX, middleY);
            }
            else
            {
                var f1 = d1y * length + d1x;
                var f2 = d2y * length + d2x;
                var f3 = d3y * length + d3x;
                // Shared corners are numbered only on their first visit, so m_numVertices counts
                // distinct points.
                if (indicesVertex[f1] == 0)
                {
                    m_numVertices++;
                    indicesVertex[f1] = m_numVertices;
                }
                if (indicesVertex[f2] == 0)
                {
                    m_numVertices++;
                    indicesVertex[f2] = m_numVertices;
                }
                if (indicesVertex[f3] == 0)
                {
                    m_numVertices++;
                    indicesVertex[f3] = m_numVertices;
                }
                m_numTriangles++;
            }
        }

        /// <summary>
        /// Follows the same recursion as Calc and writes out each leaf triangle.
        /// </summary>
        private void Render(int d1x, int d1y, int d2x, int d2y, int d3x, int d3y)
        {
            var middleX = d1x + d2x >> 1;
            var middleY = d1y + d2y >> 1;
            if (Math.Abs(d1x - d3x) + Math.Abs(d1y - d3y) > 1 && errors[middleY * length + middleX] > MaxError)
            {
                Render(d3x, d3y, d1x, d1y, middleX, middleY);
                Render(d2x, d2y, d3x, d3y, middleX, middleY);
            }
            else
            {
                // Subtracting one turns Calc's numbering into zero-based positions; a shared
                // vertex is written again with the same coordinates.
                var p1 = indicesVertex[d1y * length + d1x] - 1;
                var p2 = indicesVertex[d2y * length + d2x] - 1;
                var p3 = indicesVertex[d3y * length + d3x] - 1;
                indices[2 * p1] = d1x;
                indices[2 * p1 + 1] = d1y;
                indices[2 * p2] = d2x;
                indices[2 * p2 + 1] = d2y;
                indices[2 * p3] = d3x;
                indices[2 * p3 + 1] = d3y;
                gridVect[m_numTriangleVertices++] = p1;
                gridVect[m_numTriangleVertices++] = p2;
                gridVect[m_numTriangleVertices++] = p3;
            }
        }

        /// <summary>
        /// Finds the hypotenuse ends of one split-tree triangle from steps + 2 without recursion.
        /// The lowest bit picks the root, and each further bit picks a child as Calc does: 1 gives
        /// (d3, d1) and 0 gives (d2, d3), with the old midpoint as the new corner. Example: steps 2
        /// gives ii 4, which is even, so it picks the root ((Max,Max),(0,0)) with corner (0,Max);
        /// bit 0 then gives ((0,0),(0,Max)), the same triangle as Calc's second child.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void RetrieveTriangle(int steps, out int d1x, out int d1y, out int d2x, out int d2y)
        {
            var ii = steps + 2;
            d1x = d2x = d1y = d2y = 0;
            var d3x = 0;
            var d3y = 0;
            if ((ii & 1) == 1)
            {
                d2x = MaxIndex;
                d2y = MaxIndex;
                d3x = MaxIndex;
            }
            else
            {
                d1x = MaxIndex;
                d1y = MaxIndex;
                d3y = MaxIndex;
            }
            // The loop stops when only the leading 1 bit is left, so the bit length of ii sets the
            // depth.
            while ((ii >>= 1) > 1)
            {
                var middleX = d1x + d2x >> 1;
                var middleY = d1y + d2y >> 1;
                if ((ii & 1) == 1)
                {
                    d2x = d1x;
                    d2y = d1y;
                    d1x = d3x;
                    d1y = d3y;
                }
                else
                {
                    d1x = d2x;
                    d1y = d2y;
                    d2x = d3x;
                    d2y = d3y;
                }
                d3x = middleX;
                d3y = middleY;
            }
        }

        /// <summary>
        /// Creates a terrain mesh with the specified options.
        /// </summary>
        /// <param name="options">Options for how the produced mesh should be built.</param>
        /// <exception cref="InvalidOperationException">Mesh data is null.</exception>
        public Mesh CreateTerrainMesh(TerrainMeshOptions options)
        {
            ArgumentNullException.ThrowIfNull(options, nameof(options));
            // ProcessMesh must have finished, because it leaves indices and gridVect filled.
            if (indices == null || gridVect == null || indices.Length == 0 || gridVect.Length == 0)
            {
                throw new InvalidOperationException("Mesh is not initialized.");
            }
            var length = this.length;
            var gridSize = MaxIndex;

            if (length < 2 || gridSize < 1)
            {
                throw new InvalidOperationException("Terrain is not initialized.");
            }
            if (options.Topology != MeshTopology.Triangles)
            {
                throw new ArgumentException("Only triangle topology is supported.", nameof(options));
            }
            if (options.SkirtDepth < 0f || !float.IsFinite(options.SkirtDepth))
            {
                throw new ArgumentOutOfRangeException(nameof(options.SkirtDepth));
            }
            // A skirt and a solid base exclude each other here, so later code uses either
            // SkirtDepth or BaseHeight, never both.
            if (options.SolidBase && options.SkirtDepth > 0f)
            {
                throw new ArgumentException("A skirt requires SolidBase although the base height could still be too low, resulting in no skirt base.", nameof(options));
            }
            if (options.ExternalTilesPerAxis <= 0 || options.ExternalTileX < 0 || options.ExternalTileY < 0
                || options.ExternalTileX >= options.ExternalTilesPerAxis || options.ExternalTileY >= options.ExternalTilesPerAxis)
            {
                throw new ArgumentException("External tile coordinates require a square tileset larger than 1x1 with an in-range tile x and y.", nameof(options));
            }
            if (options.UseWorldScale
                && (!float.IsFinite(options.TerrainSize.X) || options.TerrainSize.X <= 0f
                 || !float.IsFinite(options.TerrainSize.Y) || options.TerrainSize.Y <= 0f
                 || !float.IsFinite(options.TerrainSize.Z) || options.TerrainSize.Z <= 0f))
            {
                throw new ArgumentException("TerrainSize must be finite and positive in every axis when UseWorldScale is disabled.", nameof(options));
            }

            // indices holds two ints per vertex.
            var numberOfVertices = indices.Length / 2;
            // With world scale the grid spans TerrainSize.X by TerrainSize.Y; otherwise it spans 1
            // by 1. Example: gridSize 1024 with TerrainSize.X 2048 gives 2 units per step.
            var horizontalScale =
                options.UseWorldScale ? options.TerrainSize.X / gridSize : 1f / gridSize;
            var depthScale =
                options.UseWorldScale ? options.TerrainSize.Y / gridSize : 1f / gridSize;
            // Multiplies the stored heights; without world scale, dividing by TerrainSize.X keeps
            // height in proportion to the unit-wide grid.
            var verticalOffset =
                options.UseWorldScale ? options.TerrainSize.Z : options.TerrainSize.Z / options.TerrainSize.X;
            // Centering shifts by half the span, so a span of 2048 runs from -1024 to 1024;
            // WorldOffset is then added.
            var localOffsetX =
                (options.CenterMesh ? -gridSize * horizontalScale * 0.5f : 0f) + options.WorldOffset.X;
            var localOffsetZ =
                (options.CenterMesh ? -gridSize * depthScale * 0.5f : 0f) + options.WorldOffset.Y;

            var vertexList = new List<Vector3>(numberOfVertices);
            var textureList = new List<Vector2>(options.UVMode == TextureCoordinateMode.None ? 0 : numberOfVertices);
            var normalList = new List<Vector3>(options.GenerateNormals ? numberOfVertices : 0);
            // Surface triangles come first and refer to vertex positions 0 to n - 1, which the
            // first vertex loop fills in the same order as indices.
            var indexList = new List<int>(gridVect);

            // Grid x and y become X and Y and height becomes Z, so Z points up; skirts and the
            // base pass an explicit height.
            var CalculateVertex = (int x, int y, float? height = null) => new Vector3(x * horizontalScale + localOffsetX, y * depthScale + localOffsetZ,
                height ?? Terrain[y * length + x] * verticalOffset + options.HeightOffset);

            var CalculateUV = (int x, int y) => {
                if (options.UVMode == TextureCoordinateMode.None)
                {
                    return Vector2.Zero;
                }
                var u = (float)x / gridSize;
                // v is flipped so that grid row 0 maps to v = 1.
                var v = 1f - (float)y / gridSize;
                // Example with 4 tiles per axis and tile (1, 0): u runs from 0.25 to 0.5 and v
                // from 0.75 to 1, so tile row 0 is the top row of the atlas.
                if (options.ExternalTileMap && options.UVMode == TextureCoordinateMode.TileConnectivity)
                {
                    var tileCountPerAxis = options.ExternalTilesPerAxis;
                    u = (options.ExternalTileX + u) / tileCountPerAxis;
                    v = (tileCountPerAxis - 1 - options.ExternalTileY + v) / tileCountPerAxis;
                }
                if (options.UVMode == TextureCoordinateMode.TileMap)
                {
                    // The tile number shifts u by its remainder modulo 10 and v by a tenth of it,
                    // using float division; tile 13 adds 3 to u and 1.3 to v.
                    var tileCoordinates = options.ExternalTileMap ? checked(options.ExternalTileY * options.ExternalTilesPerAxis + options.ExternalTileX) : 0;
                    u += tileCoordinates % 10f;
                    v += tileCoordinates / 10f;
                }
                return new Vector2(u, v);
            };

            // Takes a central difference on each axis with clamped neighbours and divides by the
            // real distance, so border points use a one-sided difference. The normal (-dX, -dZ, 1)
            // faces +Z, matching the vertex layout, and flat ground gives (0, 0, 1).
            var CalculateSmoothNormal = (int x, int y) =>
            {
                var column0 = Math.Max(x - 1, 0);
                var column2 = Math.Min(x + 1, gridSize);
                var row0 = Math.Max(y - 1, 0);
                var row2 = Math.Min(y + 1, gridSize);
                var dX = (Terrain[y * length + column2] - Terrain[y * length + column0]) * verticalOffset
                         / ((column2 - column0) * horizontalScale);
                var dZ = (Terrain[row2 * length + x] - Terrain[row0 * length + x]) * verticalOffset
                         / ((row2 - row0) * depthScale);
                return Vector3.Normalize(new Vector3(-dX, -dZ, 1f));
            };

            // Textures and normals are added only when they are generated, so index i refers to
            // the same vertex in every list.
            var AddVertex = (Vector3 vertex, Vector2 texIndex, Vector3 normal) =>
            {
                vertexList.Add(vertex);
                if (options.UVMode != TextureCoordinateMode.None)
                {
                    textureList.Add(texIndex);
                }
                if (options.GenerateNormals)
                {
                    normalList.Add(normal);
                }
            };

            for (var i = 0; i < numberOfVertices; i++)
            {
                var gridX = indices[2 * i];
                var gridY = indices[2 * i + 1];
                var vertex = CalculateVertex(gridX, gridY);
                var uvIndex = CalculateUV(gridX, gridY);
                // A non-null ExternalNormal replaces the computed normal; the default zero vector
                // appears only when normals are off, and it is then not stored.
                var normal = options.GenerateNormals ? ExternalNormal?.Invoke(gridX, gridY) ?? CalculateSmoothNormal(gridX, gridY) : default;
                AddVertex(vertex, uvIndex, normal);
            }

            if (options.SkirtDepth > 0f || options.SolidBase)
            {
                // One list per border: 0 is y = 0, 1 is x = max, 2 is y = max and 3 is x = 0.
                // Corner vertices go into two lists.
                var sideIndices = new List<(int x, int y)>[4];
                for (var s = 0; s < sideIndices.Length; s++)
                {
                    sideIndices[s] = new List<(int, int)>();
                }
                for (var i = 0; i < numberOfVertices; i++)
                {
                    var gridX = indices[2 * i];
                    var gridY = indices[2 * i + 1];
                    if (gridY == 0)
                    {
                        sideIndices[0].Add((gridX, gridY));
                    }
                    if (gridX == gridSize)
                    {
                        sideIndices[1].Add((gridX, gridY));
                    }
                    if (gridY == gridSize)
                    {
                        sideIndices[2].Add((gridX, gridY));
                    }
                    if (gridX == 0)
                    {
                        sideIndices[3].Add((gridX, gridY));
                    }
                }
                // The sorts order each side so that the borders run around the perimeter in one
                // direction, which gives consecutive edge neighbours and the same winding on all
                // sides.
                sideIndices[0].Sort((a, b) => a.x.CompareTo(b.x));
                sideIndices[1].Sort((a, b) => a.y.CompareTo(b.y));
                sideIndices[2].Sort((a, b) => b.x.CompareTo(a.x));
                sideIndices[3].Sort((a, b) => b.y.CompareTo(a.y));
                // Each side needs at least two points to form one segment.
                if (sideIndices[0].Count < 2 || sideIndices[1].Count < 2 || sideIndices[2].Count < 2 || sideIndices[3].Count < 2)
                {
                    throw new InvalidOperationException("Not enough vertices to make side faces.");
                }
                for (int s = 0; s < 4; s++)
                {
                    var sideStart = vertexList.Count;
                    // Flat outward normals keep the side faces from being shaded as part of the
                    // top surface.
                    var normalVector = s switch
                    {
                        0 => -Vector3.UnitY,
                        1 => Vector3.UnitX,
                        2 => Vector3.UnitY,
                        _ => -Vector3.UnitX
                    };
                    foreach (var (sideX, sideY) in sideIndices[s])
                    {
                        // The same height as the matching surface vertex, but it is added as a
                        // separate vertex with the side's normal.
                        var terrainHeight = Terrain[sideY * length + sideX] * verticalOffset + options.HeightOffset;
                        // The bottom of the side sits at the base height or SkirtDepth below the
                        // terrain; for example, a height of 10 with SkirtDepth 2 gives 8.
                        var surfaceY = options.SolidBase ? options.BaseHeight : terrainHeight - options.SkirtDepth;
                        AddVertex(CalculateVertex(sideX, sideY, terrainHeight), CalculateUV(sideX, sideY), normalVector);
                        AddVertex(CalculateVertex(sideX, sideY, surfaceY), CalculateUV(sideX, sideY), normalVector);
                    }
                    // For each pair of neighbours, sIndex and sIndex + 1 are the top and bottom of
                    // one point and sIndex + 2 and sIndex + 3 those of the next; two triangles
                    // fill the quad between them.
                    for (var i = 0; i < sideIndices[s].Count - 1; i++)
                    {
                        var sIndex = sideStart + i * 2;
                        indexList.Add(sIndex);
                        indexList.Add(sIndex + 3);
                        indexList.Add(sIndex + 1);
                        indexList.Add(sIndex);
                        indexList.Add(sIndex + 2);
                        indexList.Add(sIndex + 3);
                    }
                }
                if (options.SolidBase)
                {
                    // Corners are added in the order (0,0), (0,max), (max,max), (max,0); the
                    // triangles (0,2,1) and (0,3,2) cover the rectangle and face -Z.
                    var baseStart = vertexList.Count;
                    foreach (var (baseX, baseY) in new[] { (0, 0), (0, gridSize), (gridSize, gridSize), (gridSize, 0) })
                    {
                        AddVertex(CalculateVertex(baseX, baseY, options.BaseHeight), CalculateUV(baseX, baseY), -Vector3.UnitZ);
                    }
                    indexList.Add(baseStart);
                    indexList.Add(baseStart + 2);
                    indexList.Add(baseStart + 1);
                    indexList.Add(baseStart);
                    indexList.Add(baseStart + 3);
                    indexList.Add(baseStart + 2);
                }
            }

            // TextureCoordinates and Normals are empty arrays when UVs or normals are not
            // requested.
            return new Mesh
            {
                Vertices = vertexList.ToArray(),
                TextureCoordinates = textureList.ToArray(),
                Normals = normalList.ToArray(),
                Indices = indexList.ToArray(),
                Topology = MeshTopology.Triangles
            };
        }
    }
}
