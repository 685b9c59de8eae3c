/*
 * Turns a sun azimuth and elevation into a unit sun direction plus sun and ambient colours through
 * an exponential extinction model. It then shades a height map into direct-light, shadow,
 * ambient-occlusion and three-channel colour maps. The constructor calls UpdateSunState once, so
 * the colours exist before any render. RenderLighting settles which ambient-occlusion map the
 * caller and the solver share. RenderCore then allocates missing output maps, copies the settings
 * into a ParametersX record, and runs either the native ShadeIspc routine or the SYCL ShadeX
 * function, repeating ShadeIspc when ShadeX reports a CPU fallback. Every state change runs under
 * syncLock.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using DalsaTec.Gaea.Engine.Processing;
using static DalsaTec.Gaea.Engine.SyclFunctions.NativeLighting;
using static DalsaTec.Gaea.Engine.SyclFunctions.NativeLightingX;
using DalsaTec.Gaea.Engine.Utilities;
using Serilog;
using Parameters = DalsaTec.Gaea.Engine.SyclFunctions.NativeLighting.Parameters;
using ParametersX = DalsaTec.Gaea.Engine.SyclFunctions.NativeLightingX.Parameters;
using EngineSession = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.Renderers.Lighting
{
  internal class LightingSolver
  {
    /// <summary>
    /// Output maps are allocated by RenderCore only while null, always at the solver's Resolution,
    /// and reused by every later render as arrays handed to the shading routines.
    /// </summary>
    public Map DirectLightMap = (Map) null;
    public Map ColorMap = (Map) null;
    public Map ShadowMap = (Map) null;
    /// <summary>
    /// System.Threading.Lock is reentrant for its owning thread, which the code relies on: the
    /// constructor and RenderLighting hold it while calling UpdateSunState and RenderCore, which
    /// enter it again.
    /// </summary>
    private readonly Lock syncLock;
    private Resolution resolution;
    private int shadowQuality = NumericConstants.gnd(19);
    private float sunAngularDiameter = NumericConstants.hqi(2);
    private float atmosphereDensity = NumericConstants.hqi(144);
    private Vector3 skyColor = new Vector3(NumericConstants.hqi(2), NumericConstants.hqi(72), 1f);
    private Vector3 sunBaseColor = new Vector3(1f, NumericConstants.hqi(142), NumericConstants.hqi(65));
    private Vector3 ambientColor;
    private Vector3 sunColor;
    /// <summary>
    /// May hold the caller's map, adopted by RenderLighting; whichever map this field drops there
    /// is disposed, so the solver treats the map it holds as its own.
    /// </summary>
    public Map ambientOcclusionMap = (Map) null;
    private float wetness = NumericConstants.hqi(141);
    private float exposure = 1f;
    private bool enableTonemap = true;
    private float sunIntensity = 1f;
    private float ambientIntensity = 1f;
    private float giIntensity = 1f;
    public LightingAmbientOcclusionModel AoModel;
    private bool useSpectralSun = true;
    private Vector3 spectralAmbientColor;
    private Vector3 scattering;
    private float auxiliaryScale;
    private Fixed accumulatedWeight;
    private Map heightMap;
    private float minHeight;
    private float maxHeight;
    private float heightRange;
    private Map<int> indexMap;
    private LightingSolver.FixedAccumulator accumulator;
    private int sampleCount;
    private Map scratchMap;
    private float sunAzimuth;
    private float sunElevation = NumericConstants.hqi(10);
    private Vector3 spectralSunColor;
    public Vector3 SunDirection;
    private float sunElevationSine;
    private float shadowSoftness = 1f;
    private bool useCachedResults;
    private float extinction = (float) sbyte.MaxValue;
    private float albedo = NumericConstants.hqi(15);
    private bool useDirectLighting = true;
    private bool useAmbientLighting = true;
    private bool useShadows = true;
    private bool useAmbientOcclusion = true;
    private bool useGI;
    private float defaultColor = NumericConstants.hqi(2);
    private int hybridAoQuality = 3;
    private int hybridAoOctaves = NumericConstants.gnd(3);
    private int raytracedAoQuality = NumericConstants.gnd(3);
    private float shadowBias = 1f;
    private int giResolution = NumericConstants.gnd(23);
    private int giRayQuality = NumericConstants.gnd(29);
    private float contactHardening;
    private Vector3 scatterCoefficients = new Vector3(NumericConstants.hqi(145), NumericConstants.hqi(146), NumericConstants.hqi(147));
    private float horizonOffset = 0.08f;
    private const string NativeLibraryName = "Gaea.Native.dll";

    [DllImport("Gaea.Native.dll", EntryPoint = "SunLightIntegralIspc", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SunLightIntegralIspc([In] Parameters p0, [In] float[] p1, [Out] float[] p2, InteropBridge p3);

    /// <summary>
    /// Argument order is settings, heights, direct light, shadow, and ambient occlusion (both read
    /// and written). Next come the colour map's R, G and B channels, then the second map's R, G and
    /// B channels, which are null when that map is absent, and last the interop bridge.
    /// </summary>
    [DllImport("Gaea.Native.dll", EntryPoint = "ShadeIspc", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ShadeIspc(
      [In] ParametersX p0,
      [In] float[] p1,
      [Out] float[] p2,
      [Out] float[] p3,
      [In, Out] float[] p4,
      [In] float[] p5,
      [In] float[] p6,
      [In] float[] p7,
      [In] float[] p8,
      [In] float[] p9,
      [In] float[] p10,
      InteropBridge p11);

    /// <summary>
    /// The lock is created first because UpdateSunState takes it; azimuth starts at zero and
    /// elevation at its field default, so direction and colours are set before the first render.
    /// </summary>
    public LightingSolver(Resolution a)
    {
      this.syncLock = new Lock();
      using (this.syncLock.EnterScope())
      {
        this.accumulator = new LightingSolver.FixedAccumulator();
        this.Resolution = a;
        this.UpdateSunState(this.sunAzimuth, this.sunElevation);
      }
    }

    public float ShadowSoftness
    {
      get => this.shadowSoftness;
      set => this.shadowSoftness = value;
    }

    public bool UseCachedResults
    {
      get => this.useCachedResults;
      set => this.useCachedResults = value;
    }

    public float Extinction
    {
      get => this.extinction;
      set => this.extinction = value;
    }

    public float Albedo
    {
      get => this.albedo;
      set => this.albedo = value;
    }

    public bool UseDirectLighting
    {
      get => this.useDirectLighting;
      set => this.useDirectLighting = value;
    }

    public bool UseAmbientLighting
    {
      get => this.useAmbientLighting;
      set => this.useAmbientLighting = value;
    }

    public bool UseShadows
    {
      get => this.useShadows;
      set => this.useShadows = value;
    }

    public bool UseAmbientOcclusion
    {
      get => this.useAmbientOcclusion;
      set => this.useAmbientOcclusion = value;
    }

    public bool UseGI
    {
      get => this.useGI;
      set => this.useGI = value;
    }

    /// <summary>
    /// Swaps in stored colours at once and skips the linear conversion and scaling that
    /// UpdateSunState applies; the next UpdateSunState call recomputes both colours under the
    /// current choice.
    /// </summary>
    public bool UseSpectralSun
    {
      get => this.useSpectralSun;
      set
      {
        this.useSpectralSun = value;
        if (this.useSpectralSun)
        {
          this.SunColor = this.spectralSunColor;
          this.AmbientColor = this.spectralAmbientColor;
        }
        else
        {
          this.SunColor = this.SunBaseColor;
          this.AmbientColor = this.SkyColor * NumericConstants.hqi(65);
        }
      }
    }

    public float DefaultColor
    {
      get => this.defaultColor;
      set => this.defaultColor = value;
    }

    public LightingAmbientOcclusionModel AOModel
    {
      get => this.AoModel;
      set => this.AoModel = value;
    }

    /// <summary>
    /// Fixed at construction; every map the solver allocates uses it rather than the resolution of
    /// the maps passed in.
    /// </summary>
    public Resolution Resolution
    {
      get => this.resolution;
      private set => this.resolution = value;
    }

    public int ShadowQuality
    {
      get => this.shadowQuality;
      set => this.shadowQuality = value;
    }

    public float SunAngularDiameter
    {
      get => this.sunAngularDiameter;
      set => this.sunAngularDiameter = value;
    }

    public float AtmosphereDensity
    {
      get => this.atmosphereDensity;
      set => this.atmosphereDensity = value;
    }

    public Vector3 SkyColor
    {
      get => this.skyColor;
      set => this.skyColor = value;
    }

    public Vector3 SunBaseColor
    {
      get => this.sunBaseColor;
      set => this.sunBaseColor = value;
    }

    /// <summary>
    /// Written only by UpdateSunState and the UseSpectralSun setter.
    /// </summary>
    public Vector3 AmbientColor
    {
      get => this.ambientColor;
      private set => this.ambientColor = value;
    }

    public Vector3 SunColor
    {
      get => this.sunColor;
      private set => this.sunColor = value;
    }

    public float Wetness
    {
      get => this.wetness;
      set => this.wetness = value;
    }

    public float Exposure
    {
      get => this.exposure;
      set => this.exposure = value;
    }

    public bool EnableTonemap
    {
      get => this.enableTonemap;
      set => this.enableTonemap = value;
    }

    public float SunIntensity
    {
      get => this.sunIntensity;
      set => this.sunIntensity = value;
    }

    public float AmbientIntensity
    {
      get => this.ambientIntensity;
      set => this.ambientIntensity = value;
    }

    public float GiIntensity
    {
      get => this.giIntensity;
      set => this.giIntensity = value;
    }

    public int HybridAoQuality
    {
      get => this.hybridAoQuality;
      set => this.hybridAoQuality = value;
    }

    public int HybridAoOctaves
    {
      get => this.hybridAoOctaves;
      set => this.hybridAoOctaves = value;
    }

    public int RaytracedAoQuality
    {
      get => this.raytracedAoQuality;
      set => this.raytracedAoQuality = value;
    }

    public float ShadowBias
    {
      get => this.shadowBias;
      set => this.shadowBias = value;
    }

    public float ContactHardening
    {
      get => this.contactHardening;
      set => this.contactHardening = value;
    }

    public int GiResolution
    {
      get => this.giResolution;
      set => this.giResolution = value;
    }

    public int GiRayQuality
    {
      get => this.giRayQuality;
      set => this.giRayQuality = value;
    }

    public Vector3 ScatterCoefficients
    {
      get => this.scatterCoefficients;
      set => this.scatterCoefficients = value;
    }

    public float HorizonOffset
    {
      get => this.horizonOffset;
      set => this.horizonOffset = value;
    }

    /// <summary>
    /// Each output channel blends itself with its neighbours, and every row of weights sums to 1,
    /// so a grey input is unchanged. Example with Albedo 0.1: (1, 0, 0) becomes (0.9, 0.1, 0).
    /// </summary>
    private Vector3 MixChannels(Vector3 color)
    {
      return new Vector3(color.X * (1f - this.Albedo) + color.Y * this.Albedo, color.X * this.Albedo + color.Y * (1f - 2f * this.Albedo) + color.Z * this.Albedo, color.Y * this.Albedo + color.Z * (1f - this.Albedo));
    }

    /// <summary>
    /// The integer part of dayTime is the day number and the fraction is the time of day in hours:
    /// dayTime = 172.75 gives day 172 at hour 18. The cast truncates toward zero, so a negative
    /// dayTime yields a negative hour. azimuth and elevation are in degrees.
    /// </summary>
    public static void ComputeSolarAngles(float latitude, float dayTime, out float azimuth, out float elevation)
    {
      LightingSolver.ComputeSolarAnglesCore(latitude, (int) dayTime, (dayTime - (float) (int) dayTime) * 24f, out azimuth, out elevation);
    }

    /// <summary>
    /// latitude is in degrees, day is the day number and hour the hour. Declination is 23.4° ·
    /// sin(360/365 · (284 + day)) and the hour angle is 15° per hour from noon. Example: latitude
    /// 0, day 81 gives 284 + 81 = 365, so declination 0; at hour 12 the hour angle is 0, the
    /// elevation is asin(1) = 90°, and the azimuth is the fixed 180.
    /// </summary>
    public static void ComputeSolarAnglesCore(float latitude, int day, float hour, out float azimuth, out float elevation)
    {
      float degToRad = 3.14159274f / 180f;
      float latitudeRad = latitude * degToRad;
      float declination = 23.4f * MathF.Sin((float) (360.0 / 365.0 * ((double) (284 + day) * (double) degToRad))) * degToRad;
      float hourAngle = 15f * (hour - 12f);
      float hourAngleRad = hourAngle * degToRad;
      float elevationRad = MathF.Asin(MathF.Sin(declination) * MathF.Sin(latitudeRad) + MathF.Cos(declination) * MathF.Cos(latitudeRad) * MathF.Cos(hourAngleRad));
      elevation = elevationRad / degToRad;
      if ((double) hourAngle == 0.0)
      {
        azimuth = 180f;
      }
      else
      {
        // acos only returns 0 to 180°, so for afternoon hours (positive hour angle) the result is
        // replaced by NumericConstants.hqi(45) minus it, which keeps morning and afternoon
        // positions apart.
        float azimuthRad = MathF.Acos((MathF.Sin(declination) * MathF.Cos(latitudeRad) - MathF.Cos(declination) * MathF.Sin(latitudeRad) * MathF.Cos(hourAngleRad)) / MathF.Cos(elevationRad));
        azimuth = azimuthRad / degToRad;
        if ((double) hourAngle > 0.0)
          azimuth = NumericConstants.hqi(45) - azimuth;
      }
    }

    /// <summary>
    /// This equals (sin azimuth · cos elevation, −cos azimuth · cos elevation, sin elevation), which
    /// already has unit length, so normalising keeps it. Example: azimuth 90 and elevation 0 give (1, 0, 0);
    /// azimuth 0 gives (0, −1, 0).
    /// </summary>
    private Vector3 ComputeSunDirection(float azimuth, float elevation)
    {
      return Vector3.Normalize(new Vector3(MathF.Sin(0.017453292f * azimuth) * MathF.Cos(0.017453292f * elevation), -MathF.Cos(0.017453292f * azimuth) * MathF.Cos(0.017453292f * elevation), MathF.Sin(0.017453292f * elevation)));
    }

    /// <summary>
    /// Converts sRGB to linear, then multiplies by the ratio of the input's luma to the linear
    /// result's luma, raised to NumericConstants.hqi(15). The 0.01 floor keeps near-black colours
    /// from dividing by almost zero; the weights are the Rec. 601 luma coefficients.
    /// </summary>
    private static Vector3 ToLinearPreservingLuminance(Vector3 color)
    {
      Vector3 luminanceWeights = new Vector3(0.299f, 0.587f, 0.114f);
      Vector3 linear = ColorHelper.SRGBToLinear(color);
      float luma = Vector3.Dot(color, luminanceWeights);
      float linearLuma = Vector3.Dot(linear, luminanceWeights);
      float ratio = luma / MathF.Max(linearLuma, 0.01f);
      return linear * MathF.Pow(ratio, NumericConstants.hqi(15));
    }

    public void UpdateSunState(float azimuth, float elevation)
    {
      using (this.syncLock.EnterScope())
      {
        this.sunAzimuth = azimuth;
        // An elevation of exactly zero is replaced by 0.174444452 degrees; every other value,
        // negative ones included, is kept.
        if ((double) elevation == 0.0)
          elevation = 0.174444452f;
        this.sunElevation = elevation;
        this.SunDirection = this.ComputeSunDirection(this.sunAzimuth, this.sunElevation);
        // Scattering per channel is 2 · AtmosphereDensity divided by (coefficient / 75) to the
        // fourth power, formed by squaring twice. A coefficient of 75 gives 2 · density; one of
        // 150 gives a sixteenth of that.
        Vector3 density = new Vector3(this.AtmosphereDensity);
        Vector3 scaledCoefficients = this.ScatterCoefficients * 0.0133333337f;
        scaledCoefficients *= scaledCoefficients;
        scaledCoefficients *= scaledCoefficients;
        this.scattering = 2f * density / scaledCoefficients;
        float sinElevation = MathF.Sin(0.017453292f * this.sunElevation);
        // Raw air mass is 1 / (s + 0.15 · e^(−1.25 s)) with s = sin(elevation), about 0.96 at the
        // zenith and 6.67 at the horizon. The tanh softly caps it at 0.015, so from 0 to 90° it
        // stays close to 0.015 before the hqi(65) scale.
        float airMass = 1f / (sinElevation + 0.15f * MathF.Exp(-1.25f * sinElevation));
        airMass = 0.015f * MathF.Tanh(airMass / 0.015f);
        airMass *= NumericConstants.hqi(65);
        // Per-channel transmittance e^(−airMass · scattering); a channel with larger scattering
        // keeps less light.
        this.spectralSunColor = new Vector3(MathF.Exp(-airMass * this.scattering.X), MathF.Exp(-airMass * this.scattering.Y), MathF.Exp(-airMass * this.scattering.Z));
        float opticalDepth = 2f + 0.025f / ((0.07f + sinElevation) * NumericConstants.hqi(2) + 0.08f * MathF.Exp(-1.25f * (0.07f + sinElevation) * NumericConstants.hqi(2)));
        // Extinction dims only X and Y, while Z stays 1. This factor, over opticalDepth plus
        // airMass, later dims the sky; the next one, over airMass alone, dims the sun.
        Vector3 skyExtinction = new Vector3(MathF.Exp(-this.Extinction * 2f * (opticalDepth + airMass)), MathF.Exp(-this.Extinction * NumericConstants.hqi(160) * (opticalDepth + airMass)), 1f);
        Vector3 sunExtinction = new Vector3(MathF.Exp(-this.Extinction * 2f * airMass), MathF.Exp(-this.Extinction * NumericConstants.hqi(160) * airMass), 1f);
        this.spectralSunColor *= sunExtinction;
        float densityFraction = this.AtmosphereDensity / 65535f;
        // Compresses the depth as density rises: at density 65535 the divisor is 1 + opticalDepth.
        opticalDepth = NumericConstants.hqi(160) * opticalDepth / (1f + opticalDepth * densityFraction);
        Vector3 skyTransmittance = new Vector3(MathF.Exp(NumericConstants.hqi(162) * opticalDepth * (this.scattering.X + 0.8f * this.HorizonOffset)), MathF.Exp(NumericConstants.hqi(162) * opticalDepth * (this.scattering.Y + 0.8f * this.HorizonOffset)), MathF.Exp(NumericConstants.hqi(162) * opticalDepth * (this.scattering.Z + 0.8f * this.HorizonOffset)));
        Vector3 skyScatter = Vector3.One - skyTransmittance;
        // A second term, proportional to the same complement and to the scattering, is damped by
        // e^(−0.1 · depth) and added at a quarter weight. The sum is then attenuated per channel
        // by e^(−0.5 · depth · scattering) and the extinction factor.
        Vector3 secondTerm = skyScatter * (this.scattering + new Vector3(0.8f * this.HorizonOffset)) * new Vector3(0.075f);
        secondTerm *= new Vector3(MathF.Exp(-opticalDepth * 0.1f));
        Vector3 skyColor = skyScatter * NumericConstants.hqi(2) + 0.25f * secondTerm;
        skyColor *= new Vector3(MathF.Exp(-0.5f * opticalDepth * this.scattering.X), MathF.Exp(-0.5f * opticalDepth * this.scattering.Y), MathF.Exp(-0.5f * opticalDepth * this.scattering.Z));
        skyColor *= skyExtinction;
        // Rescales the sun colour so X is 1 while keeping channel ratios: (0.8, 0.6, 0.4) becomes
        // (1, 0.75, 0.5). The zero check avoids a division by zero.
        if ((double) this.spectralSunColor.X != 0.0)
          this.spectralSunColor /= this.spectralSunColor.X;
        // Scales the sky colour so its largest channel is 1; an all-zero result is left unchanged.
        float maxChannel = MathF.Max(skyColor.X, MathF.Max(skyColor.Y, skyColor.Z));
        if ((double) maxChannel != 0.0)
          skyColor /= maxChannel;
        // Brightness is set afterwards from sin(elevation), with the same shape as the air-mass
        // formula, and falls as HorizonOffset rises, so the normalisation above fixes only the
        // hue.
        skyColor *= MathF.Exp(NumericConstants.hqi(165) * (1f / (sinElevation + NumericConstants.hqi(166) * MathF.Exp(NumericConstants.hqi(167) * sinElevation))) + NumericConstants.hqi(27) - 0.8f * this.HorizonOffset * 2f);
        this.spectralAmbientColor = skyColor;
        if (this.useSpectralSun)
        {
          this.SunColor = this.spectralSunColor;
          this.AmbientColor = skyColor;
        }
        else
        {
          this.SunColor = this.SunBaseColor;
          this.AmbientColor = this.SkyColor;
        }
        // Ambient is scaled both before and after the sRGB-to-linear step; since that step is
        // nonlinear, moving either scale across it changes the result.
        this.AmbientColor *= NumericConstants.hqi(2);
        this.SunColor = LightingSolver.ToLinearPreservingLuminance(this.SunColor);
        this.AmbientColor = LightingSolver.ToLinearPreservingLuminance(this.AmbientColor);
        this.AmbientColor *= NumericConstants.hqi(160);
      }
    }

    /// <summary>
    /// Allocates only when no map exists or the current one is disposed. The new map is cleared
    /// only when ambient lighting is off; otherwise its contents are whatever the Map constructor
    /// leaves.
    /// </summary>
    private void EnsureAmbientOcclusionMap()
    {
      if (this.ambientOcclusionMap != null && !this.ambientOcclusionMap.IsDisposed)
        return;
      this.ambientOcclusionMap = new Map(this.Resolution, 1);
      if (this.UseAmbientLighting)
        return;
      this.ambientOcclusionMap.Clear();
    }

    /// <summary>
    /// height is the height map, emissive an optional map whose R, G and B channels go to the
    /// shader, and occlusion the caller's occlusion map by ref. If occlusion matches height's
    /// resolution and is not disposed, shading is told its occlusion is cached. Otherwise the solver
    /// supplies its own map through the ref and the occlusion is recomputed. Afterwards occlusion and
    /// ambientOcclusionMap are the same object.
    /// </summary>
    public void RenderLighting(Map height, Map emissive, ref Map occlusion)
    {
      using (this.syncLock.EnterScope())
      {
        bool isCached;
        if (occlusion != null)
        {
          // An empty field adopts occlusion first; if it is then found unusable it is disposed, and
          // EnsureAmbientOcclusionMap sees the disposed map and allocates a fresh one.
          if (this.ambientOcclusionMap == null)
            this.ambientOcclusionMap = occlusion;
          if (!occlusion.Resolution.Equals(height.Resolution) || occlusion.IsDisposed)
          {
            occlusion.Dispose();
            this.EnsureAmbientOcclusionMap();
            occlusion = this.ambientOcclusionMap;
            isCached = false;
          }
          else
            isCached = true;
        }
        else
        {
          this.EnsureAmbientOcclusionMap();
          occlusion = this.ambientOcclusionMap;
          isCached = false;
        }
        // Compared by reference; the map the solver held is disposed when the caller's map
        // replaces it, so that earlier map must not be used afterwards.
        if ((object) this.ambientOcclusionMap != (object) occlusion)
        {
          this.ambientOcclusionMap.Dispose();
          this.ambientOcclusionMap = occlusion;
        }
        this.RenderCore(height, emissive, isCached);
      }
    }

    /// <summary>
    /// Passes false for the cached flag, so occlusion is recomputed into whichever map the solver
    /// already holds; no caller map is involved.
    /// </summary>
    public void RenderCachedLighting(Map height, Map emissive) => this.RenderCore(height, emissive, false);

    /// <summary>
    /// aoCached becomes AoCached in the settings. Each missing output is allocated at the solver's
    /// Resolution and cleared when the feature that fills it is off.
    /// </summary>
    private void RenderCore(Map height, Map emissive, bool aoCached)
    {
      using (this.syncLock.EnterScope())
      {
        this.heightMap = height;
        if (this.ColorMap == null)
        {
          this.ColorMap = new Map(this.Resolution, 3);
          if (!this.UseDirectLighting && !this.UseAmbientLighting)
            this.ColorMap.Clear();
        }
        // A snapshot of the settings for this render; terrain width and height come from
        // EngineSession, so they can change between renders without any solver setter being
        // called.
        ParametersX p0 = new ParametersX()
        {
          Resolution = this.Resolution,
          TerrainWidth = EngineSession.Terrain.Width,
          TerrainHeight = EngineSession.Terrain.Height,
          SunDirection = this.SunDirection,
          AOModel = this.AOModel,
          ShadowQuality = this.ShadowQuality,
          HybridAOOctaves = this.HybridAoOctaves,
          HybridAOQuality = this.HybridAoQuality,
          SunAngularDiameter = this.SunAngularDiameter,
          RaytracedAOQuality = this.RaytracedAoQuality,
          Exposure = this.Exposure,
          SunIntensity = this.SunIntensity,
          AmbientIntensity = this.AmbientIntensity,
          SunColor = this.SunColor,
          AmbientColor = this.AmbientColor,
          DefaultColor = this.DefaultColor,
          AoCached = aoCached,
          UseDirectLighting = this.UseDirectLighting,
          UseAmbientLighting = this.UseAmbientLighting,
          UseShadows = this.UseShadows,
          UseAmbientOcclusion = this.UseAmbientOcclusion,
          UseGI = this.UseGI,
          GIIntensity = this.GiIntensity,
          GIResolution = this.GiResolution,
          GIRayQuality = this.GiRayQuality
        };
        if (this.ShadowMap == null)
        {
          this.ShadowMap = new Map(this.Resolution, 1);
          if (!this.UseShadows)
            this.ShadowMap.Clear();
        }
        this.EnsureAmbientOcclusionMap();
        if (this.DirectLightMap == null)
        {
          this.DirectLightMap = new Map(this.Resolution, 1);
          if (!this.UseDirectLighting)
            this.DirectLightMap.Clear();
        }
        Sycl.DeviceInfo activeDevice = Sycl.GetFirstActiveDevice(new Sycl.DeviceType[] { Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.Cpu });
        // && binds tighter than ||, so a CPU device always takes the ISPC path, even with GI on.
        // On a GPU, ISPC is used only for RaytracedHybrid occlusion with GI off and either
        // HybridAoOctaves at least NumericConstants.gnd(3) with width up to 720, or at least 3
        // with width up to 200. Example: GPU, RaytracedHybrid, 3 octaves, width 150, GI off takes
        // ISPC.
        if (activeDevice.DeviceType == Sycl.DeviceType.Cpu || this.AOModel == LightingAmbientOcclusionModel.RaytracedHybrid && (this.HybridAoOctaves >= NumericConstants.gnd(3) && this.heightMap.Resolution.X <= 720 || this.HybridAoOctaves >= 3 && this.heightMap.Resolution.X <= 200) && !this.UseGI)
        {
          LightingSolver.ShadeIspc(p0, this.heightMap.Data, this.DirectLightMap.Data, this.ShadowMap.Data, this.ambientOcclusionMap.Data, this.ColorMap.R.Data, this.ColorMap.G.Data, this.ColorMap.B.Data, emissive?.R.Data, emissive?.G.Data, emissive?.B.Data, InteropBridge.defaultInteropBridge);
        }
        else
        {
          List<string> deviceIdsByTypes = Sycl.GetDeviceIdsByTypes(new Sycl.DeviceType[] { Sycl.DeviceType.GpuDiscrete });
          // ShadeX takes the GPU device list and the same arrays as ShadeIspc, with the settings
          // record after the arrays.
          NativeResult result = Sycl.Functions.ShadeX.Invoke(deviceIdsByTypes, this.heightMap.Data, this.DirectLightMap.Data, this.ShadowMap.Data, this.ambientOcclusionMap.Data, this.ColorMap.R.Data, this.ColorMap.G.Data, this.ColorMap.B.Data, emissive?.R.Data, emissive?.G.Data, emissive?.B.Data, p0, InteropBridge.defaultInteropBridge);
          // These three results mean ShadeX already fell back to the CPU; the outputs are then
          // rendered again by ShadeIspc over the same arrays. Any other result leaves the outputs
          // as ShadeX wrote them.
          if (result == NativeResult.ALL_GPUS_FAILED_CPU_FALLBACK_USED || result == NativeResult.CPU_FALLBACK_SUCCESS || result == NativeResult.WARNING_VALIDATION_CPU_FALLBACK_USED)
          {
            Log.Information($"Warning: All GPU devices failed for lighting compute ({BuildOrchestrator.CurrentContext.Resolution}). Falling back to CPU. GPU: {Sycl.FallbackDeviceInfo.DeviceName} ({Sycl.FallbackDeviceInfo.BackendName})");
            LightingSolver.ShadeIspc(p0, this.heightMap.Data, this.DirectLightMap.Data, this.ShadowMap.Data, this.ambientOcclusionMap.Data, this.ColorMap.R.Data, this.ColorMap.G.Data, this.ColorMap.B.Data, emissive?.R.Data, emissive?.G.Data, emissive?.B.Data, InteropBridge.defaultInteropBridge);
          }
        }
      }
    }

    private struct ShadowSample
    {
      public Fixed Direct;
      public Fixed Ambient;
      public Fixed Shadow;
      public Fixed Occlusion;
      public float Weight;

      public ShadowSample(Fixed direct, Fixed ambient, Fixed shadow, Fixed occlusion, float weight)
      {
        this.Direct = direct;
        this.Ambient = ambient;
        this.Shadow = shadow;
        this.Occlusion = occlusion;
        this.Weight = weight;
      }
    }

    /// <summary>
    /// Totals change through Fixed.AtomicAdd, so several threads may add at once; ResetAccumulators
    /// assigns directly and must not overlap with adding.
    /// </summary>
    private class FixedAccumulator
    {
      private Fixed ambientTotal;
      private Fixed directTotal;

      public FixedAccumulator() => this.ResetAccumulators();

      public void ResetAccumulators()
      {
        this.directTotal = (Fixed) 0;
        this.ambientTotal = (Fixed) 0;
      }

      public void AddToDirect(Fixed value) => this.directTotal.AtomicAdd(value);

      public void AddToAmbient(Fixed value) => this.ambientTotal.AtomicAdd(value);

      public void ClearAmbient()
      {
      }

      private static object syncRoot = new object();
    }

    private struct PixelState
    {
      public float Depth;
      public bool IsValid;
      public float Roughness;
      public float Metallic;
    }

    /// <summary>
    /// Both fields share offset 0, so writing Value and reading Bits exposes the float's raw IEEE
    /// 754 bit pattern without numeric conversion.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct IntFloatUnion
    {
      [FieldOffset(0)]
      public int Bits;
      [FieldOffset(0)]
      public float Value;
    }
  }
}
