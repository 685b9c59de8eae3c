using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using DalsaTec.Gaea.Engine;
using Serilog;
using Processing = DalsaTec.Gaea.Engine.Processing;

/// <summary>
/// Computes terrain lighting from a height map and an optional color map.
/// </summary>
internal class AtmosphericLighting
{
    /// <summary>
    /// Name of the native library holding the lighting kernels.
    /// </summary>
    private const string NativeLibraryName = "Gaea.Native.dll";

    /// <summary>
    /// The direct light map.
    /// </summary>
    public Map DirectLightMap;

    /// <summary>
    /// The bounce light map.
    /// </summary>
    public Map BounceMap;

    /// <summary>
    /// The shadow map.
    /// </summary>
    public Map ShadowMap;

    /// <summary>
    /// Ambient color applied when the atmospheric model is switched on.
    /// </summary>
    private Vector3 atmosphericAmbientColor;

    /// <summary>
    /// The cached ambient occlusion map.
    /// </summary>
    public Map OcclusionCache;

    /// <summary>
    /// The ambient occlusion model.
    /// </summary>
    public Processing.LightingAmbientOcclusionModel AmbientOcclusionModel;

    /// <summary>
    /// Whether the atmospheric model is enabled.
    /// </summary>
    private bool atmosphericEnabled = ResourceArrays.GetInt32(0) != 0;

    /// <summary>
    /// Scattering coefficients per color channel.
    /// </summary>
    private Vector3 scatteringCoefficients;

    /// <summary>
    /// The light scale.
    /// </summary>
    private float lightScale;

    /// <summary>
    /// The accumulated light.
    /// </summary>
    private Processing.Fixed accumulatedLight;

    /// <summary>
    /// The height map being rendered.
    /// </summary>
    private Map heightMap;

    /// <summary>
    /// The horizontal step.
    /// </summary>
    private float stepX;

    /// <summary>
    /// The vertical step.
    /// </summary>
    private float stepY;

    /// <summary>
    /// The height step.
    /// </summary>
    private float stepZ;

    /// <summary>
    /// The sample indices.
    /// </summary>
    private Map<int> sampleIndices;

    /// <summary>
    /// The light accumulator.
    /// </summary>
    private AtomicAccumulator accumulator;

    /// <summary>
    /// The sample count.
    /// </summary>
    private int sampleCount;

    /// <summary>
    /// The light buffer.
    /// </summary>
    private Map lightBuffer;

    /// <summary>
    /// The sun azimuth.
    /// </summary>
    private float sunAzimuth;

    /// <summary>
    /// The sun elevation.
    /// </summary>
    private float sunElevation = ResourceArrays.GetSingle(10);

    /// <summary>
    /// Sun color computed by the atmospheric model.
    /// </summary>
    private Vector3 atmosphericSunColor;

    /// <summary>
    /// The normalized direction towards the sun.
    /// </summary>
    public Vector3 SunDirection;

    /// <summary>
    /// The cached factor.
    /// </summary>
    private float cachedFactor;

    /// <summary>
    /// The synchronization lock.
    /// </summary>
    private readonly Lock syncRoot = new();

    /// <summary>
    /// The sky brightness.
    /// </summary>
    private float skyBrightness = ResourceArrays.GetSingle(1);

    /// <summary>
    /// Whether caching is enabled.
    /// </summary>
    private bool cacheEnabled;

    /// <summary>
    /// The air density.
    /// </summary>
    private float airDensity = ResourceArrays.GetSingle(136);

    /// <summary>
    /// The blend factor.
    /// </summary>
    private float blendFactor = ResourceArrays.GetSingle(15);

    /// <summary>
    /// Whether direct lighting is used.
    /// </summary>
    private bool useDirectLighting = ResourceArrays.GetInt32(0) != 0;

    /// <summary>
    /// Whether ambient lighting is used.
    /// </summary>
    private bool useAmbientLighting = ResourceArrays.GetInt32(0) != 0;

    /// <summary>
    /// Whether shadows are used.
    /// </summary>
    private bool useShadows = ResourceArrays.GetInt32(0) != 0;

    /// <summary>
    /// Whether ambient occlusion is used.
    /// </summary>
    private bool useAmbientOcclusion = ResourceArrays.GetInt32(0) != 0;

    /// <summary>
    /// Whether global illumination is used.
    /// </summary>
    private bool useGi;

    /// <summary>
    /// The default color.
    /// </summary>
    private float defaultColor = ResourceArrays.GetSingle(2);

    /// <summary>
    /// The output resolution.
    /// </summary>
    private Resolution outputResolution;

    /// <summary>
    /// The shadow quality.
    /// </summary>
    private int shadowQuality = ResourceArrays.GetInt32(20);

    /// <summary>
    /// The sun angular diameter.
    /// </summary>
    private float sunAngularDiameter = ResourceArrays.GetSingle(2);

    /// <summary>
    /// The scatter density.
    /// </summary>
    private float scatterDensity = ResourceArrays.GetSingle(137);

    /// <summary>
    /// The fallback ambient color.
    /// </summary>
    private Vector3 fallbackAmbientColor = new Vector3(ResourceArrays.GetSingle(2), ResourceArrays.GetSingle(69), ResourceArrays.GetSingle(1));

    /// <summary>
    /// The fallback sun color.
    /// </summary>
    private Vector3 fallbackSunColor = new Vector3(ResourceArrays.GetSingle(1), ResourceArrays.GetSingle(12), ResourceArrays.GetSingle(61));

    /// <summary>
    /// The ambient color.
    /// </summary>
    private Vector3 ambientColor;

    /// <summary>
    /// The sun color.
    /// </summary>
    private Vector3 sunColor;

    /// <summary>
    /// The shadow bias.
    /// </summary>
    private float shadowBias = ResourceArrays.GetSingle(135);

    /// <summary>
    /// The exposure.
    /// </summary>
    private float exposure = ResourceArrays.GetSingle(1);

