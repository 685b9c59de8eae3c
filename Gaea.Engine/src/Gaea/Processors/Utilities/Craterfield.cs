/*
 * Stamps a field of procedural impact craters into a square heightmap, changing it in place.
 * Render first builds a FieldNoise, which holds the heightmap and two warp grids that fade out at
 * the edges. It then builds a TilePool of one-unit world tiles, each scattering craters from a
 * seed hashed from its world position, so a given tile yields the same craters in every render for
 * the same seed and density. The pool gathers every tile's craters, sorts them by radius and
 * stamps them smallest first. Each stamp reads the terrain left by earlier stamps to fit a local
 * plane, then blends a warped bowl-and-rim profile over it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Gaea.Processors.Makers.Internal;

namespace Gaea.Processors.Utilities
{
    /// <summary>
    /// Holds the per-tile draw count, the depth multiplier and the seed. The nested FieldNoise,
    /// TilePool and Tile read these through their parent references.
    /// </summary>
    public class Craterfield
    {
        private float _craterDepthCoeff;
        private float _spacing;
        private int _seed;
        private int _density;
        private TilePool _tilePool;

        /// <summary>
        /// density is the number of random draws per one-unit tile; draws whose radius is below
        /// half a texel are discarded, so fewer craters are usually kept. craterDepthCoeff scales
        /// every crater's depth linearly and also sizes the soft floor, which is mirrored when the
        /// coefficient is negative.
        /// </summary>
        public Craterfield(int density = 10000, float craterDepthCoeff = 1, int seed = 0)
        {
            _craterDepthCoeff = craterDepthCoeff;
            _seed = seed;
            _density = density;
        }

        /// <summary>
        /// heightmap must hold heightmapResolution² values in row-major order (index z * resolution
        /// + x) and is overwritten in place. topLeft and fieldSize give the world square it covers,
        /// so one texel spans fieldSize / heightmapResolution world units.
        /// </summary>
        public void Render(float[] heightmap, int heightmapResolution, Vector2 topLeft = new Vector2(), float fieldSize = 1f, float warpStrength = 1f)
        {
            var fieldNoise = new FieldNoise(heightmapResolution, topLeft, fieldSize, warpStrength, heightmap, this, _seed);
            // Half a texel in world units, later used as the minimum crater radius. Example:
            // fieldSize 4 over 1024 texels gives 4 / 1024 * 0.5 ≈ 0.00195.
            float radius = fieldNoise._texelSize / fieldNoise._resolution * 0.5f;
            // Tiles are one world unit wide. Starting one tile before topLeft and spanning
            // fieldSize + 3 tiles leaves a margin, so craters centred just outside the field still
            // cut into its edges. Example: topLeft (0, 0) and fieldSize 4 give tiles −1..5 on each
            // axis.
            var tilePool = new TilePool(
                (int) topLeft.X - 1,
                (int) topLeft.Y - 1,
                (int)fieldSize + 3,
                (int)fieldSize + 3,
                _seed,
                this,
                radius);

            tilePool.Render(fieldNoise);
        }

        /// <summary>
        /// FNV-1a style mixing of two whole ints (the offset basis written as a signed int, then
        /// the FNV prime), wrapping in unchecked arithmetic; it turns a tile's world coordinates
        /// into a seed.
        /// </summary>
        private static uint Hash(int x, int z)
        {
            return unchecked((uint)(((-2128831035 ^ x) * 16777619 ^ z) * 16777619));
        }

        /// <summary>
        /// One linear congruential step modulo 2^32; chained calls give a repeatable sequence from
        /// one seed.
        /// </summary>
        private static uint RandomUint(uint value)
        {
            return unchecked(1402024253u * value + 586950981u);
        }

        /// <summary>
        /// Wraps the target heightmap with its world placement, plus two resolution² warp-offset
        /// grids whose values fade to zero at the grid borders.
        /// </summary>
        private class FieldNoise
        {
            public int _resolution;
            public Vector2 _topLeft;
            public float _texelSize;
            public float[] _offsetX;
            public float[] _offsetZ;
            public int _size;
            public float[] _heightmap;
            public Craterfield _parent;
            private float _offsetScale;

            public FieldNoise(int resolution, Vector2 topLeft, float texelSize, float warpStrength, float[] heightmap, Craterfield parent, int seed)
            {
                _resolution = resolution;
                _topLeft = topLeft;
                _texelSize = texelSize;
                _offsetScale = 1 / texelSize * resolution;
                _heightmap = heightmap;
                _parent = parent;
                _size = resolution;
                _offsetX = new float[_size * _size];
                _offsetZ = new float[_size * _size];
                // Both generators are constructed with 1337 and reseeded below, so only seed + 8
                // and seed + 9 decide the warp, and the two offset fields differ only in seed.
                FNSIMD warpNoise1 = new FNSIMD(1337);
                FNSIMD warpNoise2 = new FNSIMD(1337);

                // 0.025 also sets the width of the border fade below; the lacunarity is its
                // reciprocal, 40.
                const float frequency = 0.5f / 20f;
                const int octaves = 7;
                const float gain = 0.45f;
                const float lac = 1f / frequency;

                warpNoise1.SetFractalType(FNSIMD.FractalType.FBM);
                warpNoise1.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                warpNoise1.SetFractalOctaves(octaves);
                warpNoise1.SetFractalLacunarity(lac);
                warpNoise1.SetFractalGain(gain);

                warpNoise2.SetFractalType(FNSIMD.FractalType.FBM);
                warpNoise2.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                warpNoise2.SetFractalOctaves(octaves);
                warpNoise2.SetFractalLacunarity(lac);
                warpNoise2.SetFractalGain(gain);

                warpNoise1.SetSeed(seed + 8);
                warpNoise2.SetSeed(seed + 9);

                // Width of the border fade in texels: 0.5 * size * 0.025 / texelSize. Example:
                // size 1024 and texelSize 1 give 12.8, so offsets reach full strength about 13
                // texels in from each edge.
                var warpScale = 0.5f * (_size * frequency / texelSize);

                // Rows are filled in parallel; each row owns its coordinate and output arrays and
                // writes only its own slice of the offset grids.
                System.Threading.Tasks.Parallel.For(0, _size, z =>
                {
                    Vector3[] coord = new Vector3[_size];
                    float[] nx = new float[_size];
                    float[] nz = new float[_size];
                    // Noise is sampled at world coordinates (topLeft plus a fraction of
                    // texelSize), not at texel indices.
                    float wz = topLeft.Y + texelSize * z / _size;
                    for (int x = 0; x < _size; ++x)
                    {
                        coord[x] = new Vector3(topLeft.X + texelSize * x / _size, wz, 0);
                    }

                    var coordSet = FNSIMD.VectorSetPool.Get(coord, _size, 1, 1, 0);

                    warpNoise1.FillVectorSet(nx, coordSet, 0, 0, 0);
                    warpNoise2.FillVectorSet(nz, coordSet, 0, 0, 0);
                    // Row fade times column fade: each is 0 on the border and 1 from warpScale
                    // texels inward, so the product vanishes along all four edges.
                    var fadeMul = EaseOutExp(System.Math.Min(System.Math.Min(z, _size - 1 - z) / warpScale, 1));
                    for (int x = 0; x < _size; ++x)
                    {
                        var fade = EaseOutExp(System.Math.Min(System.Math.Min(x, _size - 1 - x) / warpScale, 1));
                        _offsetX[z * _size + x] = nx[x] * fade * fadeMul * warpStrength;
                        _offsetZ[z * _size + x] = nz[x] * fade * fadeMul * warpStrength;
                    }
                });
            }

            /// <summary>
            /// Quintic 6t⁵ − 15t⁴ + 10t³ curve: 0 at t = 0, 1 at t = 1, flat at both ends; t = 0.5
            /// gives 0.5.
            /// </summary>
            private float EaseOutExp(float t)
            {
                t = t * t * t * (t * (t * 6f - 15f) + 10f);
                return t;
            }

            /// <summary>
            /// Maps a world position to fractional texel coordinates: (vec − topLeft) * resolution
            /// / texelSize. Example: with resolution 512 and texelSize 2, a point one unit right of
            /// topLeft maps to x = 256.
            /// </summary>
            public Vector2 ToTexCoords(Vector2 vec)
            {
                vec = vec - _topLeft;
                vec = vec * (1f / _texelSize * (_resolution - 0f)) + new Vector2(0f, 0f);
                return new Vector2(vec.X, vec.Y);
            }

            /// <summary>
            /// Same scale without the offset, for lengths such as radii.
            /// </summary>
            public float ToTexCoords(float v)
            {
                return v * (1f / _texelSize * (_resolution - 0f));
            }
        }

        /// <summary>
        /// One crater: a world-space centre, a world-space radius of at most 1, and a per-crater
        /// seed.
        /// </summary>
        private struct CraterData
        {
            public uint _seed;
            public Vector2 _position;
            public float _radius;

            public CraterData(Vector2 position, float radius, uint seed)
            {
                // The stored seed is one LCG step past the drawn value + 13, not the drawn value
                // itself.
                _seed = RandomUint(seed + 13);
                _position = position;
                _radius = radius;
            }
        }

        /// <summary>
        /// Grid of one-unit tiles covering the field plus its margin. The tiles and their craters
        /// are all created in the constructor, and Render then stamps them into the heightmap.
        /// </summary>
        private class TilePool
        {
            private Tile[] _tiles;
            private int _width;
            private int _height;
            private int _startX;
            private int _startZ;
            private int _seed;
            private Craterfield _parent;
            private List<CraterData> _data;

            public TilePool(int startX, int startZ, int width, int height, int seed, Craterfield parent, float minRadius)
            {
                _width = width;
                _height = height;
                _seed = seed;
                _startX = startX;
                _startZ = startZ;
                _tiles = new Tile[width * height];

                _parent = parent;
                // Order matters: GenerateCraters indexes every tile, so all tiles must exist
                // first.
                CreateTiles();
                GenerateCraters(minRadius);
            }

            private void CreateTiles()
            {
                for (int z = 0; z < _height; ++z)
                {
                    for (int x = 0; x < _width; ++x)
                    {
                        _tiles[z * _width + x] = new Tile(x + _startX, z + _startZ, x, z, _seed, this);
                    }
                }
            }

            private void GenerateCraters(float minRadius)
            {
                // Tile rows generate in parallel. Each tile owns its list and its Random, and its
                // draws depend only on its seed, so the result matches a serial run.
                System.Threading.Tasks.Parallel.For(0, _height, z =>
                {
                    for (int x = 0; x < _width; ++x)
                    {
                        _tiles[z * _width + x].GenerateCraters(minRadius);
                    }
                });
            }

            /// <summary>
            /// Draws each tile's gathered neighbour craters into that tile's own texel block,
            /// skipping the first row and the first and last columns. It reads the lists that
            /// Tile.GetNeighbors fills; without that call every tile draws nothing.
            /// </summary>
            public void RenderNeighboringCraters(FieldNoise fieldNoise)
            {
                for (int z = 1; z < _height; ++z)
                {
                    for (int x = 1; x < _width - 1; ++x)
                    {
                        _tiles[z * _width + x].RenderCraters(fieldNoise);
                    }
                }
            }

            /// <summary>
            /// Stamps every tile's craters once, with the clip box set to the whole heightmap.
            /// Because the list is sorted by radius, larger craters are drawn later and sample
            /// terrain already changed by smaller ones.
            /// </summary>
            public void Render(FieldNoise fieldNoise)
            {
                MakeCraterDataList();

                int minX = 0;
                int minZ = 0;
                int maxX = fieldNoise._resolution - 1;
                int maxZ = fieldNoise._resolution - 1;

                foreach (var data in _data)
                {
                    var p = fieldNoise.ToTexCoords(data._position);
                    // r is the radius in texels; the world radius is passed as texelRadius, which
                    // scales the warp distortion and becomes Bake's noise coefficient.
                    RenderCrater(fieldNoise, p.X, p.Y, fieldNoise.ToTexCoords(data._radius), data._radius, minX, minZ, maxX, maxZ, data._seed);
                }
            }

            private void RenderCrater(FieldNoise fieldNoise, float centerX, float centerZ, float r, float texelRadius, int minX, int minZ,
                int maxX, int maxZ, uint seed)
            {
                // Per-crater hash mixing the crater seed with the pool seed; further LCG steps
                // below draw the distortion factor and the four patch offsets.
                uint hash = RandomUint(seed + (uint)_seed);
                // Warp amplitude in texels: resolution / texelSize * 0.03 * √(world radius), times
                // a factor from 0.8 to about 1.2 taken from the low 12 bits of the hash (4095 *
                // 9.765625e-05 ≈ 0.4). Example: resolution 1024, texelSize 4 and radius 0.25 give
                // 256 * 0.03 * 0.5 = 3.84 texels before the factor.
                float maxDistortion = fieldNoise._resolution / fieldNoise._texelSize * 0.03f * (float)System.Math.Sqrt(texelRadius) * (0.8f + 9.765625e-05f * (hash & 4095u));
                // r / resolution equals world radius / fieldSize, so depth does not change with
                // heightmap resolution.
                float depth = 0.15f * (r / fieldNoise._resolution) * fieldNoise._parent._craterDepthCoeff;

                //steepness
                float steepness = 1f / r;
                // Reference height: the mean of five bilinear samples, the centre and four points
                // half a radius out diagonally. They are read before any texel of this crater is
                // written.
                float noise1 = GetHeightTexel(fieldNoise, centerX, centerZ);
                float noise2 = GetHeightTexel(fieldNoise, centerX - r * 0.5f, centerZ - r * 0.5f);
                float noise3 = GetHeightTexel(fieldNoise, centerX + r * 0.5f, centerZ - r * 0.5f);
                float noise4 = GetHeightTexel(fieldNoise, centerX - r * 0.5f, centerZ + r * 0.5f);
                float noise5 = GetHeightTexel(fieldNoise, centerX + r * 0.5f, centerZ + r * 0.5f);
                noise1 += noise2 + noise3 + noise4 + noise5;
                noise1 *= 0.2f;

                // Box of texels the warped disc can reach: radius plus the largest displacement.
                // For positive values the +1 starts at the first integer above the left edge.
                int startX = (int)(centerX - r - maxDistortion) + 1;
                int endX = (int)(centerX + r + maxDistortion);
                int startZ = (int)(centerZ - r - maxDistortion) + 1;
                int endZ = (int)(centerZ + r + maxDistortion);

                // Local terrain tilt: the average of the two X (or Z) differences over a span of
                // r, divided by r / 2, then damped below so the crater floor only partly follows
                // the slope.
                float localNoiseSlopeX = 0.5f * (noise3 - noise2 + noise5 - noise4) / (r * 0.5f);
                float localNoiseSlopeZ = 0.5f * (noise4 - noise2 + noise5 - noise3) / (r * 0.5f);

                localNoiseSlopeX *= 0.4f;
                localNoiseSlopeZ *= 0.45f;

                //clip
                startX = System.Math.Max(System.Math.Min(startX, maxX), minX);
                // Clamping keeps every index inside the clip box. A crater lying wholly outside
                // collapses to one edge row or column, whose texels are still tested against the
                // radius.
                endX = System.Math.Max(System.Math.Min(endX, maxX), minX);
                startZ = System.Math.Max(System.Math.Min(startZ, maxZ), minZ);
                endZ = System.Math.Max(System.Math.Min(endZ, maxZ), minZ);

                hash = RandomUint(hash);
                // Each patch offset is the low 16 bits of a fresh hash scaled to [0, 1)
                // (1.5258789e-05 ≈ 1/65536), times size / texelSize. Each crater therefore reads
                // the warp grid from its own shifted spot.
                int patchOffsetX1 = (int)((hash & 65535u) * 1.5258789e-05f * fieldNoise._size / fieldNoise._texelSize);
                hash = RandomUint(hash);
                int patchOffsetZ1 = (int)((hash & 65535u) * 1.5258789e-05f * fieldNoise._size / fieldNoise._texelSize);
                hash = RandomUint(hash);
                int patchOffsetX2 = (int)((hash & 65535u) * 1.5258789e-05f * fieldNoise._size / fieldNoise._texelSize);
                hash = RandomUint(hash);
                int patchOffsetZ2 = (int)((hash & 65535u) * 1.5258789e-05f * fieldNoise._size / fieldNoise._texelSize);

                System.Action<int> innerZ = zz =>
                {
                    for (int xx = startX; xx <= endX; ++xx)
                    {
                        // The & (_size − 1) wrap acts as a modulo only when _size is a power of
                        // two. The X and Z displacements are read from separate patch positions.
                        int nx1 = xx + patchOffsetX1 & (fieldNoise._size - 1);
                        int nz1 = zz + patchOffsetZ1 & (fieldNoise._size - 1);

                        int nx2 = xx + patchOffsetX2 & (fieldNoise._size - 1);
                        int nz2 = zz + patchOffsetZ2 & (fieldNoise._size - 1);

                        // The texel is displaced by the warp only to measure its distance, which
                        // roughens the outline; the write still goes to the undisplaced (xx, zz).
                        float cx = xx + fieldNoise._offsetX[fieldNoise._size * nz1 + nx1] * maxDistortion;
                        float cz = zz + fieldNoise._offsetZ[fieldNoise._size * nz2 + nx2] * maxDistortion;

                        float ox = cx - centerX;
                        float oz = cz - centerZ;

                        float distanceSq = ox * ox + oz * oz;

                        if (distanceSq < r * r)
                        {
                            float originalHeight = fieldNoise._heightmap[zz * fieldNoise._resolution + xx];

                            // Distance is normalised by r, so Bake sees 0 at the centre and 1 at
                            // the outer edge.
                            var distance = (float)System.Math.Sqrt(distanceSq) * steepness;
                            float height;
                            float localMask;

                            Bake(distance, out height, out localMask, out var noiseBaker, texelRadius);

                            height *= depth;

                            // noiseBaker becomes a floor height: Bake's value in [−1.1, −0.05]
                            // times depth, added to the reference height.
                            noiseBaker *= depth;
                            noiseBaker += noise1;

                            // A tilted plane through the reference height plus the bowl profile;
                            // RoundAntiAliased then softly lifts parts that sink below the floor.
                            // localMask fully replaces the inner half and fades the outer half
                            // into the original terrain.
                            var profile = noise1 + localNoiseSlopeX * ox + localNoiseSlopeZ * oz + height;
                            profile = RoundAntiAliased(profile, noiseBaker, fieldNoise._parent._craterDepthCoeff * 0.004f, 0.2f);

                            fieldNoise._heightmap[zz * fieldNoise._resolution + xx] = profile * localMask + (1f - localMask) * originalHeight;
                        }
                    }
                };

                // Small boxes run serially; the parallel path is used only when both spans are at
                // least 32. Rows are independent because the plane samples are read before the
                // loop and each texel reads and writes only itself.
                if ((endZ - startZ < 32) || (endX - startX < 32))
                {
                    for (int z = startZ; z <= endZ; ++z)
                    {
                        innerZ(z);
                    }
                }
                else
                {
                    Parallel.For(startZ, endZ + 1, z =>
                    {
                        innerZ(z);
                    });
                }
            }

            /// <summary>
            /// Concatenates copies of all tiles' lists and sorts them by radius, ascending.
            /// List.Sort is unstable, so craters of equal radius have no fixed order.
            /// </summary>
            private void MakeCraterDataList()
            {
                _data = new List<CraterData>();

                for (int z = 0; z < _height; ++z)
                {
                    for (int x = 0; x < _width; ++x)
                    {
                        _data.AddRange(_tiles[z * _width + x].GetData());
                    }
                }

                _data.Sort((x, y) => x._radius.CompareTo(y._radius));
            }


            /// <summary>
            /// One world-unit cell at integer world coordinates (_x, _z), with grid index (_gx,
            /// _gz) inside the pool.
            /// </summary>
            private class Tile
            {
                private int _x;
                private int _z;
                private int _gx;
                private int _gz;
                private uint _seed;
                private List<CraterData> _data;
                private List<CraterData> _dataNeighbors;
                private TilePool _parent;

                public Tile(int x, int z, int gx, int gz, int seed, TilePool parent)
                {
                    // The seed comes from the world cell plus the global seed, not from the grid
                    // index, so a cell gives the same craters whatever the pool's origin or size.
                    _seed = RandomUint(Hash(x, z)) + (uint) seed;
                    _x = x;
                    _z = z;
                    _gx = gx;
                    _gz = gz;
                    _parent = parent;
                    _data = new List<CraterData>();
                    _dataNeighbors = new List<CraterData>();
                }

                public void GenerateCraters(float minRadius)
                {
                    int steps = _parent._parent._density;

                    System.Random random = new System.Random((int)_seed);
                    const float lnMaxCraterRadius = 12;
                    var logMul = 1f / ((float)System.Math.Exp(lnMaxCraterRadius) - 1f);
                    for (int i = 0; i < steps; ++i)
                    {
                        float randomBaker = 0;
                        // Mean of five uniform draws: a bell-shaped value in [0, 1] centred on
                        // 0.5.
                        for (int j = 0; j < 5; ++j)
                        {
                            randomBaker += (float)random.NextDouble();
                        }
                        randomBaker *= 0.2f;
                        // (e^(12u) − 1) / (e^12 − 1) maps [0, 1] onto [0, 1] with most results
                        // tiny, so large craters are rare. Example: u = 0.5 gives about 402 /
                        // 162754 ≈ 0.0025, and u = 1 gives 1.
                        randomBaker = ((float)System.Math.Exp(randomBaker * lnMaxCraterRadius) - 1f) * logMul;

                        float x = (float)random.NextDouble();
                        float z = (float)random.NextDouble();
                        uint seed = (uint) random.Next();


                        // Position and seed are drawn before this test, so every iteration
                        // consumes the same numbers, and the kept craters do not shift when
                        // minRadius changes with resolution.
                        if (randomBaker < minRadius)
                            continue;

                        _data.Add(new CraterData(
                            new Vector2(_x + x, _z + z),
                            randomBaker,
                            seed
                            ));
                    }
                }

                /// <summary>
                /// Returns a copy, so the pool can merge and sort without reordering this tile's
                /// own list.
                /// </summary>
                public List<CraterData> GetData()
                {
                    return new List<CraterData>(_data);
                }

                /// <summary>
                /// Collects the 3×3 block of tiles around this one, itself included, sorted by
                /// radius. The grid index must be at least 1 from every edge to stay inside the
                /// array, and each call appends, so a second call duplicates entries.
                /// </summary>
                public void GetNeighbors()
                {
                    for (int x = _gx - 1; x <= _gx + 1; ++x)
                    {
                        for (int z = _gz - 1; z <= _gz + 1; ++z)
                        {
                            _dataNeighbors.AddRange(new List<CraterData>(_parent._tiles[z * _parent._width + x]._data));
                        }
                    }

                    _dataNeighbors.Sort((x, y) => x._radius.CompareTo(y._radius));
                }

                /// <summary>
                /// The clip box is this tile's own texel rectangle, from its corner's texel to one
                /// before the next corner's texel, clamped to the heightmap. A crater spanning
                /// several tiles is built from the pieces each tile draws.
                /// </summary>
                public void RenderCraters(FieldNoise fieldNoise)
                {
                    var t1 = fieldNoise.ToTexCoords(new Vector2(_x, _z));
                    var t2 = fieldNoise.ToTexCoords(new Vector2(_x + 1, _z + 1));

                    int minX = (int) t1.X;
                    int maxX = (int) t2.X - 1;
                    int minZ = (int) t1.Y;
                    int maxZ = (int) t2.Y - 1;

                    minX = System.Math.Max(minX, 0);
                    minZ = System.Math.Max(minZ, 0);
                    maxX = System.Math.Min(maxX, fieldNoise._resolution - 1);
                    maxZ = System.Math.Min(maxZ, fieldNoise._resolution - 1);
                    foreach (var data in _dataNeighbors)
                    {
                        var p = fieldNoise.ToTexCoords(data._position);

                        RenderCrater(fieldNoise, p.X, p.Y, fieldNoise.ToTexCoords(data._radius), data._radius, minX, minZ, maxX, maxZ, data._seed);
                    }
                }

                /// <summary>
                /// The warp lookups are multiplied by offsetMagnitude 0, so outlines are exact
                /// circles. Depth uses 0.1 instead of 0.15, slope damping is 0.5 on both axes, and
                /// no soft floor is applied.
                /// </summary>
                public void RenderCrater(FieldNoise fieldNoise, float centerX, float centerZ, float r, float texelRadius, int minX, int minZ,
                    int maxX, int maxZ, uint seed)
                {
                    float offsetMagnitude = 0f;
                    float depth = 0.1f * (r / fieldNoise._resolution) * fieldNoise._parent._craterDepthCoeff;

                    //steepness
                    float steepness = 1f / r;
                    float noise1 = GetHeightTexel(fieldNoise, centerX, centerZ);
                    float noise2 = GetHeightTexel(fieldNoise, centerX - r * 0.5f, centerZ - r * 0.5f);
                    float noise3 = GetHeightTexel(fieldNoise, centerX + r * 0.5f, centerZ - r * 0.5f);
                    float noise4 = GetHeightTexel(fieldNoise, centerX - r * 0.5f, centerZ + r * 0.5f);
                    float noise5 = GetHeightTexel(fieldNoise, centerX + r * 0.5f, centerZ + r * 0.5f);
                    noise1 += noise2 + noise3 + noise4 + noise5;
                    noise1 *= 0.2f;

                    int startX = (int)(centerX - r - offsetMagnitude) + 1;
                    int endX = (int)(centerX + r + offsetMagnitude);
                    int startZ = (int)(centerZ - r - offsetMagnitude) + 1;
                    int endZ = (int)(centerZ + r + offsetMagnitude);

                    float localNoiseSlopeX = 0.5f * (noise3 - noise2 + noise5 - noise4) / (r * 0.5f);
                    float localNoiseSlopeZ = 0.5f * (noise4 - noise2 + noise5 - noise3) / (r * 0.5f);

                    localNoiseSlopeX *= 0.5f;
                    localNoiseSlopeZ *= 0.5f;

                    //clip
                    startX = System.Math.Max(System.Math.Min(startX, maxX), minX);
                    endX = System.Math.Max(System.Math.Min(endX, maxX), minX);
                    startZ = System.Math.Max(System.Math.Min(startZ, maxZ), minZ);
                    endZ = System.Math.Max(System.Math.Min(endZ, maxZ), minZ);

                    seed = RandomUint(seed + 19);
                    // seed % (size − span) − startX makes xx + patchOffsetX run from seed % (size
                    // − span) up by span, which stays below _size; Z uses the next LCG value the
                    // same way.
                    int patchOffsetX = (int)((long)seed % (fieldNoise._size - (endX - startX)) - startX);
                    int patchOffsetZ = (int)((long)RandomUint(seed) % (fieldNoise._size - (endZ - startZ)) - startZ);

                    for (int zz = startZ; zz <= endZ; ++zz)
                    {
                        for (int xx = startX; xx <= endX; ++xx)
                        {
                            float cx = xx + fieldNoise._offsetX[fieldNoise._size * (zz + patchOffsetZ) + (xx + patchOffsetX)] * offsetMagnitude;
                            float cz = zz + fieldNoise._offsetZ[fieldNoise._size * (zz + patchOffsetZ) + (xx + patchOffsetX)] * offsetMagnitude;

                            float ox = cx - centerX;
                            float oz = cz - centerZ;

                            float distanceSq = ox * ox + oz * oz;

                            if (distanceSq < r * r)
                            {
                                float originalHeight = fieldNoise._heightmap[zz * fieldNoise._resolution + xx];

                                var distance = (float)System.Math.Sqrt(distanceSq) * steepness;
                                float height;
                                float localMask;

                                Bake(distance, out height, out localMask, out _, texelRadius);

                                height *= depth;

                                fieldNoise._heightmap[zz * fieldNoise._resolution + xx] = (noise1 + ox * localNoiseSlopeX + oz * localNoiseSlopeZ + height) * localMask + (1f - localMask) * originalHeight;
                            }
                        }
                    }
                }


            }
            /// <summary>
            /// Profile over normalised distance d: the inner half rises as a cubic from −1 at the
            /// centre to craterRim at d = 0.5 with full mask. The outer half falls as (2(1 − d))²,
            /// used both as the blend mask and, times craterRim, as the height, reaching 0 at d =
            /// 1. noiseCoeff lowers the rim: 0.4 / (1 + 3c).
            /// </summary>
            private static void Bake(float distance, out float height, out float mask, out float noise,
                float noiseCoeff = 0)
            {
                var halfCraterRadius = -1f;
                var craterRim = 0.4f;
                craterRim /= 1f + noiseCoeff * 3;

                if (distance > 1f)
                {
                    height = 0;
                    mask = 0;
                    noise = 0;
                    return;
                }

                if (distance < 0.5f)
                {
                    height = distance * distance * distance * 8f;
                    height = height * (craterRim - halfCraterRadius) + halfCraterRadius;

                    // Floor value −1.1 + 1.05 * (1 − (1 − c)³): −1.1 for c = 0, −0.05 for c = 1.
                    float tn = 1 - noiseCoeff;
                    tn = tn * tn * tn;
                    tn = 1 - tn;
                    noise = -1.1f + tn * (0.35f + 0.7f);

                    mask = 1f;
                    return;
                }

                height = 2f * (1f - distance);
                height = height * height;
                mask = height;
                height = height * craterRim;
                float t = 1 - noiseCoeff;
                t = t * t * t;
                t = 1 - t;
                noise = -1.1f + t * (0.35f + 0.7f);
            }

            /// <summary>
            /// Soft maximum of a toward b: values at or above b pass unchanged. Below b, a
            /// quadratic blend near b switches at m = 1 − eps to a line of slope eps, and both give
            /// the same value there. Example: mag 0.004, b = 0, a = −0.002 gives −0.00175, and a =
            /// −0.1 gives −0.02256. A negative mag mirrors it into a soft minimum.
            /// </summary>
            private static float RoundAntiAliased(float a, float b, float mag, float eps)
            {
                if (mag < 0)
                {
                    mag = -mag;
                    a = -a;
                    b = -b;
                    if (a < b)
                    {
                        var m = (b - a) / (mag * 2);
                        if (m > 1 - eps)
                        {
                            a = b - mag * (1 - eps * eps + 2 * eps * (m - 1 + eps));
                        }
                        else
                        {
                            m = 1 - m;
                            m *= m;
                            a = b + mag * (m - 1);
                        }
                    }

                    a = -a;
                    return a;
                }

                if (a < b)
                {
                    var m = (b - a) / (mag * 2);
                    if (m > 1 - eps)
                    {
                        a = b - mag * (1 - eps * eps + 2 * eps * (m - 1 + eps));
                    }
                    else
                    {
                        m = 1 - m;
                        m *= m;
                        a = b + mag * (m - 1);
                    }
                }
                return a;
            }

            /// <summary>
            /// Bilinear sample with texel centres at integer + 0.5 and neighbours clamped to the
            /// edge. Example: x = 10.75 reads texels 10 and 11 with weights 0.75 and 0.25.
            /// </summary>
            private static float GetHeightTexel(FieldNoise fieldNoise, float x, float z)
            {
                int size = fieldNoise._resolution;
                float[] heightmap = fieldNoise._heightmap;

                x = x - 0.5f;
                z = z - 0.5f;

                var left = (int)x;
                var bottom = (int)z;

                var right = left + 1;
                var top = bottom + 1;

                var tx = x - left;
                var tz = z - bottom;

                left = System.Math.Min(System.Math.Max(left, 0), size - 1);
                bottom = System.Math.Min(System.Math.Max(bottom, 0), size - 1);
                right = System.Math.Min(System.Math.Max(right, 0), size - 1);
                top = System.Math.Min(System.Math.Max(top, 0), size - 1);

                var upper = heightmap[size * bottom + left] * (1f - tx) + heightmap[size * bottom + right] * tx;
                var lower = heightmap[size * top + left] * (1f - tx) + heightmap[size * top + right] * tx;
                float average = upper * (1f - tz) + lower * tz;

                return average;
            }
        }


    }
}
