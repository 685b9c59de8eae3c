/*
 * Computes terrain lighting for a heightmap. A sun direction and the sun and ambient colours are
 * derived from azimuth, elevation and atmospheric settings. These are packed with the feature
 * switches into NativeLighting.Parameters and handed to a native shading routine, which fills the
 * diffuse, shadow, ambient-occlusion and RGB light maps. Changes to the atmospheric properties
 * take effect only when ComputeSunPosition runs again, because rendering reads only the direction
 * and colours it caches. The Render overloads decide whether an ambient-occlusion map shared with
 * the caller can be reused; DispatchRender then allocates missing maps and chooses between the
 * ISPC CPU routine and a SYCL GPU kernel.
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing;

using System.Buffers;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using Serilog;
using Session = global::ProjectSession;
using Build = global::BuildOrchestrator;

class Lighting2
{
    /// <summary>
    /// Holds a ray's start position and per-step offsets as Fixed values plus a float vertical
    /// step; the constructor stores the five arguments as given.
    /// </summary>
    struct SunRayParameters
    {
        public Fixed x, y, dx, dy;
        public float dz;

        public SunRayParameters(Fixed x, Fixed y, Fixed dx, Fixed dy, float dz)
        {
            this.x = x;
            this.y = y;
            this.dx = dx;
            this.dy = dy;
            this.dz = dz;
        }
    }

    /// <summary>
    /// Keeps two Fixed totals that grow through AtomicAdd; Reset zeroes both and is also what the
    /// constructor runs.
    /// </summary>
    private class Progress
    {
        private static object exclusive = new object();

        private Fixed current;
        private Fixed overall;

        public Progress()
        {
            Reset();
        }

        public void Reset()
        {
            overall = (Fixed)0;
            current = (Fixed)0;
        }

        public void AddOverall(Fixed value)
        {
            overall.AtomicAdd(value);
        }

        public void AddCurrent(Fixed value)
        {
            current.AtomicAdd(value);
        }

        public void Update()
        {
        }
    }

    /// <summary>
    /// Wraps an array rented from a shared pool for its element type. Release returns it at most
    /// once, guarded by _disposed, and the finalizer calls Release for instances never released
    /// explicitly. Data can be longer than the requested length, since an ArrayPool rents at least
    /// the requested size.
    /// </summary>
    private class PArray<DataType>
    {
        private bool _disposed;

        public DataType[] Data { get; private set; }

        public PArray(int length)
        {
            Data = Pool.Rent(length);
        }

        ~PArray()
        {
            Release();
        }

        public void Release()
        {
            if (!_disposed)
            {
                Pool.Return(Data);
                _disposed = true;
            }
        }

        /// <summary>
        /// Static members of a generic class exist per closed type, so each DataType gets its own
        /// pool and its own pair of counters.
        /// </summary>
        private static class Pool
        {
            private static ArrayPool<DataType> pool;
            private static int allocated;
            private static int returned;

            static Pool()
            {
                // The pool serves arrays of up to 1024*1024*64 elements and keeps at most 16
                // arrays per size bucket.
                pool = ArrayPool<DataType>.Create(1024 * 1024 * 64, 16);
            }

            public static DataType[] Rent(int length)
            {
                allocated += 1;
                // For a length of 1048576 the quotient is 0.5/575.3, which truncates to 0 and is
                // clamped up to 2; for any non-negative length the quotient is at most about 1.67,
                // so the interval comes out as 2.
                int collectInterval = Math.Min(Math.Max((int)(0.5f / (length * 575f / 1048576f + 0.3f)), 2), 16);
                // A forced, blocking, compacting generation-1 collection runs whenever the count
                // of outstanding rents (allocated minus returned), taken modulo the interval,
                // equals interval minus 1.
                if ((allocated - returned) % collectInterval == collectInterval - 1)
                {
                    GC.Collect(1, GCCollectionMode.Forced, true, true);
                }
                return pool.Rent(length);
            }

            public static void Return(DataType[] array)
            {
                // Passing false leaves the old contents in place, so a later Rent can receive an
                // array still holding earlier values.
                pool.Return(array, false);
                returned += 1;
            }
        }
    }

    /// <summary>
    /// i and f overlap at offset 0, so writing one field and reading the other reinterprets the
    /// same four bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct FloatIntUnion
    {
        [FieldOffset(0)]
        public int i;
        [FieldOffset(0)]
        public float f;
    }

    private struct RaySample
    {
        public float landscape;
        public bool shadow;
        public float x;
        public float y;
    }

    /// <summary>
    /// Both entry points use cdecl and take NativeLighting.Parameters; arrays marked [Out] are
    /// written by the routine, and ShadeIspc's AO array is marked both [In] and [Out].
    /// </summary>
    const string NativeLibrary = "Gaea.Native.dll";
    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SunLightIntegralIspc([In] NativeLighting.Parameters p, [In] float[] input, [Out] float[] output, InteropBridge bridge);

    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ShadeIspc([In] NativeLighting.Parameters p, [In] float[] h, [Out] float[] diffuse, [Out] float[] shadow, [In, Out] float[] AO, [In] float[] red, [In] float[] green, [In] float[] blue, [In] float[] hazeRed, [In] float[] hazeGreen, [In] float[] hazeBlue, InteropBridge bridge);

    /// <summary>
    /// The output maps are created on the first DispatchRender at Resolution, and later renders
    /// reuse them.
    /// </summary>
    public Map DiffuseLight;

    public Map Light;
    public Map ShadowMap;

    private bool automaticColors;

    private Vector3 ambientColorAuto;
    /// <summary>
    /// May be the same object as a caller's cached map passed to Render by ref; Render can dispose
    /// it and replace it.
    /// </summary>
    public Map? AmbientOcclusion;

    public LightingAmbientOcclusionModel aoModel;

    private Vector3 betaRayleigh;

    private float cosMax;

    private Fixed fixResolution;

    private Map heightmap;

    private float heightmapMax;

    private float heightmapMin;

    private float maxb;

    private Map<int>? photonMap;

    private Progress progress;

    private int SoftShadowSamples;

    private Map? specularLight;

    private float sunAzimuth;

    private float sunElevation;
    private Vector3 sunColorAuto;

    private Vector3 sunDirection;

    private float zCoeff;

    /// <summary>
    /// Every input that ComputeSunPosition reads is assigned before the call at the end:
    /// MolecularDensity, Wavelengths, FogDensity and HazeDensity. Because automaticColors is
    /// already true, the initial colours are the computed ones for azimuth 0 and elevation 45.
    /// </summary>
    public Lighting2(Resolution r)
    {
        automaticColors = true;
        sunElevation = 45f;
        AbsoluteBlackLevel = 1f;
        FogDensity = 0.2f;
        Rotation = 0.1f;
        useDirectLighting = true;
        useAmbientLighting = true;
        useShadows = true;
        useAmbientOcclusion = true;
        DefaultColor = 2f;
        ShadowQuality = 16;
        SunAngularDiameter = 2f;
        MolecularDensity = 0.00001f;
        CustomAmbientColor = new Vector3(2f, 1.8f, 1f);
        CustomSunColor = new Vector3(1f, 0.9f, 0.8f);
        GlobalLightExtent = 100f;
        Exposure = 1f;
        fastWaterSurfaceLight = true;
        SunIntensity = 1f;
        AmbientIntensity = 1f;
        HybridAOQuality = 3;
        HybridAOOctaves = 4;
        RaytracedAOQuality = 4;
        ReferenceLightLevel = 1f;
        Wavelengths = new Vector3(680f, 550f, 440f);
        HazeDensity = 0.1f;
        progress = new Progress();
        Resolution = r;
        ComputeSunPosition(sunAzimuth, sunElevation);
    }

    public float AbsoluteBlackLevel { get; set; }

    public bool DayMode { get; set; }

    public float FogDensity { get; set; }

    public float Rotation { get; set; }

    public bool useDirectLighting { get; set; }

    public bool useAmbientLighting { get; set; }

    public bool useShadows { get; set; }

    public bool useAmbientOcclusion { get; set; }

    public bool AutomaticColors
    {
        get => automaticColors;
        set
        {
            automaticColors = value;
            if (automaticColors)
            {
                // Switching to automatic colours reuses the last computed sun and ambient colours.
                sunColor = sunColorAuto;
                ambientColor = ambientColorAuto;
                return;
            }
            sunColor = CustomSunColor;
            // The manual branch scales custom ambient by 2, the same as ComputeSunPosition.
            ambientColor = CustomAmbientColor * 2f;
        }
    }

    public float DefaultColor { get; set; }

    public LightingAmbientOcclusionModel AOModel
    {
        get => aoModel;
        set => aoModel = value;
    }

    public Resolution Resolution { get; private set; }

    public int ShadowQuality { get; set; }

    public float SunAngularDiameter { get; set; }

    public float MolecularDensity { get; set; }

    public Vector3 CustomAmbientColor { get; set; }

    public Vector3 CustomSunColor { get; set; }

    public Vector3 ambientColor { get; private set; }

    public Vector3 sunColor { get; private set; }

    public float GlobalLightExtent { get; set; }

    public float Exposure { get; set; }

    public bool fastWaterSurfaceLight { get; set; }

    public float SunIntensity { get; set; }

    public float AmbientIntensity { get; set; }

    public int HybridAOQuality { get; set; }

    public int HybridAOOctaves { get; set; }

    public int RaytracedAOQuality { get; set; }

    public float ReferenceLightLevel { get; set; }

    public float SunHorizonLevel { get; set; }

    public Vector3 Wavelengths { get; set; }

    public float HazeDensity { get; set; }

    /// <summary>
    /// Mixes neighbouring channels by Rotation. With Rotation 0.1, (1,0,0) becomes (0.9,0.1,0) and
    /// (0,1,0) becomes (0.1,0.95,0.1); a Rotation of 0 returns the input unchanged.
    /// </summary>
    private Vector3 ApplyGlobalRotation(Vector3 a)
    {
        return new Vector3(a.X * (1 - this.Rotation) + a.Y * this.Rotation,
          a.X * this.Rotation + a.Y * (1 - 0.5f * this.Rotation) + a.Z * this.Rotation,
          a.Y * this.Rotation + a.Z * (1 - this.Rotation));

    }

    //calculate a sun position from latitude, day of the year and time of day
    public static void RealSunPosition(float latitude, float dayAndTime, out float sunAzimuth, out float sunElevation)
    {
        // The integer part is the day and the fraction is the time of day, so 172.5 becomes day
        // 172 at hour 12.
        RealSunPosition(latitude, (int)dayAndTime, (dayAndTime - (int)dayAndTime) * 24f, out sunAzimuth, out sunElevation);
    }

    public static void RealSunPosition(float latitude, int dayInTheYear, float hourOfDay, out float sunAzimuth, out float sunElevation)
    {
        float DegToRad = MathF.PI / 180f;

        float latitudeRad = latitude * DegToRad;

        // For day 81, 284+81 gives 365, the sine argument is 360 degrees, and the declination is
        // 0.
        float declination = 23.45f * MathF.Sin(360f / 365f * (284f + dayInTheYear) * DegToRad) * DegToRad;

        // Fifteen degrees per hour from noon, so hour 15 gives 45 and hour 9 gives -45.
        float hourAngle = 15f * (hourOfDay - 12f);
        float hourAngleRad = hourAngle * DegToRad;

        float alpha = MathF.Asin(MathF.Sin(declination) * MathF.Sin(latitudeRad) + MathF.Cos(declination) * MathF.Cos(latitudeRad) * MathF.Cos(hourAngleRad));

        sunElevation = alpha / DegToRad;

        // At exact noon the azimuth is fixed at 180 (or 0 when the declination exceeds the
        // latitude) rather than computed, which also avoids the acos formula at that point.
        if (hourAngle == 0)
        {
            sunAzimuth = declination > latitudeRad ? 0 : 180;
            return;
        }

        // Acos yields 0 to 180 degrees; the mirror below moves afternoon (positive hour angle)
        // results into 180 to 360.
        float sunA = MathF.Acos((MathF.Sin(declination) * MathF.Cos(latitudeRad) - MathF.Cos(declination) * MathF.Sin(latitudeRad) * MathF.Cos(hourAngleRad)) / MathF.Cos(alpha));

        sunAzimuth = sunA / DegToRad;
        if (hourAngle > 0)
        {
            sunAzimuth = 360 - sunAzimuth;
        }
    }

    private Vector3 ComputeSunDirectionVector(float _ysun, float _zsun)
    {
        // Azimuth rotates the direction in the horizontal plane and elevation tilts it up through
        // its cosine and sine, so an elevation of 90 points straight up.
        return Vector3.Normalize(new Vector3(MathF.Sin(MathF.PI / 180f * _ysun) * MathF.Cos(MathF.PI / 180f * _zsun),
          -MathF.Cos(MathF.PI / 180f * _ysun) * MathF.Cos(MathF.PI / 180f * _zsun),
          MathF.Sin(MathF.PI / 180f * _zsun)));

    }

    //recompute sun position without recalculating the shadows
    public void ComputeSunPosition(float sunA, float sunE)
    {
        sunAzimuth = sunA;
        // An elevation of exactly 0 is nudged to 0.0001, so the direction vector keeps a positive
        // Z component.
        if (sunE == 0)
        {
            sunE = 0.0001f;
        }
        sunElevation = sunE;

        sunDirection = ComputeSunDirectionVector(sunAzimuth, sunElevation);
        Vector3 tbetaRayleigh = new Vector3(MolecularDensity); //molecular density coefficients
        // Wavelengths are scaled by 0.001 and squared twice, so beta is density over the fourth
        // power. For 550 this gives 0.55^4 ≈ 0.0915 and beta ≈ 0.01446 at the default density; 440
        // gives about 0.0353, so blue is damped most.
        Vector3 rl = Wavelengths * 0.001f;
        rl *= rl;
        rl *= rl;
        betaRayleigh = 132.3502f * tbetaRayleigh / rl;
        // Elevations below zero are treated as zero. At the zenith (sunH 1) r comes to about 0.70
        // after the 0.8 factor. At the horizon (sunH 0) r is 1/0.15 ≈ 6.67, the tanh caps it near
        // 1.5, and the 0.8 factor gives about 1.2.
        float sunH = MathF.Sin(MathF.PI / 180f * Math.Max(sunElevation, 0f));
        float r = 1 / (sunH + 0.15f * MathF.Exp(-5.43f * sunH));
        r = 1.5f * MathF.Tanh(r / 1.5f);

        r *= 0.8f;  //relative air mass

        sunColorAuto = new Vector3(MathF.Exp(-r * betaRayleigh.X),
            MathF.Exp(-r * betaRayleigh.Y),
            MathF.Exp(-r * betaRayleigh.Z));

        // With sunH between 0 and 1 the exponential term is negligible, so flight is about
        // 0.5+575/193.2 ≈ 3.476 at the horizon and 3.446 at the zenith.
        float flight = 0.5f + 575f / ((96.6f + sunH) * 2 + 0.1f * MathF.Exp(-5.43f * (96.6f + sunH) * 2));
        //extinction of sunlight using Bouguer's law
        Vector3 extinction = new Vector3(MathF.Exp(-FogDensity * 3.453f * (flight + r)),
            MathF.Exp(-FogDensity * 3.8f * (flight + r)),
            1);

        Vector3 extinction2 = new Vector3(MathF.Exp(-FogDensity * 3.453f * r),
            MathF.Exp(-FogDensity * 3.8f * r),
            1);
        sunColorAuto *= extinction2;

        float densityRatio = MolecularDensity / 3f;
        // At the default density of 0.00001 the denominator is almost 1, so flight becomes about
        // 3.8 × 3.476 ≈ 13.2 at the horizon.
        flight = 3.8f * flight / (1 + flight * densityRatio);

        Vector3 transmittance = new Vector3(MathF.Exp(-1f * flight * (betaRayleigh.X + 0.9f * HazeDensity)),
            MathF.Exp(-1f * flight * (betaRayleigh.Y + 0.9f * HazeDensity)),
            MathF.Exp(-1f * flight * (betaRayleigh.Z + 0.9f * HazeDensity)));

        // One minus transmittance is the share of light removed along the path. The scattered
        // share is further multiplied by exp(-5·flight), which is near zero for a flight of about
        // 13.
        Vector3 LightUnscatteredFin = Vector3.One - transmittance;
        Vector3 LightScatteredFin = LightUnscatteredFin
            * (betaRayleigh + new Vector3(0.9f * HazeDensity))
            * new Vector3(0.75f);
        LightScatteredFin *= new Vector3(MathF.Exp(-flight * 5f));

        Vector3 LightSourceFin;

        LightSourceFin = LightUnscatteredFin * 2
              + 0.5f * LightScatteredFin;
        LightSourceFin *= new Vector3(MathF.Exp(-0.5f * flight * betaRayleigh.X),
            MathF.Exp(-0.5f * flight * betaRayleigh.Y),
            MathF.Exp(-0.5f * flight * betaRayleigh.Z));
        LightSourceFin *= extinction;

        // Dividing by the red component sets red to 1 and expresses green and blue relative to it;
        // the guard skips this when red is 0.
        if (sunColorAuto.X != 0)
        {
            sunColorAuto /= sunColorAuto.X;
        }

        // Dividing by the largest channel puts the brightest component at exactly 1, unless all
        // three are 0.
        float rozre = MathF.Max(LightSourceFin.X, MathF.Max(LightSourceFin.Y, LightSourceFin.Z));
        if (rozre != 0)
        {
            LightSourceFin /= rozre;
        }

        // The factor grows as the sun drops. With HazeDensity 0.1 it is e^2.255 ≈ 9.5 at the
        // zenith and e^8.255 ≈ 3850 at the horizon, where the inner reciprocal reaches 4.
        LightSourceFin *= MathF.Exp(2f * (1 / (sunH + 0.25f * MathF.Exp(-10.5f * sunH))) + 0.3f - 0.9f * HazeDensity * 0.5f);
        // Stored already doubled, because the AutomaticColors setter assigns it directly, while
        // this method doubles LightSourceFin after assignment; both routes give the same ambient
        // colour.
        ambientColorAuto = LightSourceFin * 2f;

        if (automaticColors)
        {
            sunColor = sunColorAuto;
            ambientColor = LightSourceFin;
        }
        else
        {
            sunColor = CustomSunColor;
            ambientColor = CustomAmbientColor;
        }
        ambientColor *= 2f;
    }

    /// <summary>
    /// Allocates a single-channel map at this instance's Resolution only when none exists or the
    /// current one is disposed. The new map is cleared only when ambient lighting is off.
    /// </summary>
    private void EnsureAmbientOcclusion()
    {
        if (AmbientOcclusion == null || AmbientOcclusion.IsDisposed)
        {
            AmbientOcclusion = new Map(Resolution, 1);

            if (!useAmbientLighting)
            {
                AmbientOcclusion.Clear();
            }
        }
    }

    /// <summary>
    /// Shares one AO map between this instance and the caller. With no cached map, this instance's
    /// map is created or kept, handed back through the ref, and recomputed. With a cached map of
    /// the wrong resolution or already disposed, that map is disposed, a live one is handed back,
    /// and AO is recomputed. Otherwise the cached map is reused and aoCached tells the native code
    /// so.
    /// </summary>
    public void Render(Map heightmapInput, Map indirectMap, ref Map cachedAmbientOcclusion)
    {
        bool aoCached;
        if (cachedAmbientOcclusion != null)
        {
            if (AmbientOcclusion == null)
            {
                AmbientOcclusion = cachedAmbientOcclusion;
            }

            if (!cachedAmbientOcclusion.Resolution.Equals(heightmapInput.Resolution) || cachedAmbientOcclusion.IsDisposed)
            {
                cachedAmbientOcclusion.Dispose();
                EnsureAmbientOcclusion();
                cachedAmbientOcclusion = AmbientOcclusion;
                aoCached = false;
            }
            else
            {
                aoCached = true;
            }
        }
        else
        {
            EnsureAmbientOcclusion();
            cachedAmbientOcclusion = AmbientOcclusion;
            aoCached = false;
        }

        // After this step AmbientOcclusion and the caller's reference are the same object, and any
        // different map this instance held is disposed.
        if (!ReferenceEquals(AmbientOcclusion, cachedAmbientOcclusion))
        {
            AmbientOcclusion.Dispose();
            AmbientOcclusion = cachedAmbientOcclusion;
        }

        DispatchRender(heightmapInput, indirectMap, aoCached);
    }

    /// <summary>
    /// Without a cache, aoCached is false, so ambient occlusion is always computed again.
    /// </summary>
    public void Render(Map heightmapInput, Map indirectMap)
    {
        DispatchRender(heightmapInput, indirectMap, false);
    }

    private void DispatchRender(Map heightmapInput, Map indirectMap, bool aoCached)
    {
        heightmap = heightmapInput;

        // Light has three channels and is cleared only when created while both direct and ambient
        // lighting are off.
        if (Light == null)
        {
            Light = new Map(Resolution, 3);

            if (!useDirectLighting && !useAmbientLighting)
            {
                Light.Clear();
            }
        }

        // Snapshots the current settings, including the sun and ambient colours last stored by
        // ComputeSunPosition or the AutomaticColors setter, together with the terrain size from
        // the session.
        var p = new NativeLighting.Parameters()
        {
            Resolution = Resolution,
            TerrainWidth = Session.Terrain.Width,
            TerrainHeight = Session.Terrain.Height,
            SunDirection = this.sunDirection,
            AOModel = this.AOModel,
            ShadowQuality = this.ShadowQuality,
            HybridAOOctaves = this.HybridAOOctaves,
            HybridAOQuality = this.HybridAOQuality,
            SunAngularDiameter = this.SunAngularDiameter,
            RaytracedAOQuality = this.RaytracedAOQuality,
            Exposure = this.Exposure,
            SunIntensity = this.SunIntensity,
            AmbientIntensity = this.AmbientIntensity,
            SunColor = this.sunColor,
            AmbientColor = this.ambientColor,
            DefaultColor = this.DefaultColor,
            AoCached = aoCached,
            UseDirectLighting = this.useDirectLighting,
            UseAmbientLighting = this.useAmbientLighting,
            UseShadows = this.useShadows,
            UseAmbientOcclusion = this.useAmbientOcclusion,
        };

        if (ShadowMap == null)
        {
            ShadowMap = new Map(Resolution, 1);

            if (!useShadows)
            {
                ShadowMap.Clear();
            }
        }

        EnsureAmbientOcclusion();

        if (DiffuseLight == null)
        {
            DiffuseLight = new Map(Resolution, 1);

            if (!useDirectLighting)
            {
                DiffuseLight.Clear();
            }
        }

        var d = Sycl.GetFirstActiveDevice(new[] { Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.Cpu });
        // CPU shading is used when the first active device is a CPU. It is also used for raytraced
        // AO with three or more octaves at a width up to 512, or four or more octaves at a width
        // up to 128. For example, raytraced AO with 3 octaves runs on the CPU at width 512 but
        // goes to the GPU at width 1024.
        if (d.DeviceType == Sycl.DeviceType.Cpu
            || (AOModel == LightingAmbientOcclusionModel.ambientOcclusionRaytraced
              && ((HybridAOOctaves >= 4 && heightmap.Resolution.X <= 128)
                  || (HybridAOOctaves >= 3 && heightmap.Resolution.X <= 512))))
        {
            ShadeIspc(p,
                heightmap.Data,
                DiffuseLight.Data,
                ShadowMap.Data,
                AmbientOcclusion.Data,
                Light.R.Data,
                Light.G.Data,
                Light.B.Data,
                indirectMap?.R.Data,
                indirectMap?.G.Data,
                indirectMap?.B.Data,
                InteropBridge.defaultInteropBridge);
            return;

        }
        else
        {
            // The GPU kernel receives only discrete GPU device ids.
            var toList = Sycl.GetDeviceIdsByTypes(new[] { Sycl.DeviceType.GpuDiscrete });
            var err = Sycl.Functions.Shade!.Invoke(toList,
                heightmap.Data,
                DiffuseLight.Data,
                ShadowMap.Data,
                AmbientOcclusion.Data,
                Light.R.Data,
                Light.G.Data,
                Light.B.Data,
                indirectMap?.R.Data,
                indirectMap?.G.Data,
                indirectMap?.B.Data,
                p,
                InteropBridge.defaultInteropBridge);
            // Only these two result codes trigger a rerun of the ISPC routine on the same buffers;
            // any other code ends the method without a rerun.
            if (err == NativeResult.ERR_INVALID_RESOURCE
                || err == NativeResult.ERR_CPP_CORE_UNHANDLED_EXCEPTION)
            {
                Log.Information($"Insufficient GPU resources to render {Build.nodeUnderConstruction.Resolution
                  }. Falling back to CPU {Sycl.FallbackDeviceInfo.DeviceName} ({Sycl.FallbackDeviceInfo.BackendName}).");
                ShadeIspc(p,
                  heightmap.Data,
                  DiffuseLight.Data,
                  ShadowMap.Data,
                  AmbientOcclusion.Data,
                  Light.R.Data,
                  Light.G.Data,
                  Light.B.Data,
                  indirectMap?.R.Data,
                  indirectMap?.G.Data,
                  indirectMap?.B.Data,
                  InteropBridge.defaultInteropBridge);
            }
        }

    }
}