    /// <summary>
    /// Whether smoothing is used.
    /// </summary>
    private bool useSmoothing = ResourceArrays.GetInt32(0) != 0;

    /// <summary>
    /// The sun intensity.
    /// </summary>
    private float sunIntensity = ResourceArrays.GetSingle(1);

    /// <summary>
    /// The ambient intensity.
    /// </summary>
    private float ambientIntensity = ResourceArrays.GetSingle(1);

    /// <summary>
    /// The global illumination intensity.
    /// </summary>
    private float giIntensity = ResourceArrays.GetSingle(1);

    /// <summary>
    /// The hybrid ambient occlusion quality.
    /// </summary>
    private int hybridAoQuality = ResourceArrays.GetInt32(4);

    /// <summary>
    /// The hybrid ambient occlusion octaves.
    /// </summary>
    private int hybridAoOctaves = ResourceArrays.GetInt32(2);

    /// <summary>
    /// The raytraced ambient occlusion quality.
    /// </summary>
    private int raytracedAoQuality = ResourceArrays.GetInt32(2);

    /// <summary>
    /// The shadow falloff.
    /// </summary>
    private float shadowFalloff = ResourceArrays.GetSingle(1);

    /// <summary>
    /// The ambient falloff.
    /// </summary>
    private float ambientFalloff;

    /// <summary>
    /// The global illumination resolution.
    /// </summary>
    private int giResolution = ResourceArrays.GetInt32(24);

    /// <summary>
    /// The global illumination ray quality.
    /// </summary>
    private int giRayQuality = ResourceArrays.GetInt32(30);

    /// <summary>
    /// The wavelength weights.
    /// </summary>
    private Vector3 wavelengthWeights = new Vector3(ResourceArrays.GetSingle(138), ResourceArrays.GetSingle(139), ResourceArrays.GetSingle(140));

    /// <summary>
    /// The altitude.
    /// </summary>
    private float altitude = ResourceArrays.GetSingle(141);

