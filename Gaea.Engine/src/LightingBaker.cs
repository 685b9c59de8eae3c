/*
 * Renders lighting and ambient occlusion for maps through two cached AtmosphericLighting instances
 * held in shared static fields, and prepares contexts for converting between float maps and byte
 * buffers. ApplyOcclusion renders a color map with the sun renderer, which InitializeSunRender
 * rebuilds whenever the map's resolution differs, and returns a copy of its bounce map. RenderMap
 * keeps a separate ambient-only renderer, rebuilt per resolution, and returns an auto-levelled
 * copy of its occlusion cache. FillChannels and ExtractChannels fill a context with SIMD lane
 * counts and strides, then process every row in parallel.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;
using System;
using System.Numerics;
using System.Threading.Tasks;

/// <summary>
/// Lighting helper methods for maps
/// </summary>
internal static partial class LightingBaker
{

    /// <summary>
    /// Create a simple lighting and rendering setup for the given size
    /// </summary>
    static internal void InitializeSunRender(int size, float azimuth = -33f, float elevation = 25.0f)
    {
        Resolution resolution = GeneralExtensions.ToResolution(size);

        AtmosphericLighting renderMap = new AtmosphericLighting(resolution);
        renderMap.AoModel = LightingAmbientOcclusionModel.Gaea;
        renderMap.ShadowQuality = 54;
        renderMap.HybridAoOctaves = 2;
        renderMap.HybridAoQuality = 2;

        renderMap.AtmosphericEnabled = true;
        renderMap.SunAngularDiameter = 0f;

        renderMap.UseSmoothing = false;

        renderMap.DefaultColor = 12f;

        renderMap.UseShadows = true;
        renderMap.UseAmbientLighting = true;
        renderMap.UseAmbientOcclusion = true;

        renderMap.AmbientIntensity = 1f;
        renderMap.SunIntensity = 1f;

        // The field is assigned before the sky update, so the update below acts on the shared
        // renderer.
        sunRenderer = renderMap;

        // Zero is treated as unset and replaced by the default, so an angle of exactly 0 can't be
        // requested: an azimuth of 0 becomes -33, and an elevation of 0 becomes 25.
        if (azimuth == 0)
            azimuth = -33;
        if (elevation == 0)
            elevation = 25;

        sunRenderer.UpdateSkyModel(azimuth, elevation);

        ProjectSession.ClearThumbprintBuffers();
    }

    /// <summary>
    /// Render lighting for the given map and return the result
    /// </summary>
    static internal Map ApplyOcclusion(ref Map color, Map preview = null)
    {
        // A null map returns null with no rendering, and the cached renderer is left as it was.
        if (color == null)
            return null;

        // Sun angles are read from the viewport settings only when the renderer is rebuilt, so an
        // existing renderer at the same resolution keeps its earlier angles.
        if (sunRenderer == null || sunRenderer.OutputResolution != color.Resolution)
            InitializeSunRender(color.Resolution.X, ProjectSession.CurrentTerrainState.Viewport.Settings.SunAzimuth, ProjectSession.CurrentTerrainState.Viewport.Settings.SunAltitude);

        sunRenderer.Render(color, preview);

        // The bounce map belongs to the shared renderer that later calls render into, so a copy is
        // handed back instead.
        return sunRenderer.BounceMap.Copy();
    }

    /// <summary>
    /// Repeat each source byte across four slots of a buffer four times its size
    /// </summary>
    static internal byte[] QuadrupleBytes(ref byte[] source)
    {
        // Example: source {10, 20} gives {10, 10, 10, 10, 20, 20, 20, 20}; an empty source gives
        // an empty array.
        int size = source.Length;
        // The output is four times the source length and four slots per source byte are
        // written, so the writes fill the whole buffer.
        byte[] rgba = new byte[size * 4];
        // Write position into the output; at the start of each loop pass it equals 4 * i.
        int second = 0;
        for (int i = 0; i < size; i += 1)
        {
            byte value = source[i];
            rgba[second] = value;
            second += 1;
            rgba[second] = value;
            second += 1;
            rgba[second] = value;
            second += 1;
            rgba[second] = value;
            second += 1;
        }

        return rgba;
    }

    /// <summary>
    /// Compute a normalized ambient occlusion map for the given map
    /// </summary>
    static internal Map RenderMap(ref Map height)
    {
        // Built once per resolution with direct light and shadows off and its cache disabled, so
        // only ambient light and occlusion contribute.
        if (mapRenderer == null || mapRenderer.OutputResolution != height.Resolution)
        {
            AtmosphericLighting lighting = new AtmosphericLighting(height.Resolution);
            lighting.AtmosphericEnabled = true;
            lighting.ShadowQuality = 1;
            lighting.HybridAoOctaves = 1;
            lighting.HybridAoQuality = 3;
            lighting.SunAngularDiameter = 0.5f;
            lighting.UseDirectLighting = false;
            lighting.UseShadows = false;
            lighting.UseAmbientLighting = true;
            lighting.UseAmbientOcclusion = true;
            lighting.CacheEnabled = false;
            lighting.AoModel = LightingAmbientOcclusionModel.Gaea;
            mapRenderer = lighting;
        }

        // The sky is reset to fixed angles on every call, independent of the viewport's sun
        // settings.
        mapRenderer.UpdateSkyModel(-45f, 45f);
        return MapFlip.AutoLevels(mapRenderer.OcclusionCache.Copy());
    }

    static internal void FillChannels(Map map, PoolArray<byte> array)
    {
        #region Safety checks   
        // Only maps with four or more channels pass; anything less throws before any buffer is
        // touched.
        if (map.NumberOfChannels < 4)
            throw new Exception("Cannot write the given map as BGRA, channels are off");
        #endregion

        Vector<float> max = new Vector<float>(255f);
        // Vector<float>.Count depends on the machine's SIMD width; with 8 lanes, StrideOut is 24
        // and StrideIn is 32.
        int vCount = Vector<float>.Count;
        int width = vCount * 3;
        int ytimes = vCount * 4;

        ExpandContext context = new ExpandContext
        {
            Source = map,
            Target = array,
            Seed = max,
            VectorSize = vCount,
            StrideOut = width,
            StrideIn = ytimes
        };

        // ExpandRow is called once for each row index from 0 to Resolution.Y - 1, and rows may run
        // concurrently.
        Parallel.For(0, map.Resolution.Y, context.ExpandRow);
    }

    static internal void ExtractChannels(Map map, PoolArray<byte> array)
    {
        #region Safety checks   
        // Only maps with at most one channel pass; the threes and fours of lanes are applied the
        // other way round from FillChannels, with StrideIn = 3 lanes and StrideOut = 4 lanes.
        if (map.NumberOfChannels > 1)
            throw new Exception("Cannot write the given map as RGBA, channels are incoorect");
        #endregion

        Vector<float> max = new Vector<float>(255f);
        int vCount = Vector<float>.Count;
        int width = vCount * 3;
        int ytimes = vCount * 4;

        CollapseContext context = new CollapseContext
        {
            Source = map,
            Target = array,
            Seed = max,
            VectorSize = vCount,
            StrideIn = width,
            StrideOut = ytimes
        };

        // CollapseRow is called once for each row index, and rows may run concurrently.
        Parallel.For(0, map.Resolution.Y, context.CollapseRow);
    }

    private sealed partial class ExpandContext
    {
        /// <summary>
        /// Settings handed to ExpandRow for each row; Seed holds 255 in every lane.
        /// </summary>
        public Map Source;
        public PoolArray<byte> Target;
        public int VectorSize;
        public Vector<float> Seed;
        public int StrideOut;
        public int StrideIn;
    }

    private sealed partial class CollapseContext
    {
        /// <summary>
        /// Settings handed to CollapseRow for each row; Seed holds 255 in every lane.
        /// </summary>
        public Map Source;
        public PoolArray<byte> Target;
        public int VectorSize;
        public Vector<float> Seed;
        public int StrideIn;
        public int StrideOut;
    }

}
