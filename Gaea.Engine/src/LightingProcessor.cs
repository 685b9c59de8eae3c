/*
 * LightingProcessor keeps two LightingSolver instances and rebuilds each only when it is missing
 * or the map's resolution changes. Occlusion is the full shadowed solver that ApplyOcclusion uses
 * to light a map and return its colour map, with the sun taken from the viewport settings.
 * OcclusionCache is a lighter ambient-only solver, and ComputeOcclusionMap turns its ambient
 * occlusion into a levelled greyscale map. The remaining helpers apply the sRGB transfer curve, to
 * vectors or to single values, and write map data into byte buffers or widen grey bytes into RGB
 * triples.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Renderers.Lighting;
using EngineSession = global::ProjectSession;

internal static class LightingProcessor
{
    /// <summary>
    /// This solver is shared by BuildOcclusion and ApplyOcclusion.
    /// </summary>
    internal static LightingSolver? Occlusion;

    internal static LightingSolver? OcclusionCache;

    internal static Guid EmptyGuid = Guid.Empty;

    internal static Map? CachedMap = null;

    /// <summary>
    /// A zero azimuth or altitude is replaced with the default, because the viewport passes its
    /// stored settings straight in; an exact 0° sun therefore cannot be requested.
    /// </summary>
    internal static void BuildOcclusion(int resolution, float sunAzimuth = -33f, float sunAltitude = 25f)
    {
        Occlusion = new LightingSolver(GeneralExtensions.ToResolution(resolution))
        {
            AOModel = LightingAmbientOcclusionModel.EncodeAmbientOcclusionInVertices,
            ShadowQuality = 8,
            HybridAoOctaves = 4,
            HybridAoQuality = 4,
            UseSpectralSun = true,
            SunAngularDiameter = 0f,
            EnableTonemap = false,
            DefaultColor = 0.8333333f,
            UseShadows = true,
            UseAmbientLighting = true,
            UseAmbientOcclusion = true,
            AmbientIntensity = 1f,
            SunIntensity = 1f
        };
        if (sunAzimuth == 0f)
        {
            sunAzimuth = -33f;
        }
        if (sunAltitude == 0f)
        {
            sunAltitude = 25f;
        }
        Occlusion.UpdateSunState(sunAzimuth, sunAltitude);
        EngineSession.ClearThumbprintBuffers();
    }
    /// <summary>
    /// Only map's resolution is read here. The sun is fixed at 45° azimuth and 80° altitude. The
    /// occlusion map is gamma-adjusted by 0.65 and then auto-levelled.
    /// </summary>
    internal static Map ComputeOcclusionMap(ref Map map)
    {
        if (OcclusionCache == null || OcclusionCache.Resolution != map.Resolution)
        {
            OcclusionCache = new LightingSolver(map.Resolution)
            {
                UseSpectralSun = true,
                ShadowQuality = 1,
                HybridAoOctaves = 1,
                HybridAoQuality = 2,
                SunAngularDiameter = 0.3f,
                UseDirectLighting = false,
                UseShadows = false,
                UseAmbientLighting = true,
                UseAmbientOcclusion = true,
                UseCachedResults = false,
                AOModel = LightingAmbientOcclusionModel.EncodeAmbientOcclusionInVertices
            };
        }
        OcclusionCache.UpdateSunState(45f, 80f);
        return MapFlip.AutoLevels(MapFlip.Gamma(OcclusionCache.ambientOcclusionMap.Copy(), 0.65f));
    }

    /// <summary>
    /// Each grey byte becomes three equal RGB bytes, so [10, 20] gives [10, 10, 10, 20, 20, 20].
    /// The input array is not modified.
    /// </summary>
    internal static byte[] ExpandToRgb(ref byte[] data)
    {
        int size = data.Length;
        byte[] data2 = new byte[size * 3];
        int state = 0;
        for (int i = 0; i < size; i += 1)
        {
            var item = data[i];
            data2[state] = item;
            state += 1;
            data2[state] = item;
            state += 1;
            data2[state] = item;
            state += 1;
        }
        return data2;
    }

    /// <summary>
    /// A null map returns null. The solver is rebuilt with the viewport sun whenever the resolution
    /// differs from the last build.
    /// </summary>
    internal static Map? ApplyOcclusion(ref Map map, Map? emissive = null)
    {
        if (map == null) return null;
        if (Occlusion == null || Occlusion.Resolution != map.Resolution)
        {
            BuildOcclusion(map.Resolution.X, EngineSession.CurrentTerrainState.Viewport.Settings.SunAzimuth, EngineSession.CurrentTerrainState.Viewport.Settings.SunAltitude);
        }

        Occlusion.RenderCachedLighting(map, emissive);
        return Occlusion.ColorMap.Copy();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<float> ExtendedIntensity(Vector<float> intensity)
    {
        intensity = Vector.Clamp(intensity, Vector<float>.Zero, Vector<float>.One);
        var min = new Vector<float>(0.0031308f);
        Vector<float> b = MathV.Exp2(MathV.Log2(Vector.Max(intensity, min)) * (1.0f / 2.4f)) * 1.055f - new Vector<float>(0.055f);
        Vector<float> l = intensity * 12.92f;
        return Vector.ConditionalSelect(Vector.LessThanOrEqual(intensity, min), l, b);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte SrgbLinearToKoo(float value)
    {
        value = Math.Clamp(value, 0f, 1f);
        value = value <= 0.0031308f ? value * 12.92f : 1.055f * MathF.Pow(value, 1.0f / 2.4f) - 0.055f;
        return (byte)((value * 255f) + 0.5f);
    }

    /// <summary>
    /// Rows begin at row·(width + 1), so each row has one extra slot. Encoded values are scaled by
    /// 0.5 and stored as floats through the byte reference.
    /// </summary>
    internal static void EncodeMapToBytes(Map map, PoolArray<byte> destination)
    {
        if (map.NumberOfChannels < 3)
            throw new Exception("NumberOfChannels cannot be less than four channels.");
        int simdLength = Vector<float>.Count;
        int numBytesPerIteration = simdLength * 4;
        int width = map.Resolution.X;
        var intensity = new Vector<float>(0.5f);
        Parallel.For(0, map.Resolution.Y, row =>
        {
            int index = row * (width + 1);
            for (int x = numBytesPerIteration; x < width * 4 + 4; x += numBytesPerIteration)
            {
                var lightingVector = new Vector<float>(map.Data, index);
                lightingVector = ExtendedIntensity(lightingVector);
                (lightingVector * intensity).StoreUnsafe(ref Unsafe.As<byte, float>(ref Unsafe.Add(ref destination.Data[0], index)));
                index += simdLength;
            }
        });
    }

    /// <summary>
    /// This accepts only single-channel maps. Values are sRGB-encoded, clamped to 0–1, scaled to
    /// 0–255 and stored as floats. The store offset adds row, so output rows are one element wider
    /// than input rows.
    /// </summary>
    internal static void DecodeMapFromBytes(Map map, PoolArray<byte> destination)
    {
        if (map.NumberOfChannels > 1)
            throw new Exception("This method is only for untextured meshes, and thus implicit data.");
        var multiplier = new Vector<float>(255f);
        int simdLength = Vector<float>.Count;
        int bytesPerSimdLoad = simdLength * 2;
        int bytesPerSimdStore = simdLength * 3;
        Parallel.For(0, map.Resolution.Y, row =>
        {
            int width = map.Resolution.X;
            var min = new Vector<float>(0.0031308f);
            for (int x = 0; x < width; x += bytesPerSimdStore)
            {
                int loadOffset = row * width + x;
                int storeOffset = loadOffset + row;
                var lightingVector = new Vector<float>(map.Data, loadOffset);
                lightingVector = Vector.Clamp(lightingVector, Vector<float>.Zero, Vector<float>.One);
                var woot = Vector.GreaterThan(lightingVector, min);
                var exp = Vector.Clamp(MathV.Exp2(MathV.Log2(lightingVector) / 2.4f) * 1.055f - new Vector<float>(0.055f), Vector<float>.Zero, Vector<float>.One);
                var l = Vector.Clamp(lightingVector * 12.92f, Vector<float>.Zero, Vector<float>.One);
                var kk = Vector.Min(Vector.Max(Vector.ConditionalSelect(woot, exp, l), Vector<float>.Zero), Vector<float>.One);
                ref var myPtr = ref destination.Data[storeOffset];
                (kk * multiplier).StoreUnsafe(ref Unsafe.As<byte, float>(ref myPtr));
            }
        });
    }
}
