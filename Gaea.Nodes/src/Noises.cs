/*
 * Wraps the core generators into node-level noise makers: Perlin, Gabor, Voronoi and multifractal
 * maps, an animated water-shine map, Voronoi-based cracks, layered drift patterns, and point
 * scatter for regular grids and seeded cells. Several methods feed one another: WaveShine ends in
 * Foam, Cracks stacks Voronoi layers and warps them, and the short Scatter overload forwards to
 * the full one with the unit rectangle. Randomness comes from XorShift64Star seeds or seed-offset
 * noise, so a given seed always reproduces the same output.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using Map = DalsaTec.Gaea.Engine.Map;
using System.Numerics;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

internal static partial class Noises
{
    internal static Map Perlin(int Resolution, float Scale = 0.5f, int Octaves = 10, float Gain = 0.5f, PerlinNoiseType Type = PerlinNoiseType.FBM, int Seed = 0, NoiseWarpType WarpType = NoiseWarpType.Complex, float Frequency = 0.05f, float Amplitude = 0.5f, int WarpOctaves = 10, float ScaleX = 1f, float ScaleY = 1f, float X = 0f, float Y = 0f)
    {
        bool autoLevel = false;
        // PerlinNoiseType.None stands for a substitute type taken from NumberTable, with the
        // result auto-levelled afterwards.
        if (Type == PerlinNoiseType.None)
        {
            Type = (PerlinNoiseType)NumberTable.Int(3);
            autoLevel = true;
        }
        Map map = Core.Generators.Noise(Resolution, Scale, Octaves, Gain, Type, Seed, WarpType, Frequency, Amplitude, WarpOctaves, ScaleX, ScaleY, new Vector2(X, Y), new Vector2(), new Vector2());
        return autoLevel ? MapOps.AutoLevel(map) : map;
    }

    internal static Map Gabor(Resolution resolution, float size, float Entropy, float anisotropy, float anisotropyDirection, int seed = 0, Map anisoMod = null)
    {
        // Only resolution.X is passed, so the noise is generated as a square; the optional
        // modulation map is flattened to a plain array or passed as null.
        return MapFactory.New(Core.Generators.GaborNoise(resolution.X, size, Entropy, anisotropy, anisotropyDirection, seed, (anisoMod != null) ? anisoMod.ToArray() : null));
    }

    internal static Map Voronoi(int Resolution, float Scale, VoronoiFunction Function = VoronoiFunction.Euclidean, VoronoiForm Form = VoronoiForm.P, float Gain = 0.5f, int Warp = 2, float WarpFrequency = 0.1f, float Amplitude = 0.3f, int WarpOctaves = 12, int Seed = 0, float X = 0f, float Y = 0f, float W = 1f, float Z = 1f, float Jitter = 0.45f)
    {
        return Core.Generators.Voronoi(Resolution, Scale, Function, Form, Warp, WarpFrequency, Amplitude, WarpOctaves, Seed, W, Z, Jitter, new Vector2(X, Y), new Vector2(), new Vector2());
    }

    internal static Map MultiFractal(Resolution resolution, MultifractalNoiseType NoiseType = MultifractalNoiseType.FBM, bool AutoOctaves = true, int Octaves = 10, float Size = 0.5f, float FeatureSize = 0.5f, float FractalGain = 0.5f, float EdgeSmoothing = 0.1f, int Seed = 0, VariationType VariationType = VariationType.SecondaryFractal, float Variation = 2f, float Smoothness = 0f, float VariationContrast = 0.3f, float Damping = 0.25f, float Bias = 0.5f, Perturb Perturb = Perturb.None, float RelativeWarpSize = 1f, float WarpStrength = 0.5f, int WarpComplexity = 3, float WarpRoughness = 0.4f, float WarpAttenuation = 0.5f, int WarpIterations = 3, float anisotropy = 0f, float relativeWarpAnisotropy = 1f, float rotation = 0f, Vector2 offset = default(Vector2), Vector2 topLeft = default(Vector2), Vector2 bottomRight = default(Vector2))
    {
        // When neither corner is given, the sampled region becomes the square from (0,0) to (1,1).
        if (topLeft == default(Vector2) && bottomRight == default(Vector2))
        {
            bottomRight = Vector2.One;
        }
        // Perturb is passed twice: as a flag that is true for any mode above None, and as an
        // integer mode; when the mode equals NumberTable.Int(3), WarpComplexity is passed in its
        // place.
        return Core.Generators.MultiFractal3(resolution, NoiseType, Octaves, Size, FeatureSize, FractalGain, EdgeSmoothing, VariationType, Variation, Smoothness, Bias, VariationContrast, Damping, Perturb > Perturb.None, (int)(((int)Perturb == NumberTable.Int(3)) ? ((Perturb)WarpComplexity) : Perturb), RelativeWarpSize, WarpStrength, WarpRoughness, WarpAttenuation, WarpIterations, Seed, anisotropy, relativeWarpAnisotropy, rotation, offset, topLeft, bottomRight);
    }

    internal static Map WaveShine(int resolution, int Frame = 0, int Octaves = 4, int Seed = 0, float AnimationSpeed = 1f, float Size = 0.1f, float Amplitude = 0.5f, float Direction = 0f, float Speed = 0.1f, float WindPatchIntensity = 0f, float WindPatchAnimationSpeed = 1f, float WindPatchSize = 30f, float Contrast = 2f, float Brightness = 1f, float SunAzimuth = 315f, float SunElevation = 30f)
    {
        int resolution2 = resolution;
        float[] waterSurface = new float[resolution * resolution];
        float[] noise = new float[resolution * resolution];
        // wavelength grows with both Size and resolution, so the waves keep the same relative size
        // at any resolution.
        float wavelength = NumberTable.Float(93) * Size * resolution;
        Core.SimplexNoise waveNoise = new Core.SimplexNoise(NumberTable.Int(33));
        waveNoise.SetDimension((Core.SimplexNoise.Dimension)NumberTable.Int(3));
        waveNoise.SetDrift(NumberTable.Float(5), NumberTable.Float(5), NumberTable.Float(120) * AnimationSpeed * wavelength);
        float amp = NumberTable.Float(2) * Amplitude * wavelength / resolution * Session.Terrain.Width / Session.Terrain.Height;
        float scale = NumberTable.Float(5) / wavelength;
        int vectorSize = Vector<float>.Count;
        int frame = Frame;
        int offsetScale = resolution / NumberTable.Int(29);
        float windX = MathF.Sin(Direction / NumberTable.Float(75) * NumberTable.Float(129)) * Speed;
        float windY = -MathF.Cos(Direction / NumberTable.Float(75) * NumberTable.Float(129)) * Speed;
        // The offsets move linearly with Frame, opposite the wind vector built from Direction and
        // Speed, which translates the surface over time.
        float offsetX = -(float)frame * (windX * offsetScale * wavelength * NumberTable.Float(82));
        float offsetY = -(float)frame * (windY * offsetScale * wavelength * NumberTable.Float(82));
        // Divides the amplitude by a factor that grows with Octaves, so adding octaves keeps the
        // summed surface in a comparable range.
        amp /= (MathF.Pow(NumberTable.Float(2), Octaves) - NumberTable.Float(5)) / NumberTable.Float(150);
        Core.SimplexNoise windNoise = new Core.SimplexNoise(NumberTable.Int(33));
        float[] windPatch = new float[resolution * resolution];
        float windPatchEffect = WindPatchIntensity;
        // Wind patches are computed only for a positive intensity; otherwise windPatch stays
        // unused and the octave loop skips the multiply.
        if (windPatchEffect > 0f)
        {
            windNoise.SetNoiseType(Core.SimplexNoise.NoiseKind.Simplex);
            windNoise.SetDimension((Core.SimplexNoise.Dimension)NumberTable.Int(2));
            windNoise.SetFractalType(Core.SimplexNoise.FractalKind.FBM);
            windNoise.SetGain(NumberTable.Float(5));
            windNoise.SetLacunarity(NumberTable.Float(76));
            windNoise.SetFrequency(scale / WindPatchSize);
            windNoise.SetSeed(Seed);
            windNoise.SetDrift(NumberTable.Float(5), NumberTable.Float(5), NumberTable.Float(97) * WindPatchAnimationSpeed * wavelength * WindPatchSize);
            float windPatchContrast = NumberTable.Float(5) + NumberTable.Float(1) * Contrast;
            Parallel.For(0, resolution, row =>
            {
                float[] patchRow = new float[resolution2];
                windNoise.FillRow(patchRow, 0, row, frame, resolution2, 1, 1, NumberTable.Float(5));
                int col = 0;
                // Copies in Vector<float>-sized chunks, so resolution must be a multiple of
                // Vector<float>.Count, or the final chunk would read past the row.
                while (col < resolution2)
                {
                    Vector<float> patchChunk = new Vector<float>(patchRow, col);
                    patchChunk.CopyTo(windPatch, row * resolution + col);
                    col += vectorSize;
                }
                for (int i = 0; i < resolution2; i++)
                {
                    float value = windPatch[row * resolution + i];
                    // tanh with a contrast factor pushes the patch noise toward its extremes
                    // before it is remapped by the intensity.
                    value = MathF.Tanh(value * windPatchContrast);
                    value = NumberTable.Float(5) - windPatchEffect + windPatchEffect * (value * NumberTable.Float(2) + NumberTable.Float(2));
                    windPatch[row * resolution + i] = value;
                }
            });
        }
        // Per-row (x, y, frame) coordinates are built once and reused for every octave; frequency,
        // seed and offsets are applied at fill time.
        Core.SimplexNoise.VectorSet[] rowCoordinates = new Core.SimplexNoise.VectorSet[resolution];
        Parallel.For(0, resolution, delegate (int y)
        {
            Vector3[] coordinates = new Vector3[resolution2];
            for (int x = 0; x < resolution2; x++)
            {
                coordinates[x] = new Vector3(x, y, frame);
            }
            rowCoordinates[y] = new Core.SimplexNoise.VectorSet(coordinates, resolution2, 1, 1, 0);
        });
        for (int octave = 0; octave < Octaves; octave++)
        {
            // Frequency and seed are set on the shared waveNoise before each parallel fill,
            // because the row workers only read its settings.
            waveNoise.SetFrequency(scale);
            waveNoise.SetSeed(octave + Seed);
            // Parallel.For returns only after every row is done, so the next pass sees a fully
            // filled noise buffer.
            Parallel.For(0, resolution, delegate (int row)
            {
                float[] noiseRow = new float[resolution2];
                waveNoise.FillVectors(noiseRow, rowCoordinates[row], offsetX, offsetY, 0f);
                int col = 0;
                while (col < resolution2)
                {
                    Vector<float> noiseChunk = new Vector<float>(noiseRow, col);
                    noiseChunk.CopyTo(noise, row * resolution + col);
                    col += vectorSize;
                }
            });
            Vector<float> half = new Vector<float>(NumberTable.Float(2));
            Parallel.For(0, resolution, delegate (int row)
            {
                int col = 0;
                while (col < resolution2)
                {
                    Vector<float> octaveValue = new Vector<float>(noise, row * resolution + col);
                    Vector<float> surface = new Vector<float>(waterSurface, row * resolution + col);
                    if (windPatchEffect > 0f)
                    {
                        Vector<float> patch = new Vector<float>(windPatch, row * resolution + col);
                        octaveValue *= patch;
                    }
                    // Each octave value is shifted, squared, scaled, offset by half and multiplied
                    // by amp, then added to the running surface at the same indices.
                    octaveValue += Vector<float>.One;
                    octaveValue *= octaveValue;
                    octaveValue *= NumberTable.Float(2);
                    octaveValue -= half;
                    octaveValue *= amp;
                    octaveValue += surface;
                    octaveValue.CopyTo(waterSurface, row * resolution + col);
                    col += vectorSize;
                }
            });
            amp = amp * NumberTable.Float(2);
            // Frequency doubles per octave, and amp and both offsets are rescaled to match, so
            // finer octaves drift in step with coarser ones.
            scale += scale;
            offsetX = offsetX * NumberTable.Float(2);
            offsetY = offsetY * NumberTable.Float(2);
        }
        float[] data = Noises.Foam(waterSurface, resolution, Brightness, SunAzimuth, SunElevation);
        return MapFactory.New(data);
    }

    internal static Map Cracks(Resolution resolution, int octaves, float scale, int seed, float scaleX, float scaleY, float jitter, float warpSize, float warpStrength, CrackStyle style, float depth)
    {
        // The map starts as all zeros, which Max leaves unchanged, so the first layer comes
        // through as is.
        Map map = new Map(resolution, 1);
        map.Clear(new float[1]);
        for (int i = 0; i < octaves; i++)
        {
            // Each octave gets its own seed (seed + i * NumberTable.Int(3)), so layers differ
            // while staying reproducible.
            Map layer = Noises.Voronoi(resolution.X, scale, VoronoiFunction.Euclidean, (VoronoiForm)NumberTable.Int(8), NumberTable.Float(2), 0, 0f, 0f, 0, seed + i * NumberTable.Int(3), 0f, 0f, scaleX, scaleY, jitter);
            // Warping needs both a positive size and a positive strength; otherwise the raw
            // Voronoi layer is used.
            if (warpSize > 0f && warpStrength > 0f)
            {
                layer = Warps.FractalWarp(layer, warpSize, warpStrength, true, 0f, WarpNoiseType.Gabor, NumberTable.Float(123), NumberTable.Int(13), NumberTable.Float(2), false, 1, IterativeWarpMode.Cascade, EdgeBehaviour.Clamp, seed + i, null, 0f, NumberTable.Float(88), NumberTable.Float(106));
            }
            map = Core.Combine.Max(map, layer);
        }
        // The lower clamp bound moves with depth, which is first limited to the range 0 to
        // NumberTable.Float(1), then divided by octaves, and normalizing stretches what is left to
        // the full range.
        map = MapOps.Normalize(MapOps.Clamp(map, NumberTable.Float(5) - NumberTable.Float(83) * (MathUtil.Clamp(depth, 0f, NumberTable.Float(1)) / octaves), NumberTable.Float(5)));
        // Style 0 raises the map to a power and runs it through CrackFilter, style 1 only raises
        // it to a power, and any other style returns the clamped, normalized map.
        if ((int)style == 0)
        {
            Map powered = MapTools.Power(map.Copy(), NumberTable.Float(2));
            // The map is disposed here because it is replaced by the filtered result, while powered
            // holds the powered copy that gets filtered.
            map.Dispose();
            map = MapFactory.New(new Core.CrackFilter().Apply(powered.ToArray(), resolution.X, resolution.X * NumberTable.Float(2), NumberTable.Float(2), true, false, true));
            map = MapOps.Normalize(map);
        }
        else if ((int)style == 1)
        {
            map = MapTools.Power(map.Copy(), NumberTable.Float(2));
        }
        return map;
    }

    public static Map DriftNoise(int resolution, int Passes, float Chaos, float ScaleLarge, float ScaleSmall, float TurbulenceLarge, float TurbulenceSmall, float WindDirectionLarge, float WindDirectionSmall, bool OverlapShapes = false, int Seed = 0)
    {
        // One generator serves every pass, so the random offsets depend on the pass order.
        XorShift64Star xorShift64Star = new XorShift64Star(Seed);
        // The base layer is a small-scale gradient that is warped, sheared and recurved; it is
        // returned as is when Passes is 1 or less.
        Map map = Gradients.LinearGradient(resolution, resolution / NumberTable.Float(1), resolution / NumberTable.Float(1), resolution * ScaleCurve.Small(ScaleSmall), WindDirectionSmall, OverlapShapes ? GradientEdgeBehaviour.Wrap : (GradientEdgeBehaviour)NumberTable.Int(3));
        map = Warps.FractalWarp(map, ScaleSmall, TurbulenceSmall * NumberTable.Float(154), true, 0f, WarpNoiseType.Simplex, NumberTable.Float(2), NumberTable.Int(13), NumberTable.Float(2), false, 1, IterativeWarpMode.Cascade, EdgeBehaviour.Wrap, Seed + 1, null, 0f, NumberTable.Float(88), NumberTable.Float(106));
        map = MapOps.Shear(map, 0f, NumberTable.Float(120));
        map = Profiles.Recurve(map, NumberTable.Float(5), OverlapShapes ? NumberTable.Int(3) : NumberTable.Int(11), false, false, NumberTable.Float(71));
        Map layers = null;
        if (Passes > 1)
        {
            for (int i = 0; i < Passes; i++)
            {
                // The first pass uses a fixed angle offset and no extra turbulence and draws no
                // random numbers, so random values start at the second pass.
                float angleOffset = ((i == 0) ? NumberTable.Float(5) : ((NumberTable.Float(2) + xorShift64Star.Next()) * Chaos));
                float turbulence = ((i == 0) ? 0f : ((NumberTable.Float(2) + xorShift64Star.Next()) * Chaos));
                Map layer = Gradients.LinearGradient(resolution, resolution / NumberTable.Float(1), resolution / NumberTable.Float(1), resolution * ScaleCurve.Large(ScaleLarge), WindDirectionLarge + angleOffset, OverlapShapes ? GradientEdgeBehaviour.Wrap : (GradientEdgeBehaviour)NumberTable.Int(3));
                layer = Warps.FractalWarp(layer, ScaleLarge + NumberTable.Float(107), turbulence + TurbulenceLarge * NumberTable.Float(1), true, 0f, WarpNoiseType.Simplex, NumberTable.Float(2), NumberTable.Int(13), NumberTable.Float(74), false, 1, IterativeWarpMode.Cascade, EdgeBehaviour.Wrap, Seed + NumberTable.Int(3) + i, null, 0f, NumberTable.Float(88), NumberTable.Float(106));
                layer = MapOps.Shear(layer, 0f, NumberTable.Float(120));
                // The first layer is copied rather than aliased, so later Add calls never build on
                // layer itself.
                layers = ((layers != null) ? Core.Combine.Add(layers, layer) : layer.Copy());
            }

            // The summed large-scale layers are recurved once, then the small-scale base is added
            // on top.
            layers = Profiles.Recurve(layers, NumberTable.Float(5), NumberTable.Int(2), false, true, NumberTable.Float(93));
            layers = Core.Combine.Add(layers, map);
        }
        else
        {
            layers = map;
        }

        return layers;
    }

    internal static List<ScatterInstance> Scatter(int density, float scale, Vector2 offset = default(Vector2), int seed = 0, Vector2 maxObjectSizePossible = default(Vector2))
    {
        // A zero size is read as "not given" and replaced with one unit on each axis.
        if (maxObjectSizePossible == default(Vector2))
        {
            maxObjectSizePossible = Vector2.One;
        }
        return Noises.Scatter(density, scale, offset, seed, maxObjectSizePossible, Vector2.Zero, Vector2.One);
    }

    internal static List<ScatterInstance> Grid(int density, float jitter, int seed)
    {
        List<ScatterInstance> list = new List<ScatterInstance>();
        // cellsPerSide is the ceiling of sqrt(density), so the count is rounded up to a full
        // square: density 10 gives 4 per side and 16 instances; density 0 gives none.
        int cellsPerSide = (int)Math.Ceiling(Math.Sqrt(density));
        XorShift64Star xorShift64Star = new XorShift64Star(seed);
        jitter *= NumberTable.Float(1);
        for (int i = 0; i < cellsPerSide; i++)
        {
            for (int j = 0; j < cellsPerSide; j++)
            {
                // Each cell draws x jitter, y jitter and then a hash, in that order, from the
                // shared generator; positions are cell centers plus jitter, divided by
                // cellsPerSide.
                ScatterInstance item = new ScatterInstance
                {
                    Position = new Vector2((j + NumberTable.Float(5) + (xorShift64Star.Next() - NumberTable.Float(5)) * jitter) / cellsPerSide, (i + NumberTable.Float(5) + (xorShift64Star.Next() - NumberTable.Float(5)) * jitter) / cellsPerSide),
                    Hash = xorShift64Star.NextInt(),
                    ScaleMultipler = new Vector2(NumberTable.Float(5), NumberTable.Float(5))
                };
                list.Add(item);
            }
        }

        return list;
    }

    internal static List<ScatterInstance> Scatter(int density, float scale, Vector2 offset, int seed, Vector2 maxObjectSizePossible, Vector2 topLeft, Vector2 bottomRight)
    {
        // The view rectangle is scaled about a fixed centre by 1/scale, then shifted by offset,
        // giving the area in cell units that is visible.
        Vector2 centre = new Vector2(NumberTable.Float(2));
        topLeft -= centre;
        bottomRight -= centre;
        topLeft /= scale;
        bottomRight /= scale;
        topLeft += centre;
        bottomRight += centre;
        topLeft += offset;
        bottomRight += offset;
        int minX = (int)topLeft.X;
        int minY = (int)topLeft.Y;
        int maxX = (int)(bottomRight.X - NumberTable.Float(155));
        int maxY = (int)(bottomRight.Y - NumberTable.Float(155));
        List<ScatterInstance> list = new List<ScatterInstance>(density * ((maxY + 1 - minY) * (maxY + 1 - minY)));
        // The loops run one cell beyond the visible range on every side, so objects from
        // neighbouring cells that reach into the view are still considered.
        for (int i = minY - 1; i <= maxY + 1; i++)
        {
            for (int j = minX - 1; j <= maxX + 1; j++)
            {
                // Each cell's generator is seeded from a hash of its coordinates and seed, so a
                // cell yields the same points however the view is panned or zoomed.
                uint hash = Hashing.HashFunctions.Hash(j, i, seed);
                XorShift64Star xorShift64Star = new XorShift64Star((int)hash);
                for (int k = 0; k < density; k++)
                {
                    // A point lies inside its cell, then is mapped to view-relative coordinates by
                    // subtracting topLeft and dividing by the view size.
                    Vector2 position = new Vector2(xorShift64Star.Next() + j, xorShift64Star.Next() + i);
                    position -= topLeft;
                    position /= bottomRight - topLeft;
                    position -= centre;
                    position += centre;
                    ScatterInstance item = new ScatterInstance
                    {
                        Position = position,
                        Hash = xorShift64Star.NextInt(),
                        ScaleMultipler = new Vector2(scale) / (bottomRight - topLeft)
                    };
                    // Points are kept only within maxObjectSizePossible outside the view on each
                    // axis, so objects near the edge still overlap it.
                    if (position.X > -maxObjectSizePossible.X && position.X < NumberTable.Float(5) + maxObjectSizePossible.X && position.Y > -maxObjectSizePossible.Y && position.Y < NumberTable.Float(5) + maxObjectSizePossible.Y)
                    {
                        list.Add(item);
                    }
                }
            }
        }

        return list;
    }

    /// <summary>
    /// One scattered object: its view-relative position, a per-object random hash, and a per-axis
    /// size factor.
    /// </summary>
    internal struct ScatterInstance
    {
        public Vector2 Position;
        public int Hash;
        public Vector2 ScaleMultipler;
    }
}