    /// <summary>
    /// Native sun light integral kernel.
    /// </summary>
    /// <param name="parameters">The lighting parameters.</param>
    /// <param name="heights">The height data.</param>
    /// <param name="result">The result data.</param>
    /// <param name="bridge">The interop bridge.</param>
    [DllImport(NativeLibraryName, EntryPoint = "SunLightIntegralIspc", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SunLightIntegralIspc([In] DalsaTec.Gaea.Engine.SyclFunctions.NativeLighting.Parameters parameters, [In] float[] heights, [Out] float[] result, InteropBridge bridge);

    /// <summary>
    /// Native shading kernel.
    /// </summary>
    /// <param name="parameters">The lighting parameters.</param>
    /// <param name="heights">The height data.</param>
    /// <param name="directLight">The direct light data.</param>
    /// <param name="shadows">The shadow data.</param>
    /// <param name="occlusion">The ambient occlusion data.</param>
    /// <param name="bounceR">The red bounce channel.</param>
    /// <param name="bounceG">The green bounce channel.</param>
    /// <param name="bounceB">The blue bounce channel.</param>
    /// <param name="colorR">The red color channel.</param>
    /// <param name="colorG">The green color channel.</param>
    /// <param name="colorB">The blue color channel.</param>
    /// <param name="bridge">The interop bridge.</param>
    /// <returns>The native result code.</returns>
    [DllImport(NativeLibraryName, EntryPoint = "ShadeIspc", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ShadeIspc([In] DalsaTec.Gaea.Engine.SyclFunctions.NativeLightingX.Parameters parameters, [In] float[] heights, [Out] float[] directLight, [Out] float[] shadows, [In, Out] float[] occlusion, [In] float[] bounceR, [In] float[] bounceG, [In] float[] bounceB, [In] float[] colorR, [In] float[] colorG, [In] float[] colorB, InteropBridge bridge);

    /// <summary>
    /// Initializes a new instance of the <see cref="AtmosphericLighting"/> class.
    /// </summary>
    /// <param name="resolution">The <see cref="Resolution"/> to use for internal map buffers.</param>
    public AtmosphericLighting(Resolution resolution)
    {
        using Lock.Scope scope = syncRoot.EnterScope();
        // The constructor holds syncRoot while UpdateSkyModel enters it again.
        // System.Threading.Lock lets the owning thread re-enter, so this nesting does not
        // deadlock.
        accumulator = new AtomicAccumulator();
        // OutputResolution has only a private setter and is set only here. Every lazily created
        // map (bounce, shadow, direct light, occlusion cache) is therefore sized to this
        // resolution for the object's whole life.
        OutputResolution = resolution;
        // Seeds SunDirection, SunColor and AmbientColor from the field initialisers. A Render
        // called before any explicit sky update then passes defined colors and a defined direction
        // to the kernels.
        UpdateSkyModel(sunAzimuth, sunElevation);
    }

    /// <summary>
    /// Gets or sets the sky brightness.
    /// </summary>
    /// <value>The sky brightness.</value>
    public float SkyBrightness
    {
        get
        {
            return skyBrightness;
        }
        set
        {
            skyBrightness = value;
        }
    }

    /// <summary>
    /// Gets or sets whether caching is enabled.
    /// </summary>
    /// <value><c>true</c> if caching is enabled; otherwise, <c>false</c>.</value>
    public bool CacheEnabled
    {
        get
        {
            return cacheEnabled;
        }
        set
        {
            cacheEnabled = value;
        }
    }

    /// <summary>
    /// Gets or sets the air density.
    /// </summary>
    /// <value>The air density.</value>
    public float AirDensity
    {
        get
        {
            return airDensity;
        }
        set
        {
            airDensity = value;
        }
    }

    /// <summary>
    /// Gets or sets the blend factor.
    /// </summary>
    /// <value>The blend factor.</value>
    public float BlendFactor
    {
        get
        {
            return blendFactor;
        }
        set
        {
            blendFactor = value;
        }
    }

    /// <summary>
    /// Lights up the area which is in sunlight right now.
    /// </summary>
    /// <value><c>true</c> if direct lighting is used; otherwise, <c>false</c>.</value>
    public bool UseDirectLighting
    {
        get
        {
            return useDirectLighting;
        }
        set
        {
            useDirectLighting = value;
        }
    }

    /// <summary>
    /// Gets or sets whether ambient lighting is used.
    /// </summary>
    /// <value><c>true</c> if ambient lighting is used; otherwise, <c>false</c>.</value>
    public bool UseAmbientLighting
    {
        get
        {
            return useAmbientLighting;
        }
        set
        {
            useAmbientLighting = value;
        }
    }

    /// <summary>
    /// Gets or sets whether shadows are cast.
    /// </summary>
    /// <value><c>true</c> if shadows are used; otherwise, <c>false</c>.</value>
    public bool UseShadows
    {
        get
        {
            return useShadows;
        }
        set
        {
            useShadows = value;
        }
    }

    /// <summary>
    /// Gets or sets whether ambient occlusion is used.
    /// </summary>
    /// <value><c>true</c> if ambient occlusion is used; otherwise, <c>false</c>.</value>
    public bool UseAmbientOcclusion
    {
        get
        {
            return useAmbientOcclusion;
        }
        set
        {
            useAmbientOcclusion = value;
        }
    }

    /// <summary>
    /// Enables GI solution.
    /// </summary>
    /// <value><c>true</c> if global illumination is used; otherwise, <c>false</c>.</value>
    public bool UseGi
    {
        get
        {
            return useGi;
        }
        set
        {
            useGi = value;
        }
    }

    /// <summary>
    /// If enabled, sun and ambient colors come from the atmospheric model instead of the fallback colors.
    /// </summary>
    /// <value><c>true</c> if the atmospheric model is enabled; otherwise, <c>false</c>.</value>
    public bool AtmosphericEnabled
    {
        get
        {
            return atmosphericEnabled;
        }
        set
        {
            atmosphericEnabled = value;
            // No sky model is recomputed here. The atmospheric branch reuses whatever
            // atmosphericSunColor and atmosphericAmbientColor the last UpdateSkyModel call stored.
            if (atmosphericEnabled)
            {
                SunColor = atmosphericSunColor;
                AmbientColor = atmosphericAmbientColor;
            }
            else
            {
                SunColor = FallbackSunColor;
                // This fallback ambient is scaled by a different factor than the one
                // UpdateSkyModel applies. Toggling this property and calling UpdateSkyModel can
                // therefore leave different ambient brightness for the same settings.
                AmbientColor = FallbackAmbientColor * ResourceArrays.GetSingle(61);
            }
        }
    }

    /// <summary>
    /// Gets or sets the default color.
    /// </summary>
    /// <value>The default color.</value>
    public float DefaultColor
    {
        get
        {
            return defaultColor;
        }
        set
        {
            defaultColor = value;
        }
    }

    /// <summary>
    /// Method used for calculating ambient occlusion.
    /// </summary>
    /// <value>The ambient occlusion model.</value>
    public Processing.LightingAmbientOcclusionModel AoModel
    {
        get
        {
            return AmbientOcclusionModel;
        }
        set
        {
            AmbientOcclusionModel = value;
        }
    }

    /// <summary>
    /// Gets the resolution.
    /// </summary>
    /// <value>The output resolution.</value>
    public Resolution OutputResolution
    {
        get
        {
            return outputResolution;
        }
        private set
        {
            outputResolution = value;
        }
    }

    /// <summary>
    /// Higher value gives smoother shadows.
    /// </summary>
    /// <value>The amount of shadow samples.</value>
    public int ShadowQuality
    {
        get
        {
            return shadowQuality;
        }
        set
        {
            shadowQuality = value;
        }
    }

    /// <summary>
    /// Gets or sets the sun angular diameter.
    /// </summary>
    /// <value>The sun angular diameter.</value>
    public float SunAngularDiameter
    {
        get
        {
            return sunAngularDiameter;
        }
        set
        {
            sunAngularDiameter = value;
        }
    }

    /// <summary>
    /// Gets or sets the scatter density.
    /// </summary>
    /// <value>The scatter density.</value>
    public float ScatterDensity
    {
        get
        {
            return scatterDensity;
        }
        set
        {
            scatterDensity = value;
        }
    }

    /// <summary>
    /// Ambient color used if <see cref="AtmosphericEnabled"/> is false.
    /// </summary>
    /// <value>The fallback ambient color.</value>
    public Vector3 FallbackAmbientColor
    {
        get
        {
            return fallbackAmbientColor;
        }
        set
        {
            fallbackAmbientColor = value;
        }
    }

    /// <summary>
    /// Sun color used if <see cref="AtmosphericEnabled"/> is false.
    /// </summary>
    /// <value>The fallback sun color.</value>
    public Vector3 FallbackSunColor
    {
        get
        {
            return fallbackSunColor;
        }
        set
        {
            fallbackSunColor = value;
        }
    }

    /// <summary>
    /// Lighting ambient color.
    /// </summary>
    /// <value>The ambient color.</value>
    public Vector3 AmbientColor
    {
        get
        {
            return ambientColor;
        }
        private set
        {
            ambientColor = value;
        }
    }

    /// <summary>
    /// Lighting direct sun color.
    /// </summary>
    /// <value>The sun color.</value>
    public Vector3 SunColor
    {
        get
        {
            return sunColor;
        }
        private set
        {
            sunColor = value;
        }
    }

    /// <summary>
    /// Gets or sets the shadow bias.
    /// </summary>
    /// <value>The shadow bias.</value>
    public float ShadowBias
    {
        get
        {
            return shadowBias;
        }
        set
        {
            shadowBias = value;
        }
    }

    /// <summary>
    /// Scale for the entire image.
    /// </summary>
    /// <value>The exposure.</value>
    public float Exposure
    {
        get
        {
            return exposure;
        }
        set
        {
            exposure = value;
        }
    }

    /// <summary>
    /// Gets or sets whether smoothing is used.
    /// </summary>
    /// <value><c>true</c> if smoothing is used; otherwise, <c>false</c>.</value>
    public bool UseSmoothing
    {
        get
        {
            return useSmoothing;
        }
        set
        {
            useSmoothing = value;
        }
    }

    /// <summary>
    /// Brightness of sunlight.
    /// </summary>
    /// <value>The sun intensity.</value>
    public float SunIntensity
    {
        get
        {
            return sunIntensity;
        }
        set
        {
            sunIntensity = value;
        }
    }

    /// <summary>
    /// Brightness of ambient light.
    /// </summary>
    /// <value>The ambient intensity.</value>
    public float AmbientIntensity
    {
        get
        {
            return ambientIntensity;
        }
        set
        {
            ambientIntensity = value;
        }
    }

    /// <summary>
    /// Brightness of global illumination.
    /// </summary>
    /// <value>The global illumination intensity.</value>
    public float GiIntensity
    {
        get
        {
            return giIntensity;
        }
        set
        {
            giIntensity = value;
        }
    }

    /// <summary>
    /// Higher value gives better ambient occlusion quality but takes longer to finish.
    /// </summary>
    /// <value>The hybrid ambient occlusion quality.</value>
    public int HybridAoQuality
    {
        get
        {
            return hybridAoQuality;
        }
        set
        {
            hybridAoQuality = value;
        }
    }

    /// <summary>
    /// Gets or sets the hybrid ambient occlusion octaves.
    /// </summary>
    /// <value>The hybrid ambient occlusion octaves.</value>
    public int HybridAoOctaves
    {
        get
        {
            return hybridAoOctaves;
        }
        set
        {
            hybridAoOctaves = value;
        }
    }

    /// <summary>
    /// Gets or sets the raytraced ambient occlusion quality.
    /// </summary>
    /// <value>The raytraced ambient occlusion quality.</value>
    public int RaytracedAoQuality
    {
        get
        {
            return raytracedAoQuality;
        }
        set
        {
            raytracedAoQuality = value;
        }
    }

    /// <summary>
    /// Gets or sets the shadow falloff.
    /// </summary>
    /// <value>The shadow falloff.</value>
    public float ShadowFalloff
    {
        get
        {
            return shadowFalloff;
        }
        set
        {
            shadowFalloff = value;
        }
    }

    /// <summary>
    /// Gets or sets the ambient falloff.
    /// </summary>
    /// <value>The ambient falloff.</value>
    public float AmbientFalloff
    {
        get
        {
            return ambientFalloff;
        }
        set
        {
            ambientFalloff = value;
        }
    }

    /// <summary>
    /// Gets or sets the global illumination resolution.
    /// </summary>
    /// <value>The global illumination resolution.</value>
    public int GiResolution
    {
        get
        {
            return giResolution;
        }
        set
        {
            giResolution = value;
        }
    }

    /// <summary>
    /// Gets or sets the global illumination ray quality.
    /// </summary>
    /// <value>The global illumination ray quality.</value>
    public int GiRayQuality
    {
        get
        {
            return giRayQuality;
        }
        set
        {
            giRayQuality = value;
        }
    }

    /// <summary>
    /// The wavelength weights.
    /// </summary>
    public Vector3 WavelengthWeights
    {
        get
        {
            return wavelengthWeights;
        }
        set
        {
            wavelengthWeights = value;
        }
    }

    /// <summary>
    /// The altitude.
    /// </summary>
    public float Altitude
    {
        get
        {
            return altitude;
        }
        set
        {
            altitude = value;
        }
    }

    /// <summary>
    /// Blends each color channel with its neighbours by the blend factor.
    /// </summary>
    /// <param name="color">The color.</param>
    /// <returns>Vector3.</returns>
    private Vector3 BlendChannels(Vector3 color)
    {
        // Each output channel mixes its input with its neighbours weighted by BlendFactor. X and Z
        // have one neighbour and Y has two, which is why the Y term subtracts a multiple of
        // BlendFactor.
        return new Vector3(color.X * (ResourceArrays.GetSingle(1) - BlendFactor) + color.Y * BlendFactor, color.X * BlendFactor + color.Y * (ResourceArrays.GetSingle(1) - ResourceArrays.GetSingle(0) * BlendFactor) + color.Z * BlendFactor, color.Y * BlendFactor + color.Z * (ResourceArrays.GetSingle(1) - BlendFactor));
    }

    /// <summary>
    /// Computes the solar position from a latitude and a fractional day.
    /// </summary>
    /// <param name="latitude">The latitude.</param>
    /// <param name="dayTime">The day, with the time of day as fraction.</param>
    /// <param name="azimuth">The azimuth.</param>
    /// <param name="elevation">The elevation.</param>
    public static void ComputeSolarPosition(float latitude, float dayTime, out float azimuth, out float elevation)
    {
        // The whole part of dayTime is the day and the fraction is scaled to an hour. For example
        // 172.25 becomes day 172 with a quarter of the scale as the hour. The int cast truncates
        // toward zero, so a negative input rounds toward zero rather than down.
        ComputeSolarAngles(latitude, (int)dayTime, (dayTime - (int)dayTime) * ResourceArrays.GetSingle(52), out azimuth, out elevation);
    }

    /// <summary>
    /// Computes the solar angles from a latitude, a day and an hour.
    /// </summary>
    /// <param name="latitude">The latitude.</param>
    /// <param name="day">The day.</param>
    /// <param name="hour">The hour.</param>
    /// <param name="azimuth">The azimuth.</param>
    /// <param name="elevation">The elevation.</param>
    public static void ComputeSolarAngles(float latitude, int day, float hour, out float azimuth, out float elevation)
    {
        // toRadians converts the input angle unit to the radians MathF expects. Results are divided
        // by it again so azimuth and elevation come back in the input unit.
        float toRadians = ResourceArrays.GetSingle(41);
        float latitudeRadians = latitude * toRadians;
        // Declination modelled as a sinusoid of the day number, then converted with toRadians.
        float declination = ResourceArrays.GetSingle(142) * MathF.Sin(ResourceArrays.GetSingle(143) * (ResourceArrays.GetSingle(144) + day) * toRadians) * toRadians;
        // Hour angle grows linearly with the distance of hour from a reference hour. Its sign
        // decides the azimuth half-plane further down.
        float hourAngle = ResourceArrays.GetSingle(9) * (hour - ResourceArrays.GetSingle(45));
        float hourAngleRadians = hourAngle * toRadians;
        // Elevation from declination, latitude and hour angle using the spherical sine rule. Asin
        // keeps the result within a quarter turn either side of the horizon.
        float elevationRadians = MathF.Asin(MathF.Sin(declination) * MathF.Sin(latitudeRadians) + MathF.Cos(declination) * MathF.Cos(latitudeRadians) * MathF.Cos(hourAngleRadians));
        elevation = elevationRadians / toRadians;
        // At exactly the reference hour the azimuth is set to a fixed value and Acos is skipped.
        // The comparison is exact, so only that hour takes this path.
        if (hourAngle == ResourceArrays.GetSingle(7))
        {
            azimuth = ResourceArrays.GetSingle(145);
            return;
        }
        // Dividing by cos of the elevation gives infinity or NaN when the sun is straight
        // overhead. Acos only returns one half of the circle.
        float azimuthRadians = MathF.Acos((MathF.Sin(declination) * MathF.Cos(latitudeRadians) - MathF.Cos(declination) * MathF.Sin(latitudeRadians) * MathF.Cos(hourAngleRadians)) / MathF.Cos(elevationRadians));
        azimuth = azimuthRadians / toRadians;
        // Acos cannot tell the two sides of the reference hour apart. One side is mirrored so
        // azimuth covers the full circle.
        if (hourAngle > ResourceArrays.GetSingle(7))
        {
            azimuth = ResourceArrays.GetSingle(38) - azimuth;
        }
    }

    /// <summary>
    /// Builds a normalized direction from azimuth and elevation.
    /// </summary>
    /// <param name="azimuth">The azimuth.</param>
    /// <param name="elevation">The elevation.</param>
    /// <returns>Vector3.</returns>
    private Vector3 DirectionFromAngles(float azimuth, float elevation)
    {
        // The horizontal part has unit length and the vertical part is tan of the elevation.
        // Normalising then gives a unit vector at that elevation, but tan diverges at a vertical
        // sun.
        return Vector3.Normalize(new Vector3(MathF.Sin(ResourceArrays.GetSingle(41) * azimuth), -MathF.Cos(ResourceArrays.GetSingle(41) * azimuth), MathF.Tan(ResourceArrays.GetSingle(41) * elevation)));
    }

    /// <summary>
    /// Updates the sun direction and the sky colors.
    /// </summary>
    /// <param name="azimuth">The sun azimuth.</param>
    /// <param name="elevation">The sun elevation.</param>
    public void UpdateSkyModel(float azimuth, float elevation)
    {
        using Lock.Scope scope = syncRoot.EnterScope();
        sunAzimuth = azimuth;
        // Swaps one exact elevation value for a replacement before the direction is built. The
        // test is exact, so values merely close to it pass through unchanged.
        if (elevation == ResourceArrays.GetSingle(17))
        {
            elevation = ResourceArrays.GetSingle(146);
        }
        sunElevation = elevation;
        SunDirection = DirectionFromAngles(sunAzimuth, sunElevation);
        Vector3 density = new Vector3(ScatterDensity);
        // Weights are scaled and then squared twice, so the scattering below falls with the fourth
        // power of the scaled weight.
        Vector3 scaledWeights = WavelengthWeights * ResourceArrays.GetSingle(71);
        scaledWeights *= scaledWeights;
        scaledWeights *= scaledWeights;
        // Per-channel scattering coefficients: ScatterDensity over the fourth power of the scaled
        // wavelength weights. Halving a weight multiplies that channel's coefficient by sixteen.
        scatteringCoefficients = ResourceArrays.GetSingle(147) * density / scaledWeights;
        float sinElevation = MathF.Sin(ResourceArrays.GetSingle(41) * sunElevation);
        // Air-mass style path length that grows as sin(elevation) shrinks. The exponential term
        // keeps the denominator away from zero near the horizon.
        float sunPath = ResourceArrays.GetSingle(1) / (sinElevation + ResourceArrays.GetSingle(148) * MathF.Exp(ResourceArrays.GetSingle(149) * sinElevation));
        // Tanh caps the path length smoothly below the constant, so horizon and below-horizon suns
        // do not blow the extinction up.
        sunPath = ResourceArrays.GetSingle(150) * MathF.Tanh(sunPath / ResourceArrays.GetSingle(150));
        sunPath *= ResourceArrays.GetSingle(61);
        // Transmittance per channel, computed as exp of minus path times coefficient. Channels
        // with larger coefficients lose more light along longer paths.
        atmosphericSunColor = new Vector3(MathF.Exp(-sunPath * scatteringCoefficients.X), MathF.Exp(-sunPath * scatteringCoefficients.Y), MathF.Exp(-sunPath * scatteringCoefficients.Z));
        float skyPath = ResourceArrays.GetSingle(0) + ResourceArrays.GetSingle(20) / ((ResourceArrays.GetSingle(151) + sinElevation) * ResourceArrays.GetSingle(2) + ResourceArrays.GetSingle(141) * MathF.Exp(ResourceArrays.GetSingle(149) * (ResourceArrays.GetSingle(151) + sinElevation) * ResourceArrays.GetSingle(2)));
        // Extra attenuation from AirDensity on X and Y only. Z is held at a fixed factor, so
        // AirDensity shifts the color balance as well as the brightness.
        Vector3 airAttenuation = new Vector3(MathF.Exp(-AirDensity * ResourceArrays.GetSingle(152) * (skyPath + sunPath)), MathF.Exp(-AirDensity * ResourceArrays.GetSingle(153) * (skyPath + sunPath)), ResourceArrays.GetSingle(1));
        Vector3 sunAirAttenuation = new Vector3(MathF.Exp(-AirDensity * ResourceArrays.GetSingle(152) * sunPath), MathF.Exp(-AirDensity * ResourceArrays.GetSingle(153) * sunPath), ResourceArrays.GetSingle(1));
        atmosphericSunColor *= sunAirAttenuation;
        float densityFactor = ScatterDensity / ResourceArrays.GetSingle(154);
        // Rescales the sky path term and divides it by a term that grows with ScatterDensity. This
        // keeps it bounded as density rises.
        skyPath = ResourceArrays.GetSingle(153) * skyPath / (ResourceArrays.GetSingle(1) + skyPath * densityFactor);
        Vector3 skyTransmittance = new Vector3(MathF.Exp(ResourceArrays.GetSingle(155) * skyPath * (scatteringCoefficients.X + ResourceArrays.GetSingle(57) * Altitude)), MathF.Exp(ResourceArrays.GetSingle(155) * skyPath * (scatteringCoefficients.Y + ResourceArrays.GetSingle(57) * Altitude)), MathF.Exp(ResourceArrays.GetSingle(155) * skyPath * (scatteringCoefficients.Z + ResourceArrays.GetSingle(57) * Altitude)));
        // Fraction of light scattered along the sky path, one minus the transmittance. Altitude
        // adds to every channel's coefficient equally.
        Vector3 scattered = Vector3.One - skyTransmittance;
        Vector3 weightedScatter = scattered * (scatteringCoefficients + new Vector3(ResourceArrays.GetSingle(57) * Altitude)) * new Vector3(ResourceArrays.GetSingle(156));
        weightedScatter *= new Vector3(MathF.Exp(-skyPath * ResourceArrays.GetSingle(54)));
        Vector3 ambient = scattered * ResourceArrays.GetSingle(2) + ResourceArrays.GetSingle(55) * weightedScatter;
        ambient *= new Vector3(MathF.Exp(ResourceArrays.GetSingle(157) * skyPath * scatteringCoefficients.X), MathF.Exp(ResourceArrays.GetSingle(157) * skyPath * scatteringCoefficients.Y), MathF.Exp(ResourceArrays.GetSingle(157) * skyPath * scatteringCoefficients.Z));
        ambient *= airAttenuation;
        // Sun color is normalised so its X channel becomes one. The guard skips the division when
        // X equals the constant, keeping the values finite.
        if (atmosphericSunColor.X != ResourceArrays.GetSingle(7))
        {
            atmosphericSunColor /= atmosphericSunColor.X;
        }
        // Ambient color is normalised by its largest channel, leaving hue only. Overall brightness
        // is then set by the exponential factor on the next step.
        float maxChannel = MathF.Max(ambient.X, MathF.Max(ambient.Y, ambient.Z));
        if (maxChannel != ResourceArrays.GetSingle(7))
        {
            ambient /= maxChannel;
        }
        // Ambient brightness depends on elevation through an air-mass style term and falls as
        // Altitude rises.
        ambient *= MathF.Exp(ResourceArrays.GetSingle(158) * (ResourceArrays.GetSingle(1) / (sinElevation + ResourceArrays.GetSingle(159) * MathF.Exp(ResourceArrays.GetSingle(160) * sinElevation))) + ResourceArrays.GetSingle(22) - ResourceArrays.GetSingle(57) * Altitude * ResourceArrays.GetSingle(0));
        atmosphericAmbientColor = ambient * ResourceArrays.GetSingle(2);
        // Atmospheric colors are computed and stored even when the model is off. This lets the
        // AtmosphericEnabled setter switch to them later without recomputing.
        if (atmosphericEnabled)
        {
            SunColor = atmosphericSunColor;
            AmbientColor = ambient;
        }
        else
        {
            SunColor = FallbackSunColor;
            AmbientColor = FallbackAmbientColor;
        }
        // Applied in both branches, so the stored ambient is always the selected color times this
        // factor.
        AmbientColor *= ResourceArrays.GetSingle(2);
    }

    /// <summary>
    /// Creates the occlusion cache if it is missing or disposed.
    /// </summary>
    private void EnsureOcclusionCache()
    {
        // The map is recreated when it is missing or has been disposed elsewhere, for example by
        // RenderWithCache disposing the caller's map.
        if (OcclusionCache == null || OcclusionCache.IsDisposed)
        {
            OcclusionCache = new Map(OutputResolution, ResourceArrays.GetInt32(0));
            // With ambient lighting off, the map is cleared so the kernels read defined occlusion
            // rather than whatever the new map holds.
            if (!UseAmbientLighting)
            {
                OcclusionCache.Clear();
            }
        }
    }

    /// <summary>
    /// Renders the lighting, reusing the given occlusion cache when it still fits.
    /// </summary>
    /// <param name="heights">The height map.</param>
    /// <param name="colors">The color map.</param>
    /// <param name="cache">The occlusion cache.</param>
    public void RenderWithCache(Map heights, Map colors, ref Map cache)
    {
        // The caller's cache map and OcclusionCache are reconciled here. Afterwards they refer to
        // the same map, and this object owns it.
        using (Lock.Scope scope = syncRoot.EnterScope())
        {
            bool aoCached;
            if (cache != null)
            {
                // Adopt the caller's map only when no cache exists yet. An existing cache is
                // handled by the reference check below.
                if (OcclusionCache == null)
                {
                    OcclusionCache = cache;
                }
                // The cache is reusable only if it is live and matches the height map's
                // resolution. Otherwise the caller's map is disposed and a map at OutputResolution
                // replaces it.
                if (!cache.Resolution.Equals(heights.Resolution) || cache.IsDisposed)
                {
                    cache.Dispose();
                    // If OcclusionCache pointed at the map just disposed, this allocates a new
                    // one. If it was a different live map, that map is reused as is.
                    EnsureOcclusionCache();
                    cache = OcclusionCache;
                    // aoCached is passed on to RenderCore. Its value here and in the
                    // no-cache branch differs from the reused-cache branch.
                    aoCached = ResourceArrays.GetInt32(1) != 0;
                }
                else
                {
                    aoCached = ResourceArrays.GetInt32(0) != 0;
                }
            }
            else
            {
                EnsureOcclusionCache();
                cache = OcclusionCache;
                aoCached = ResourceArrays.GetInt32(1) != 0;
            }
            // When the caller supplied a different map, the previous own cache is disposed before
            // being replaced. Only one occlusion map stays alive per instance.
            if (!ReferenceEquals(OcclusionCache, cache))
            {
                OcclusionCache.Dispose();
                OcclusionCache = cache;
            }
            // RenderCore takes syncRoot again; Lock re-entry lets this nested call proceed.
            RenderCore(heights, colors, aoCached);
        }
    }

    /// <summary>
    /// Renders the lighting.
    /// </summary>
    /// <param name="heights">The height map.</param>
    /// <param name="colors">The color map.</param>
    public void Render(Map heights, Map colors)
    {
        // Always passes the value used for a fresh or replaced cache, never the reused-cache
        // value. RenderCore takes the lock itself.
        RenderCore(heights, colors, ResourceArrays.GetInt32(1) != 0);
    }

    /// <summary>
    /// Renders the lighting on an accelerator device or through the native routine.
    /// </summary>
    /// <param name="heights">The height map.</param>
    /// <param name="colors">The color map.</param>
    /// <param name="aoCached">Whether the ambient occlusion is cached.</param>
    private void RenderCore(Map heights, Map colors, bool aoCached)
    {
        using Lock.Scope scope = syncRoot.EnterScope();
        // Stored for use by the device choice below. The height data itself is read directly from
        // this map by the kernels.
        heightMap = heights;
        // Output maps are created once and kept across renders. A later change to the Use* flags
        // does not clear a map that already exists.
        if (BounceMap == null)
        {
            BounceMap = new Map(OutputResolution, ResourceArrays.GetInt32(4));
            if (!UseDirectLighting && !UseAmbientLighting)
            {
                BounceMap.Clear();
            }
        }
        // Snapshot of the current settings for this render. Property changes after this point do
        // not reach the kernels for this call.
        DalsaTec.Gaea.Engine.SyclFunctions.NativeLightingX.Parameters parameters = new DalsaTec.Gaea.Engine.SyclFunctions.NativeLightingX.Parameters
        {
            Resolution = OutputResolution,
            TerrainWidth = ProjectSession.Terrain.Width,
            TerrainHeight = ProjectSession.Terrain.Height,
            SunDirection = SunDirection,
            AOModel = AoModel,
            ShadowQuality = ShadowQuality,
            HybridAOOctaves = HybridAoOctaves,
            HybridAOQuality = HybridAoQuality,
            SunAngularDiameter = SunAngularDiameter,
            RaytracedAOQuality = RaytracedAoQuality,
            Exposure = Exposure,
            SunIntensity = SunIntensity,
            AmbientIntensity = AmbientIntensity,
            SunColor = SunColor,
            AmbientColor = AmbientColor,
            DefaultColor = DefaultColor,
            AoCached = aoCached,
            UseDirectLighting = UseDirectLighting,
            UseAmbientLighting = UseAmbientLighting,
            UseShadows = UseShadows,
            UseAmbientOcclusion = UseAmbientOcclusion,
            UseGI = UseGi,
            GIIntensity = GiIntensity,
            GIResolution = GiResolution,
            GIRayQuality = GiRayQuality
        };
        if (ShadowMap == null)
        {
            ShadowMap = new Map(OutputResolution, ResourceArrays.GetInt32(0));
            if (!UseShadows)
            {
                ShadowMap.Clear();
            }
        }
        EnsureOcclusionCache();
        if (DirectLightMap == null)
        {
            DirectLightMap = new Map(OutputResolution, ResourceArrays.GetInt32(0));
            if (!UseDirectLighting)
            {
                DirectLightMap.Clear();
            }
        }
        // Ordered list of device types to look for. GetFirstActiveDevice picks the first active
        // device matching it.
        Sycl.DeviceType[] preferredTypes = new Sycl.DeviceType[ResourceArrays.GetInt32(3)];
        preferredTypes[ResourceArrays.GetInt32(1)] = (Sycl.DeviceType)ResourceArrays.GetInt32(2);
        preferredTypes[ResourceArrays.GetInt32(0)] = (Sycl.DeviceType)ResourceArrays.GetInt32(0);
        Sycl.DeviceInfo device = Sycl.GetFirstActiveDevice(preferredTypes);
        // The native routine runs when the chosen device is of the given type. It also runs for
        // the given AO model when octaves are high enough for the height map's width and GI is
        // off.
        bool useIspc = (int)device.DeviceType == ResourceArrays.GetInt32(0)
            || ((int)AoModel == ResourceArrays.GetInt32(0)
                && ((HybridAoOctaves >= ResourceArrays.GetInt32(2) && heightMap.Resolution.X <= ResourceArrays.GetInt32(183))
                    || (HybridAoOctaves >= ResourceArrays.GetInt32(4) && heightMap.Resolution.X <= ResourceArrays.GetInt32(50)))
                && !UseGi);
        if (useIspc)
        {
            // colors may be null. The null-conditional passes null for all three color channels,
            // and the native routine must accept that.
            ShadeIspc(parameters, heightMap.Data, DirectLightMap.Data, ShadowMap.Data, OcclusionCache.Data, BounceMap.R.Data, BounceMap.G.Data, BounceMap.B.Data, colors?.R.Data, colors?.G.Data, colors?.B.Data, InteropBridge.defaultInteropBridge);
            return;
        }
        // A separate type list, used only to collect device ids for the accelerator call.
        Sycl.DeviceType[] acceleratorTypes = new Sycl.DeviceType[ResourceArrays.GetInt32(0)];
        acceleratorTypes[ResourceArrays.GetInt32(1)] = (Sycl.DeviceType)ResourceArrays.GetInt32(2);
        List<string> deviceIdsByTypes = Sycl.GetDeviceIdsByTypes(acceleratorTypes);
        NativeResult result = Sycl.Functions.ShadeX.Invoke(deviceIdsByTypes, heightMap.Data, DirectLightMap.Data, ShadowMap.Data, OcclusionCache.Data, BounceMap.R.Data, BounceMap.G.Data, BounceMap.B.Data, colors?.R.Data, colors?.G.Data, colors?.B.Data, parameters, InteropBridge.defaultInteropBridge);
        int code = (int)result;
        bool fallback;
        // The unsigned subtraction makes this one range test. Codes from the first constant up to
        // that constant plus the second count as success, as does one other specific code. Every
        // other result falls back to the native routine.
        if ((uint)(code - ResourceArrays.GetInt32(3)) <= (uint)ResourceArrays.GetInt32(0) || code == ResourceArrays.GetInt32(20))
        {
            fallback = ResourceArrays.GetInt32(0) != 0;
        }
        else
        {
            fallback = ResourceArrays.GetInt32(1) != 0;
        }
        if (fallback)
        {
            // The log line records the build resolution and the fallback device before the native
            // routine reruns the whole shading into the same maps.
            Log.Information($"{ResourceStrings.LookupString(9729)}{BuildOrchestrator.CurrentContext.Resolution}{ResourceStrings.LookupString(9780)}{Sycl.FallbackDeviceInfo.DeviceName}{ResourceStrings.LookupString(9761)}{Sycl.FallbackDeviceInfo.BackendName}{ResourceStrings.LookupString(9764)}");
            ShadeIspc(parameters, heightMap.Data, DirectLightMap.Data, ShadowMap.Data, OcclusionCache.Data, BounceMap.R.Data, BounceMap.G.Data, BounceMap.B.Data, colors?.R.Data, colors?.G.Data, colors?.B.Data, InteropBridge.defaultInteropBridge);
        }
    }

    /// <summary>
    /// Struct LightingSample.
    /// </summary>
    private struct LightingSample
    {
        /// <summary>
        /// The corner at (0, 0).
        /// </summary>
        public Processing.Fixed Corner00;

        /// <summary>
        /// The corner at (1, 0).
        /// </summary>
        public Processing.Fixed Corner10;

        /// <summary>
        /// The corner at (0, 1).
        /// </summary>
        public Processing.Fixed Corner01;

        /// <summary>
        /// The corner at (1, 1).
        /// </summary>
        public Processing.Fixed Corner11;

        /// <summary>
        /// The weight.
        /// </summary>
        public float Weight;

        /// <summary>
        /// Initializes a new instance of the <see cref="LightingSample"/> struct.
        /// </summary>
        /// <param name="corner00">The corner at (0, 0).</param>
        /// <param name="corner10">The corner at (1, 0).</param>
        /// <param name="corner01">The corner at (0, 1).</param>
        /// <param name="corner11">The corner at (1, 1).</param>
        /// <param name="weight">The weight.</param>
        public LightingSample(Processing.Fixed corner00, Processing.Fixed corner10, Processing.Fixed corner01, Processing.Fixed corner11, float weight)
        {
            Corner00 = corner00;
            Corner10 = corner10;
            Corner01 = corner01;
            Corner11 = corner11;
            Weight = weight;
        }
    }

    /// <summary>
    /// Class AtomicAccumulator.
    /// </summary>
    private class AtomicAccumulator
    {
        /// <summary>
        /// The locker.
        /// </summary>
        private static object syncRoot = new();

        /// <summary>
        /// The secondary sum.
        /// </summary>
        private Processing.Fixed secondary;

        /// <summary>
        /// The primary sum.
        /// </summary>
        private Processing.Fixed primary;

        /// <summary>
        /// Initializes a new instance of the <see cref="AtomicAccumulator"/> class.
        /// </summary>
        public AtomicAccumulator()
        {
            // Both sums start from the same constant value.
            ResetAccumulators();
        }

        /// <summary>
        /// Resets both sums.
        /// </summary>
        public void ResetAccumulators()
        {
            primary = (Processing.Fixed)ResourceArrays.GetInt32(1);
            secondary = (Processing.Fixed)ResourceArrays.GetInt32(1);
        }

        /// <summary>
        /// Adds to the primary sum.
        /// </summary>
        /// <param name="value">The value.</param>
        public void AddToPrimary(Processing.Fixed value)
        {
            // Additions go through AtomicAdd so concurrent workers can add to one sum without the
            // lock.
            primary.AtomicAdd(value);
        }

        /// <summary>
        /// Adds to the secondary sum.
        /// </summary>
        /// <param name="value">The value.</param>
        public void AddToSecondary(Processing.Fixed value)
        {
            secondary.AtomicAdd(value);
        }

        /// <summary>
        /// Flushes the sums.
        /// </summary>
        public void Flush()
        {
        }
    }

    /// <summary>
    /// Struct SampleData.
    /// </summary>
    private struct SampleData
    {
        /// <summary>
        /// The distance.
        /// </summary>
        public float Distance;

        /// <summary>
        /// Whether the sample hit.
        /// </summary>
        public bool IsHit;

        /// <summary>
        /// The near value.
        /// </summary>
        public float Near;

        /// <summary>
        /// The far value.
        /// </summary>
        public float Far;
    }

    /// <summary>
    /// Struct IntFloatUnion.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct IntFloatUnion
    {
        /// <summary>
        /// The value as integer.
        /// </summary>
        [FieldOffset(0)]
        public int AsInt;

        /// <summary>
        /// The value as float.
        /// </summary>
        [FieldOffset(0)]
        public float AsFloat;
    }
}
