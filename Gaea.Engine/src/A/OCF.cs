/*
 * Computes per-pixel lighting for a square height map and stores it as interleaved RGB arrays. The
 * lighting combines a sun and sky color model, Lambert and glossy terms, ray-marched shadows,
 * traced or approximated sky visibility, and shadow accumulated over many days. Compute first
 * fixes the progress total and derives normals. It then runs the direct-light and shadow passes,
 * then the selected sky occlusion pass. When ZCU.D(this) holds, it shades every row through
 * ShadeJob, with ExposureJob rescaling the result when PCU.D(this) holds. The trace passes share
 * the instance fields size, fixedSize, heightScale, heightMap, normals and hits, and each pass
 * sets fixedSize and reallocates hits itself before tracing. The constructor calls SetSun, which
 * sets sunDirection and the current sun and sky colors that every later pass reads.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Gaea.Processors.Renderer;

namespace A
{
    internal sealed partial class OCF
    {
        /// <summary>
        /// Switches read by Compute and ShadeJob. directLight gates the Lambert, glossy and shadow
        /// passes, and shadows gates ComputeShadows and the Shadow factor. skyLight adds the sky
        /// term, and skyOcclusion chooses traced sky visibility over a constant.
        /// </summary>
        private bool directLight;
        private bool shadows;
        private bool skyLight;
        private bool skyOcclusion;
        /// <summary>
        /// Public field behind the Method property. Compute's two switches act only on Hemisphere
        /// and MultiResolution. Any other value skips sky tracing while the initial total and
        /// weight are still added to progress.
        /// </summary>
        public OcclusionMethod SelectedMethod;
        /// <summary>
        /// Side length of the square maps; every single-channel array here is indexed size * row +
        /// column. The coarser trace passes shift it down and later shift it back up, so code that
        /// runs between those steps sees the coarse size.
        /// </summary>
        private int size;
        /// <summary>
        /// Fixed copy of size that the marches compare coordinates against when wrapping at the
        /// edges. Each trace pass sets it from the current size before tracing, and nothing resets
        /// it afterward.
        /// </summary>
        private Fixed fixedSize;
        private float nextSize;
        /// <summary>
        /// Shared by Compute and the trace jobs. Totals are added up front in Compute, and the jobs
        /// advance it from many threads.
        /// </summary>
        private ProgressTracker progress;

        // RGB light maps
        public float[] Output;
        /// <summary>
        /// Output and GlossyOutput hold three interleaved floats per pixel, so they have size *
        /// size * 3 entries. For size 4, the pixel at row 2, column 1 starts at 2 * 4 * 3 + 1 * 3 =
        /// 27. Compute allocates each one only when it is null, so a later call reuses the existing
        /// buffers.
        /// </summary>
        public float[] GlossyOutput;

        /// <summary>
        /// Per-pixel Lambert term with size * size entries, written by ComputeDiffuseRow or
        /// SpecularJob and read by ShadeJob.
        /// </summary>
        public float[] Diffuse;
        /// <summary>
        /// Per-pixel highlight written by SpecularJob and blended in by ShadeJob when glossy is
        /// set; specularAux is allocated beside it in ComputeDiffuseAndSpecular.
        /// </summary>
        private float[] specular;
        private float[] specularAux;
        /// <summary>
        /// Filled by the sky occlusion passes from hits, or by ApproximateSkyOcclusion. ShadeJob
        /// reads it only when skyOcclusion is set.
        /// </summary>
        public float[] SkyVisibility;
        /// <summary>
        /// Per-pixel factor that multiplies direct light in ShadeJob. ComputeShadows and
        /// ComputeYearlyShadow each replace the array with a new one instead of clearing it.
        /// </summary>
        public float[] Shadow;

        private float softClipChromacity;
        private bool autoExposure;
        private bool render;
        /// <summary>
        /// Per-pixel integer accumulator shared by every ray of one pass. It is reallocated before
        /// each pass and updated through Interlocked, because parallel marches can land on the same
        /// cell. Each job's Normalize then turns it into floats.
        /// </summary>
        private int[] hits;
        /// <summary>
        /// Height map the marches sample, held as a reference rather than a copy. During Compute it
        /// points at the caller's array, and during the multi-level passes it points at a coarser
        /// level's array.
        /// </summary>
        private float[] heightMap;
        /// <summary>
        /// One normal per heightMap cell, built by ComputeNormals. MarchOcclusion, SpecularJob,
        /// ComputeDiffuseRow and ApproximationJob all index it as size * row + column, so it must
        /// match heightMap's resolution.
        /// </summary>
        private Vector3[] normals;
        private float smoothing;
        /// <summary>
        /// Set in Compute; the sky jobs trace only directions whose Z exceeds -horizon.
        /// </summary>
        private float horizon;
        /// <summary>
        /// Number of directions in the current pass. It feeds the normalization that turns hits
        /// into averages, so each pass sets it before computing that normalization.
        /// </summary>
        private int sampleCount;
        /// <summary>
        /// Vertical scale applied to each ray's Z step. It depends on size, so every change of size
        /// is followed by recomputing it from the same DNU, WDU, QOU and YOU expression.
        /// </summary>
        private float heightScale;
        /// <summary>
        /// Unit vector toward the sun, set by SetSun. Lambert, shadows, the specular half vector
        /// and the glossy scale all read it.
        /// </summary>
        private Vector3 sunDirection;
        private Vector3 wavelengths;
        /// <summary>
        /// Per-channel scattering set by SetSun: density divided by the fourth power of the scaled
        /// wavelengths. The inverse-fourth-power form is the one Rayleigh scattering follows.
        /// </summary>
        private Vector3 scattering;
        /// <summary>
        /// Both physical colors are kept even while physicalSky is off, so the PhysicalSky setter
        /// can switch to them without recomputing.
        /// </summary>
        private Vector3 physicalSkyColor;
        private Vector3 physicalSunColor;
        /// <summary>
        /// The colors actually used in shading. SetSun and the PhysicalSky setter choose them from
        /// either the physical pair or the fixed pair.
        /// </summary>
        private Vector3 skyColor;
        /// <summary>
        /// The user-set colors exposed by the SkyColor and SunColor properties.
        /// </summary>
        private Vector3 fixedSkyColor;
        private Vector3 sunColor;
        private Vector3 fixedSunColor;
        private int shadowSamples;
        private int skySamples;
        private int multiResolutionSamples;
        private int levels;
        private float sunSize;
        private bool physicalSky;
        private bool glossy;
        /// <summary>
        /// sunIntensity, skyIntensity, reflectance, glossy and autoExposure are not set by the
        /// constructor, so they stay zero or false until assigned.
        /// </summary>
        private float sunIntensity;
        private float skyIntensity;
        private float reflectance;
        private bool softClip;
        private float detailScale;
        private float exposure;
        private float density;
        private float haze;
        private float chappuisAbsorbtion;
        private float spectrumBlur;
        private float defaultColor;
        private float glossiness;
        private float azimuth;
        private float elevation;

        /// <summary>
        /// Sets every setting from KYU.D and KYU.dld results, then derives the sun. Density, Haze,
        /// Wavelengths and both fixed colors are assigned before SetSun because SetSun reads them
        /// to build scattering and to pick sunColor and skyColor. Calling SetSun earlier would
        /// derive the colors from zero fields.
        /// </summary>
        public OCF(int size)
        {
            directLight = KYU.D(15148) != 0;
            shadows = KYU.D(15152) != 0;
            skyLight = KYU.D(15156) != 0;
            skyOcclusion = KYU.D(15160) != 0;
            softClipChromacity = KYU.dld(15164);
            render = KYU.D(15168) != 0;
            smoothing = KYU.dld(15172);
            shadowSamples = KYU.D(15176);
            skySamples = KYU.D(15180);
            multiResolutionSamples = KYU.D(15184);
            levels = KYU.D(15188);
            sunSize = KYU.dld(15192);
            physicalSky = KYU.D(15196) != 0;
            softClip = KYU.D(15200) != 0;
            detailScale = KYU.dld(15204);
            exposure = KYU.dld(15208);
            chappuisAbsorbtion = KYU.dld(15212);
            spectrumBlur = KYU.dld(15216);
            defaultColor = KYU.dld(15220);
            glossiness = KYU.dld(15224);

            progress = new ProgressTracker();

            this.size = size;

            Density = KYU.dld(15228);
            Haze = KYU.dld(15232);
            Wavelengths = new Vector3(KYU.dld(15236), KYU.dld(15240), KYU.dld(15244));

            fixedSkyColor = new Vector3(KYU.dld(15248), KYU.dld(15252), KYU.dld(15256));
            fixedSunColor = new Vector3(KYU.dld(15260), KYU.dld(15264), KYU.dld(15268));
            elevation = KYU.dld(15272);
            azimuth = KYU.dld(15276);

            SetSun(azimuth, elevation);
        }

        public float SoftClipChromacity
        {
            get => softClipChromacity;
            set => softClipChromacity = value;
        }

        public bool AutoExposure
        {
            get => autoExposure;
            set => autoExposure = value;
        }

        public bool Render
        {
            get => render;
            set => render = value;
        }

        public float ChappuisAbsorbtion
        {
            get => chappuisAbsorbtion;
            set => chappuisAbsorbtion = value;
        }

        public float SpectrumBlur
        {
            get => spectrumBlur;
            set => spectrumBlur = value;
        }

        // switches
        public bool DirectLight
        {
            get => directLight;
            set => directLight = value;
        }

        public bool SkyLight
        {
            get => skyLight;
            set => skyLight = value;
        }

        public bool Shadows
        {
            get => shadows;
            set => shadows = value;
        }

        public bool SkyOcclusion
        {
            get => skyOcclusion;
            set => skyOcclusion = value;
        }

        /// <summary>
        /// Switching only re-chooses between color pairs that are already stored. The physical pair
        /// reflects the last SetSun, so a change to density, haze or wavelengths needs another
        /// SetSun to show. Here the fixed sky color is scaled by KYU.dld(12856), while SetSun
        /// scales whichever sky color it picks by KYU.dld(13188).
        /// </summary>
        public bool PhysicalSky
        {
            get => physicalSky;
            set
            {
                physicalSky = value;
                if (physicalSky)
                {
                    sunColor = physicalSunColor;
                    skyColor = physicalSkyColor;
                }
                else
                {
                    sunColor = fixedSunColor;
                    skyColor = fixedSkyColor * KYU.dld(12856);
                }
            }
        }

        public float DefaultColor
        {
            get => defaultColor;
            set => defaultColor = value;
        }

        public OcclusionMethod Method
        {
            get => SelectedMethod;
            set => SelectedMethod = value;
        }

        public int Size => size;

        public int ShadowSamples
        {
            get => shadowSamples;
            set => shadowSamples = value;
        }

        public float SunSize
        {
            get => sunSize;
            set => sunSize = value;
        }

        /// <summary>
        /// Density, Wavelengths and Haze are plain stores. SetSun is what turns them into
        /// scattering and colors, so new values affect shading only after the next SetSun.
        /// </summary>
        public float Density
        {
            get => density;
            set => density = value;
        }

        /// <summary>
        /// Reads and writes only the fixed color. The color used for shading, CurrentSkyColor,
        /// changes after the next SetSun or PhysicalSky assignment.
        /// </summary>
        public Vector3 SkyColor
        {
            get => fixedSkyColor;
            set => fixedSkyColor = value;
        }

        /// <summary>
        /// Same split as SkyColor: setting this leaves sunColor unchanged until SetSun or the
        /// PhysicalSky setter runs.
        /// </summary>
        public Vector3 SunColor
        {
            get => fixedSunColor;
            set => fixedSunColor = value;
        }

        public Vector3 CurrentSkyColor => skyColor;
        public Vector3 CurrentSunColor => sunColor;

        public float DetailScale
        {
            get => detailScale;
            set => detailScale = value;
        }

        public float Exposure
        {
            get => exposure;
            set => exposure = value;
        }

        public bool SoftClip
        {
            get => softClip;
            set => softClip = value;
        }

        public float SunIntensity
        {
            get => sunIntensity;
            set => sunIntensity = value;
        }

        public float SkyIntensity
        {
            get => skyIntensity;
            set => skyIntensity = value;
        }

        public int MultiResolutionSamples
        {
            get => multiResolutionSamples;
            set => multiResolutionSamples = value;
        }

        public int Levels
        {
            get => levels;
            set => levels = value;
        }

        public int SkySamples
        {
            get => skySamples;
            set => skySamples = value;
        }

        public float Smoothing
        {
            get => smoothing;
            set => smoothing = value;
        }

        public float Reflectance
        {
            get => reflectance;
            set => reflectance = value;
        }

        public bool Glossy
        {
            get => glossy;
            set => glossy = value;
        }

        public Vector3 Wavelengths
        {
            get => wavelengths;
            set => wavelengths = value;
        }

        public float Haze
        {
            get => haze;
            set => haze = value;
        }

        /// <summary>
        /// Each channel mixes only with its neighbors, using XCU.D(this) as the share passed
        /// between them. X takes from Y, Y takes from X and Z, and Z takes from Y, so X and Z never
        /// mix directly. The middle channel gives up a larger multiple of the share.
        /// </summary>
        private Vector3 BlurSpectrum(Vector3 color) => new Vector3(color.X * (KYU.dld(12860) - XCU.D(this)) + color.Y * XCU.D(this), color.X * XCU.D(this) + color.Y * (KYU.dld(12864) - KYU.dld(12868) * XCU.D(this)) + color.Z * XCU.D(this), color.Y * XCU.D(this) + color.Z * (KYU.dld(12872) - XCU.D(this)));

        /// <summary>
        /// Splits a fractional day into whole day and time of day, then calls the integer overload.
        /// For 100.25 the day is 100 and the hour is 0.25 times KYU.dld(12876).
        /// </summary>
        public static void SunPosition(float latitude, float day, out float azimuth, out float elevation) =>
            SunPosition(latitude, (int)day, (day - (int)day) * KYU.dld(12876), out azimuth, out elevation);

        /// <summary>
        /// Computes solar azimuth and elevation from latitude, day number and hour using standard
        /// solar geometry. Declination is a sine over the day number, and the hour angle is
        /// proportional to the hour's offset from a reference. Elevation and azimuth then follow
        /// from spherical trigonometry. Angles are multiplied by the factor named radians before
        /// the Math calls and divided by it afterward.
        /// </summary>
        public static void SunPosition(float latitude, int day, float hour, out float azimuth, out float elevation)
        {
            float radians, latitudeRadians, declination, hourAngle, hourAngleRadians, elevationRadians, azimuthRadians;

            radians = KYU.dld(12880);
            latitudeRadians = latitude * radians;
            // Declination is a sine of the offset day number, so it swings between plus and minus
            // KYU.dld(12884), converted with the same factor, over the cycle set by
            // KYU.dld(12888).
            declination = KYU.dld(12884) * (float)Math.Sin(KYU.dld(12888) * (KYU.dld(12892) + day) * radians) * radians;
            hourAngle = KYU.dld(12896) * (hour - KYU.dld(12900));
            hourAngleRadians = hourAngle * radians;
            // sin(elevation) = sin(declination) sin(latitude) + cos(declination) cos(latitude)
            // cos(hourAngle).
            elevationRadians = (float)Math.Asin(Math.Sin(declination) * Math.Sin(latitudeRadians) + Math.Cos(declination) * Math.Cos(latitudeRadians) * Math.Cos(hourAngleRadians));
            elevation = elevationRadians / radians;
            // At exactly this hour angle the azimuth is set directly and the acos step is skipped.
            if (hourAngle == KYU.dld(12904))
            {
                azimuth = KYU.dld(12908);
                return;
            }

            // Acos only returns angles from 0 to pi, so it cannot tell the two halves of the day
            // apart. The next test mirrors the result by subtracting it from KYU.dld(12916) once
            // hourAngle is past the threshold.
            azimuthRadians = (float)Math.Acos((Math.Sin(declination) * Math.Cos(latitudeRadians) - Math.Cos(declination) * Math.Sin(latitudeRadians) * Math.Cos(hourAngleRadians)) / Math.Cos(elevationRadians));
            azimuth = azimuthRadians / radians;
            if (hourAngle > KYU.dld(12912))
            {
                azimuth = KYU.dld(12916) - azimuth;
            }
        }

        // direction towards the given azimuth and elevation
        private Vector3 Direction(float azimuth, float elevation) => Vector3.Normalize(new Vector3((float)Math.Sin(KYU.dle(12972) * azimuth), -(float)Math.Cos(KYU.dle(12980) * azimuth), (float)Math.Tan(KYU.dle(12988) * elevation)));

        /// <summary>
        /// Derives everything that depends on the sun's position. It sets sunDirection, builds the
        /// physical sun color from air mass and scattering, and builds the physical sky color from
        /// optical depth, haze and ozone terms. It then picks the current pair of colors. It must
        /// run again after any change to density, haze, wavelengths or the fixed colors for shading
        /// to see them.
        /// </summary>
        public void SetSun(float azimuth, float elevation)
        {
            Vector3 densityVector, wavelengthPower;
            float sinElevation, airMass, multipleScattering, extinction, hazeFactor, depth;
            Vector3 skyOzone, sunOzone;
            float densityScale;
            Vector3 transmitted, secondary, sky;
            float peak;

            this.azimuth = azimuth;
            // An elevation exactly equal to the compared value is replaced before use, so the sine
            // and tangent below never receive that value.
            if (elevation == KYU.dld(12996))
            {
                elevation = KYU.dld(13000);
            }

            this.elevation = elevation;

            // The horizontal part, built from sin and cos of the scaled azimuth, has unit length,
            // and Z is the tangent of the scaled elevation. After normalizing, Z equals the sine
            // of that elevation and the horizontal part shrinks by its cosine.
            sunDirection = Direction(this.azimuth, this.elevation);
            densityVector = new Vector3(density);

            // wavelengths dependence
            wavelengthPower = Wavelengths * KYU.dld(13004);
            // The two squarings give the fourth power of the scaled wavelengths.
            wavelengthPower *= wavelengthPower;
            wavelengthPower *= wavelengthPower;
            scattering = densityVector / wavelengthPower;

            sinElevation = (float)Math.Sin(KYU.dle(13008) * this.elevation);
            // Relative air mass grows as sinElevation falls. Without the exponential term added to
            // the sine, the plain reciprocal would diverge as sinElevation approaches zero.
            airMass = KYU.dld(13016) / (sinElevation + KYU.dld(13020) * (float)Math.Exp(KYU.dle(13024) * sinElevation));
            // Above the threshold the air mass is replaced by a tanh curve, which levels off. This
            // keeps sun colors near the horizon bounded instead of following the steep rise of the
            // raw value.
            airMass = airMass > KYU.dld(13032) ? KYU.dld(13036) + KYU.dld(13040) * (float)Math.Tanh((airMass - KYU.dld(13044)) / KYU.dld(13048)) : airMass;
            airMass *= KYU.dld(13052);
            // Beer-Lambert attenuation per channel: each channel is exp(-airMass * scattering).
            // The channel with the largest scattering therefore fades first as airMass grows.
            physicalSunColor = new Vector3((float)Math.Exp(-airMass * scattering.X), (float)Math.Exp(-airMass * scattering.Y), (float)Math.Exp(-airMass * scattering.Z));

            multipleScattering = KYU.dld(13056);
            extinction = KYU.dld(13060);
            hazeFactor = KYU.dld(13064);
            // Optical depth of the sky path, built from the same sine-of-elevation shape as the
            // air mass. Below it is rescaled by density and reused.
            depth = KYU.dld(13068) + KYU.dld(13072) / ((KYU.dld(13076) + sinElevation) * KYU.dld(13080) + KYU.dld(13084) * (float)Math.Exp(KYU.dle(13088) * (KYU.dld(13096) + sinElevation) * KYU.dle(13100)));
            // The ozone factor from CCU.D(this) dims the first two channels over the combined sky
            // path; the third channel gets a constant.
            skyOzone = new Vector3((float)Math.Exp(-CCU.D(this) * KYU.dld(13108) * (depth + airMass)), (float)Math.Exp(-CCU.D(this) * (depth + airMass)), KYU.dld(13112));

            // The sun's own path uses airMass alone, and the result is folded into
            // physicalSunColor.
            sunOzone = new Vector3((float)Math.Exp(-CCU.D(this) * KYU.dld(13116) * airMass), (float)Math.Exp(-CCU.D(this) * airMass), KYU.dld(13120));
            physicalSunColor *= sunOzone;

            densityScale = density / KYU.dld(13124);
            // depth / (K + depth * densityScale) saturates: once depth * densityScale dominates
            // the denominator, depth stops growing in proportion.
            depth = KYU.dld(13128) * depth / (KYU.dld(13132) + depth * densityScale);
            // Per-channel transmission along the sky path, with haze added equally to every
            // channel's scattering. One minus this gives the scattered part.
            transmitted = new Vector3((float)Math.Exp(KYU.dld(13136) * depth * (scattering.X + hazeFactor * haze)), (float)Math.Exp(KYU.dld(13140) * depth * (scattering.Y + hazeFactor * haze)), (float)Math.Exp(KYU.dld(13144) * depth * (scattering.Z + hazeFactor * haze)));
            Vector3 scattered = Vector3.One - transmitted;
            // A second-order term scales the scattered light by scattering plus haze and then
            // fades with exp(-depth * multipleScattering), so it weighs most on short paths.
            secondary = scattered * (scattering + new Vector3(hazeFactor * haze)) * new Vector3(KYU.dld(13148));
            secondary *= new Vector3((float)Math.Exp(-depth * multipleScattering));
            sky = scattered + secondary;
            // Extinction along the path, then ozone, dim the summed sky per channel.
            sky *= new Vector3((float)Math.Exp(-extinction * depth * scattering.X), (float)Math.Exp(-extinction * depth * scattering.Y), (float)Math.Exp(-extinction * depth * scattering.Z));
            sky *= skyOzone;
            // Dividing by the first channel keeps the sun's hue and removes its overall level. The
            // guard skips the division when X equals the compared value.
            if (physicalSunColor.X != KYU.dld(13152))
            {
                physicalSunColor /= physicalSunColor.X;
            }

            // Dividing by the largest channel brings that channel to one and keeps only the hue;
            // the brightness is applied next.
            peak = Math.Max(sky.X, Math.Max(sky.Y, sky.Z));
            if (peak != KYU.dld(13156))
            {
                sky /= peak;
            }

            // Brightness is restored as an exponential of an air-mass-shaped term, with haze
            // entering through hazeFactor * haze.
            sky *= (float)Math.Exp(KYU.dld(13160) * (KYU.dld(13164) / (sinElevation + KYU.dld(13168) * (float)Math.Exp(KYU.dle(13172) * sinElevation))) + KYU.dld(13180) - hazeFactor * haze * KYU.dld(13184));
            physicalSkyColor = sky * KYU.dld(13188);

            if (physicalSky)
            {
                sunColor = physicalSunColor;
                skyColor = sky;
            }
            else
            {
                sunColor = fixedSunColor;
                skyColor = fixedSkyColor;
            }

            // Both branches end with this factor, so a fixed sky color gets the same
            // KYU.dld(13188) scaling as physicalSkyColor.
            skyColor *= KYU.dld(13188);
        }

        /// <summary>
        /// Runs the whole lighting pipeline for one height map and an optional albedo with three
        /// floats per pixel. The progress total is summed first from the same switches that later
        /// choose the passes, so the advances from all passes add up to it. Normals come before any
        /// pass, direct light and shadows come before sky occlusion, and all of them finish before
        /// ShadeJob combines the maps.
        /// </summary>
        public void Compute(float[] heights, float[] albedo)
        {
            int total;
            float weight;
            double sumSquares, sum, glossySumSquares, glossySum;
            int row;

            ShadeJob shade = new ShadeJob();
            shade.owner = this;
            shade.albedo = albedo;

            // Each AddTotal below corresponds to a later Advance, or to a job that advances once
            // per sample.
            progress.Reset();
            if (directLight)
            {
                progress.AddTotal(Fixed.One);
                if (shadows)
                {
                    // Shadow tracing advances once per sample, so its share is RingSampleCount of
                    // the quality setting.
                    progress.AddTotal(MCU.D(RingSampleCount(shadowSamples)));
                }
            }

            if (skyLight && skyOcclusion)
            {
                total = KYU.D(13268);
                weight = KYU.dld(13272);
                switch (SelectedMethod)
                {
                    case OcclusionMethod.Hemisphere:
                        total = skySamples;
                        weight = KYU.dld(13280);
                        break;
                    case OcclusionMethod.MultiResolution:
                        progress.AddTotal(MCU.D(KYU.D(13284)));
                        total = multiResolutionSamples;
                        // For MultiResolution the weight is divided by a power of two that grows
                        // with levels, then squared; the & mask bounds the shift amount. When
                        // levels is not above KYU.D(13288), the weight is KYU.dld(13292).
                        weight = levels > KYU.D(13288) ? KYU.dld(13296) / (KYU.D(13300) << (levels - KYU.D(13304) & KYU.D(13308))) : KYU.dld(13292);
                        weight *= weight;
                        break;
                }

                // Sky tracing's share is its sample count times that weight.
                progress.AddTotal(ACU.D(RCF.D(total) * weight));
            }

            progress.AddTotal(MCU.D(KYU.D(13312)));

            // These fields describe the full-resolution map the passes start from. The multi-level
            // pass changes them while it runs and restores them before returning.
            nextSize = NextAfter(size, KYU.dld(13316));
            heightScale = DNU.D(WDU.D(YOU.D())) / (QOU.D(WDU.D(YOU.D())) * size);
            horizon = KYU.dld(13324);
            // Only the reference is stored, so the caller's heights are read in place by every
            // parallel march until Compute returns.
            heightMap = heights;

            // The outputs exist only when ZCU.D(this) holds, and ShadeJob writes them only inside
            // the same check further down.
            if (ZCU.D(this))
            {
                if (Output == null)
                {
                    Output = IVB.D(size * size * 3);
                }

                if (GlossyOutput == null && glossy)
                {
                    GlossyOutput = IVB.D(size * size * 3);
                }
            }

            // Normals are built once at full resolution and shared by the diffuse, specular and
            // occlusion passes.
            normals = ComputeNormals(heights);

            // The glossy path fills Diffuse and specular together. Otherwise only Diffuse is
            // computed, and specular is left as it was.
            if (directLight)
            {
                if (!glossy)
                {
                    ComputeDiffuse();
                }
                else
                {
                    ComputeDiffuseAndSpecular();
                }

                // Matches the AddTotal(Fixed.One) added for direct light.
                progress.Advance(Fixed.One);

                if (shadows)
                {
                    ComputeShadows();
                }
            }

            if (skyLight && skyOcclusion)
            {
                switch (SelectedMethod)
                {
                    case OcclusionMethod.Hemisphere:
                        ComputeSkyOcclusion();
                        break;
                    case OcclusionMethod.MultiResolution:
                        ComputeMultiResolutionSkyOcclusion();
                        break;
                }
            }

            if (ZCU.D(this))
            {
                // Each of the four sum arrays has one slot per row, so parallel rows never write
                // the same element.
                shade.luminanceSquares = SXB.D(size);
                shade.luminance = SXB.D(size);
                shade.glossyLuminanceSquares = SXB.D(size);
                shade.glossyLuminance = SXB.D(size);

                // Shading runs last because ShadeJob reads Diffuse, specular, Shadow and
                // SkyVisibility together.
                Parallel.For(0, size, shade.Row);

                progress.Advance(MCU.D(KYU.D(13344)));

                // When PCU.D(this) holds, ShadeJob skipped exposure and soft clip and stored
                // luminance sums instead. This block turns those sums into a scale and applies
                // exposure afterward.
                if (PCU.D(this))
                {
                    ExposureJob normalize = new ExposureJob();
                    normalize.shade = shade;

                    // average
                    sumSquares = KYU.dle(13348);
                    sum = KYU.dle(13356);
                    glossySumSquares = KYU.dle(13364);
                    glossySum = KYU.dle(13372);
                    row = KYU.D(13380);
                    // Row partial sums are added serially, in row order, so the total does not
                    // depend on thread timing.
                    while (row < size)
                    {
                        sumSquares += normalize.shade.luminanceSquares[row];
                        sum += normalize.shade.luminance[row];
                        if (glossy)
                        {
                            glossySumSquares += normalize.shade.glossyLuminanceSquares[row];
                            glossySum += normalize.shade.glossyLuminance[row];
                        }

                        row += KYU.D(13384);
                    }

                    // sumSquares / sum is the luminance-weighted mean luminance. Two pixels with
                    // luma 1 and 3 give (1 + 9) / (1 + 3) = 2.5, and the scale is KYU.dle(13388)
                    // divided by 2.5. A zero sum, such as an all-black image, falls back to a
                    // scale of one.
                    normalize.scale = sum != 0 ? (float)(KYU.dle(13388) / (sumSquares / sum)) : 1f;
                    normalize.glossyScale = glossySum != 0 ? (float)(KYU.dle(13396) / (glossySumSquares / glossySum)) : 1f;

                    // ExposureJob rescales the rows in place, and only after every row's sums have
                    // been read.
                    Parallel.For(0, size, normalize.Row);
                }
            }

            // Finish runs even when ZCU.D(this) is false and nothing was shaded.
            progress.Finish();
        }

        /// <summary>
        /// Accumulates sun visibility over a range of days at one latitude into Shadow. Sun
        /// directions are sampled with jitter across the range and each is weighted by atmospheric
        /// attenuation. They are traced on a coarser copy of the map. The result is brought back up
        /// through the XCF level and smoothed. size, heightMap and heightScale are restored, while
        /// normals and hits stay at the coarse resolution.
        /// </summary>
        public void ComputeYearlyShadow(float[] heights, int firstDay, int lastDay, float latitude)
        {
            YearlyShadowJob job;
            float path, extinction;
            Random random;
            float jitter;
            float[] fullHeights;
            XCF level;
            int sample;
            float sunElevation, sunAzimuth, position, day, sinElevation, airMass;

            job = new YearlyShadowJob();
            job.owner = this;

            nextSize = NextAfter(size, KYU.dld(13456));
            heightScale = DNU.D(WDU.D(YOU.D())) / (QOU.D(WDU.D(YOU.D())) * size);
            heightMap = heights;

            // Swapping makes the day range independent of argument order.
            if (firstDay > lastDay)
            {
                int swap = firstDay;
                firstDay = lastDay;
                lastDay = swap;
            }

            // The sample count is derived from the day span, then saturates through KYU.dld(13464)
            // * n / (KYU.dld(13468) + n). That form grows with n and levels off toward
            // KYU.dld(13464) for long spans, and the cast truncates.
            sampleCount = lastDay - firstDay + KYU.D(13460);
            sampleCount = (int)(KYU.dld(13464) * sampleCount / (KYU.dld(13468) + sampleCount));

            job.directions = EXB.D(sampleCount);
            job.weights = IVB.D(sampleCount);
            // path is the fourth power of a product of two constants, the same
            // inverse-fourth-power form SetSun uses for wavelengths, and extinction is density
            // divided by it.
            path = KYU.dld(13472) * KYU.dld(13476);
            path *= path;
            path *= path;
            extinction = density / path;
            random = new Random();
            jitter = KYU.dld(13480);
            sample = KYU.D(13484);
            while (sample < sampleCount)
            {
                // Each jitter mixes a new random value with the previous one before scaling, so
                // positions are not evenly spaced. A new Random per call also makes the pattern
                // differ between runs.
                jitter = ((float)random.NextDouble() + jitter) * KYU.dld(13488);
                position = sample + jitter;
                // position / sampleCount spreads the sample indices across the whole day range.
                day = firstDay + (lastDay - firstDay + KYU.D(13492)) * position / sampleCount;

                SunPosition(latitude, day, out sunAzimuth, out sunElevation);

                job.directions[sample] = Direction(sunAzimuth, sunElevation);

                sinElevation = (float)Math.Sin(KYU.dle(13496) * sunElevation);
                // The sine is floored at KYU.dld(13504) before the air-mass formula, so lower
                // elevations all get the weight of that floor.
                sinElevation = Math.Max(sinElevation, KYU.dld(13504));
                airMass = KYU.dld(13508) / (sinElevation + KYU.dld(13512) * (float)Math.Exp(KYU.dle(13516) * sinElevation));

                // Beer-Lambert weight: a longer air path gives a smaller exp(-airMass *
                // extinction), so days with a low sun count less in the accumulated result.
                job.weights[sample] = (float)Math.Exp(-airMass * extinction);
                sample += KYU.D(13524);
            }

            // Every direction shares one pixel offset, unlike ComputeShadows, where each sample
            // carries its own.
            job.offset = new Vector2(KYU.dld(13528), KYU.dld(13532));
            // The caller's map is kept so it can be restored at the end.
            fullHeights = heightMap;

            // trace at a lower resolution
            level = new XCF(heightMap, (Vector3[])null, size);
            // The first level is built at full size before size is shifted down; everything traced
            // after this uses the coarse size.
            size = size >> KYU.D(13536);

            level = new XCF(level);
            level.D();

            // nextSize and heightScale must follow the coarse size before any tracing.
            nextSize = NextAfter(size, KYU.dld(13540));
            heightScale = DNU.D(WDU.D(YOU.D())) / (QOU.D(WDU.D(YOU.D())) * size);

            heightMap = level.ym;
            Shadow = IVB.D(size * size);
            normals = ComputeNormals(heightMap);
            // Shadow, normals and hits are all allocated at the coarse size, so the march indices
            // stay inside them.
            hits = VXB.D(size * size);

            // Dividing by the sample count lets Normalize turn the weighted totals into an average
            // over directions.
            job.normalization = KYU.dld(13544) / (sampleCount * KYU.dld(13548));

            fixedSize = MCU.D(size);

            heightMap = level.ym;
            // Every direction is traced before any pixel is converted, because Normalize reads
            // totals that any trace may add to, and Parallel.For returns only once all are done.
            Parallel.For(0, sampleCount, job.Trace);
            Parallel.For(0, hits.Length, job.Normalize);

            // The coarse Shadow is handed to the level, and size is shifted back up before
            // level.U() runs. Smooth then works on level.yl's yo array at the restored width.
            level.yo = Shadow;
            size = size << KYU.D(13560);
            level.U();

            level = level.yl;
            Shadow = Smooth(level.yo, size);

            // restore full resolution
            heightMap = fullHeights;
            // With size restored, nextSize and heightScale return to their full-resolution values
            // for later passes.
            nextSize = NextAfter(size, KYU.dld(13564));
            heightScale = DNU.D(WDU.D(YOU.D())) / (QOU.D(WDU.D(YOU.D())) * size);
        }

        /// <summary>
        /// Traces sky directions from RCF.dpu over the full-resolution map and stores the weighted
        /// visibility per pixel in SkyVisibility. The count is taken from the returned array, so it
        /// can differ from skySamples.
        /// </summary>
        private void ComputeSkyOcclusion()
        {
            SkyOcclusionJob job;
            int samples, count;

            job = new SkyOcclusionJob();
            job.owner = this;

            fixedSize = MCU.D(size);
            samples = skySamples;

            job.directions = RCF.dpu(samples);
            count = job.directions.Length;

            // One offset is shared by all directions.
            job.offset = new Vector2(KYU.dld(13644));
            SkyVisibility = IVB.D(size * size);
            hits = VXB.D(size * size);
            sampleCount = count;
            job.normalization = KYU.dld(13648) / (sampleCount * KYU.dld(13652));
            // Traces run in parallel over directions, and the per-pixel Normalize pass starts only
            // after all of them have returned.
            Parallel.For(0, count, job.Trace);
            Parallel.For(0, hits.Length, job.Normalize);
        }

        /// <summary>
        /// Computes sky visibility at a coarser level and brings it back up. The first loop shifts
        /// size down once per level, builds a coarser XCF from the previous one and scales the
        /// progress step. The coarse map gets fresh normals, and the directions are traced there.
        /// The second loop shifts size back up while walking job.level through level.yl. heightMap,
        /// normals, nextSize and heightScale are restored to full resolution at the end.
        /// </summary>
        private void ComputeMultiResolutionSkyOcclusion()
        {
            MultiResolutionJob job;
            int samples, count, levelCount;
            float[] fullHeights;
            Vector3[] fullNormals;
            XCF root;
            float step;
            int down, up;

            job = new MultiResolutionJob();
            job.owner = this;

            samples = multiResolutionSamples;
            job.directions = RCF.dpu(samples);
            count = job.directions.Length;

            job.offset = new Vector2(KYU.dld(13664));
            levelCount = levels;
            sampleCount = count;
            fullHeights = heightMap;
            fullNormals = normals;
            // root wraps the full-resolution map and normals, and job.level then moves down
            // through newly built levels.
            root = new XCF(heightMap, normals, size);
            job.level = root;
            step = KYU.dld(13668);

            down = KYU.D(13672);
            while (down < levelCount)
            {
                size = size >> KYU.D(13676);
                job.level = new XCF(job.level);
                job.level.D();
                // step is scaled once per level, and each Trace advances progress by it instead of
                // Fixed.One.
                step *= KYU.dld(13680);
                down += KYU.D(13684);
            }

            progress.Advance(MCU.D(KYU.D(13688)));

            job.step = new Fixed(step);
            heightMap = job.level.ym;
            // Normals are rebuilt from the coarse map because MarchOcclusion indexes them with the
            // coarse size.
            normals = ComputeNormals(heightMap);
            fixedSize = MCU.D(size);

            progress.Advance(MCU.D(KYU.D(13692)));
            // CopyNormalZ copies each coarse normal's Z into level.yp before tracing.
            Parallel.For(0, size, job.CopyNormalZ);

            progress.Advance(MCU.D(KYU.D(13700)));

            SkyVisibility = IVB.D(size * size);
            // Buffers and scales are all set at the coarse size before any trace; hits and
            // SkyVisibility need size * size entries at this resolution.
            heightScale = DNU.D(WDU.D(YOU.D())) / (QOU.D(WDU.D(YOU.D())) * size);
            nextSize = NextAfter(size, KYU.dld(13704));
            hits = VXB.D(size * size);
            sampleCount = count;

            job.normalization = KYU.dld(13708) / (sampleCount * KYU.dld(13712));
            // Same trace-then-normalize order as the single-level pass.
            Parallel.For(0, count, job.Trace);
            Parallel.For(0, hits.Length, job.Normalize);

            progress.Advance(MCU.D(KYU.D(13724)));

            // The coarse result and its map are stored on the level before the second loop walks
            // up.
            job.level.yo = SkyVisibility;
            job.level.yn = job.level.ym;

            // join the levels back up
            up = KYU.D(13728);
            // Each pass shifts size up before calling level.O(), then moves job.level to level.yl.
            while (up < levelCount)
            {
                size = size << KYU.D(13732);
                job.level.O();
                job.level = job.level.yl;
                up += KYU.D(13736);
            }

            progress.Advance(MCU.D(KYU.D(13740)));

            // The full-resolution map and normals are put back, because later shading indexes
            // normals at full size.
            heightMap = fullHeights;
            normals = fullNormals;
            // SkyVisibility now refers to the yo array of the level reached after the loop.
            SkyVisibility = job.level.yo;

            nextSize = NextAfter(size, KYU.dld(13744));
            heightScale = DNU.D(WDU.D(YOU.D())) / (QOU.D(WDU.D(YOU.D())) * size);
        }

        /// <summary>
        /// Estimates sky visibility without tracing. Four UQF.D results on the height map, with
        /// widths equal to size times different factors, are weighted and summed. The height's
        /// difference from that sum, the relief, is combined with a slope term from the normals to
        /// give SkyVisibility.
        /// </summary>
        private void ApproximateSkyOcclusion()
        {
            ApproximationJob job;
            float[] fine, medium, coarse, broad, relief;

            job = new ApproximationJob();
            job.owner = this;

            // An existing SkyVisibility array is reused, so it must already have size * size
            // entries.
            if (SkyVisibility == null)
            {
                SkyVisibility = IVB.D(size * size);
            }

            UQF blur = new UQF();
            fine = blur.D(heightMap, size, size * KYU.dld(13748), KYU.D(13752));
            medium = blur.D(heightMap, size, size * KYU.dld(13756), KYU.D(13760));
            coarse = blur.D(heightMap, size, size * KYU.dld(13764), KYU.D(13768));
            broad = blur.D(heightMap, size, size * KYU.dld(13772), KYU.D(13776));
            // Each result is weighted, and the four are then added pairwise into one field.
            fine = Scale(fine, KYU.dld(13780), size);
            medium = Scale(medium, KYU.dld(13784), size);
            coarse = Scale(coarse, KYU.dld(13788), size);
            broad = Scale(broad, KYU.dld(13792), size);
            relief = Add(fine, medium, size);
            coarse = Add(coarse, broad, size);
            relief = Add(relief, coarse, size);
            // relief is the height minus the weighted combination, so it is positive where a point
            // stands above that combination.
            job.relief = Subtract(heightMap, relief, size);
            // scale inverts the ratio heightScale uses, QOU over DNU instead of DNU over QOU, and
            // drops the division by size.
            job.scale = KYU.dld(13796) * QOU.D(WDU.D(YOU.D())) / DNU.D(WDU.D(YOU.D()));
            job.slopes = IVB.D(size * size);
            // Slope finishes for every row before Visibility starts, because Visibility reads
            // slopes; the two Parallel.For calls run in that order.
            Parallel.For(0, size, job.Slope);
            Parallel.For(0, size, job.Visibility);
        }

        private void ComputeDiffuse()
        {
            if (Diffuse == null)
            {
                Diffuse = IVB.D(size * size);
            }

            Parallel.For(0, size, ComputeDiffuseRow);
        }

        /// <summary>
        /// Fills Diffuse and specular in one pass using the half vector between the sun and a fixed
        /// view direction. Buffers are allocated only when null and are reused afterward.
        /// </summary>
        private void ComputeDiffuseAndSpecular()
        {
            SpecularJob job;
            Vector3 view;

            job = new SpecularJob();
            job.owner = this;
            view = new Vector3(KYU.dld(13812), KYU.dld(13816), KYU.dld(13820));

            if (Diffuse == null)
            {
                Diffuse = IVB.D(size * size);
            }

            if (specular == null)
            {
                specular = IVB.D(size * size);
            }

            if (specularAux == null)
            {
                specularAux = IVB.D(size * size);
            }

            // Normalized sum of the sun and view directions; SpecularJob takes its dot product
            // with each normal.
            job.halfVector = Vector3.Normalize(sunDirection + view);
            Parallel.For(0, size, job.Row);
        }

        /// <summary>
        /// Converts a ring count to a sample count. Values below KYU.D(13828) are negated. Others
        /// follow KYU.D(13832) + KYU.D(13836) * (KYU.D(13840) + rings) * rings, which grows with
        /// the square of rings, like the ring loop in ComputeShadows, where ring r holds samples in
        /// proportion to r.
        /// </summary>
        private int RingSampleCount(int rings)
        {
            if (rings < KYU.D(13828))
            {
                return -rings;
            }

            return KYU.D(13832) + KYU.D(13836) * (KYU.D(13840) + rings) * rings;
        }

        /// <summary>
        /// Traces shadows from the sun into Shadow with one of three sample sets: a larger fixed
        /// offset pattern, a smaller one, or rings of directions spread over the sun's disc. Each
        /// sample pairs a direction with a pixel offset. hits counts per pixel how often a sample's
        /// march counted that cell, and Normalize divides by the sample count.
        /// </summary>
        private void ComputeShadows()
        {
            int quality;
            Vector2[] largePattern, smallPattern;
            float spread;
            Vector3 tangent, bitangent;
            Random random;
            int index, rings, first, second, ring, step;
            float angle;
            Vector3 direction;
            Vector2 offset;
            int ray;

            ShadowJob job = new ShadowJob();
            job.owner = this;

            quality = shadowSamples;
            // The two fixed patterns set every direction to sunDirection and vary only the pixel
            // offset, so they spread samples across a pixel rather than across the sun's disc.
            if (quality == KYU.D(13844))
            {
                sampleCount = KYU.D(13852);
                largePattern = LXB.D(KYU.D(13856));
                largePattern[KYU.D(13860)] = new Vector2(KYU.dld(13864), KYU.dld(13868));
                largePattern[KYU.D(13872)] = new Vector2(KYU.dld(13876), KYU.dld(13880));
                largePattern[KYU.D(13884)] = new Vector2(KYU.dld(13888), KYU.dld(13892));
                largePattern[KYU.D(13896)] = new Vector2(KYU.dld(13900), KYU.dld(13904));
                largePattern[KYU.D(13908)] = new Vector2(KYU.dld(13912), KYU.dld(13916));
                largePattern[KYU.D(13920)] = new Vector2(KYU.dld(13924), KYU.dld(13928));
                largePattern[KYU.D(13932)] = new Vector2(KYU.dld(13936), KYU.dld(13940));
                largePattern[KYU.D(13944)] = new Vector2(KYU.dld(13948), KYU.dld(13952));
                job.offsets = largePattern;
                job.directions = EXB.D(sampleCount);
                first = KYU.D(13956);
                while (first < sampleCount)
                {
                    job.directions[first] = sunDirection;
                    first += KYU.D(13960);
                }
            }
            else if (quality == KYU.D(13848))
            {
                sampleCount = KYU.D(13964);
                smallPattern = LXB.D(KYU.D(13968));
                smallPattern[KYU.D(13972)] = new Vector2(KYU.dld(13976), KYU.dld(13980));
                smallPattern[KYU.D(13984)] = new Vector2(KYU.dld(13988), KYU.dld(13992));
                smallPattern[KYU.D(13996)] = new Vector2(KYU.dld(14000), KYU.dld(14004));
                smallPattern[KYU.D(14008)] = new Vector2(KYU.dld(14012), KYU.dld(14016));
                job.offsets = smallPattern;
                job.directions = EXB.D(sampleCount);
                second = KYU.D(14020);
                while (second < sampleCount)
                {
                    job.directions[second] = sunDirection;
                    second += KYU.D(14024);
                }
            }
            else
            {
                // Ring sampling: one center sample, then rings of jittered directions around
                // sunDirection.
                sampleCount = RingSampleCount(quality);
                // spread is how far along sunDirection each disc point is pushed. A larger spread
                // makes the disc relatively smaller after normalizing, so the cone of directions
                // narrows. A sunSize equal to the compared value uses a fixed spread instead of
                // the tangent.
                spread = sunSize == KYU.dld(14028) ? KYU.dld(14048) : (float)Math.Tan((KYU.dle(14032) - sunSize) * KYU.dle(14040));
                job.directions = EXB.D(sampleCount);
                job.offsets = LXB.D(sampleCount);
                // tangent and bitangent span the plane perpendicular to sunDirection, and disc
                // points are placed in that plane.
                tangent = Vector3.Cross(sunDirection, Vector3.UnitZ);
                tangent = Vector3.Normalize(tangent);
                bitangent = Vector3.Cross(sunDirection, tangent);
                bitangent = Vector3.Normalize(bitangent);
                random = new Random();
                index = KYU.D(14052);
                job.offsets[index] = new Vector2(KYU.dld(14056));
                job.directions[index] = sunDirection;
                index += KYU.D(14060);
                rings = quality;

                // rings of samples around the sun's disc
                ring = KYU.D(14068);
                // Ring r runs steps while step < KYU.D(14100) * r, so outer rings hold more
                // samples. index keeps counting across rings, so the arrays sized by
                // RingSampleCount must cover the center sample plus every ring step.
                while (ring <= rings)
                {
                    step = KYU.D(14072);
                    while (step < KYU.D(14100) * ring)
                    {
                        // Dividing by ring lets the extra steps of outer rings fill the same range
                        // of angle; the random part jitters each sample within its step.
                        angle = (step + KYU.dld(14076) * (float)random.NextDouble()) / ring * KYU.dld(14080);
                        // The disc point's radius is ring / rings, so the outermost ring lies at
                        // radius one in the tangent plane.
                        direction = tangent * (float)ring * (float)Math.Cos(angle) / (float)rings + bitangent * (float)ring * (float)Math.Sin(angle) / (float)rings;
                        offset = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
                        // SquareNormalize moves the circle point onto the square boundary, Rotate
                        // applies a fixed 2x2 transform, and the scale and shift turn the result
                        // into this sample's pixel offset.
                        job.offsets[index] = Rotate(SquareNormalize(offset)) * KYU.dld(14084) + new Vector2(KYU.dld(14088));
                        // Adding sunDirection * spread before normalizing tilts the disc point
                        // around the sun.
                        direction += sunDirection * spread;
                        job.directions[index] = Vector3.Normalize(direction);
                        index += KYU.D(14092);
                        step += KYU.D(14096);
                    }

                    ring += KYU.D(14104);
                }
            }

            // Shadow and hits start fresh at the current size. Dividing the constant by
            // sampleCount makes each pixel end as an average over samples.
            Shadow = IVB.D(size * size);
            hits = VXB.D(size * size);
            job.normalization = KYU.dld(14108) / sampleCount;
            fixedSize = MCU.D(size);

            // With at least one sample per processor, each task traces a whole direction.
            // Otherwise every direction's marches are listed first and traced one by one, so the
            // work splits into many small tasks.
            if (sampleCount >= Environment.ProcessorCount)
            {
                Parallel.For(0, sampleCount, job.Trace);
            }
            else
            {
                // too few samples to keep all cores busy, split into single rays
                ShadowRayJob rays = new ShadowRayJob();
                rays.job = job;
                rays.rays = new List<ShadowRay>();
                ray = KYU.D(14116);
                while (ray < sampleCount)
                {
                    // CollectShadowRays records the same marches TraceShadow would start, so both
                    // paths produce the same hits.
                    CollectShadowRays(rays.job.directions[ray], rays.job.offsets[ray], ref rays.rays);
                    ray += KYU.D(14120);
                }

                // Rays are independent, and the hits updates are atomic, so the order rays run in
                // does not change the counts.
                Parallel.For(0, rays.rays.Count, rays.Trace);
            }

            // Parallel.For returns only after every trace, so Normalize reads complete totals.
            Parallel.For(0, hits.Length, job.Normalize);
        }

        /// <summary>
        /// Marches one shadow direction across the whole map. The larger of |X| and |Y| picks the
        /// main axis, and the step is divided by it so that axis moves one whole cell per
        /// iteration. One march starts per line across the other axis, from the side chosen by the
        /// sign of the step.
        /// </summary>
        private void TraceShadow(Vector3 direction, Vector2 offset)
        {
            Fixed startX, startY;
            Vector3 step, magnitude;
            Fixed stepY;
            int first, second;
            Fixed stepX;
            int third, fourth;

            startX = ACU.D(offset.X);
            startY = ACU.D(offset.Y);
            // The march runs against the light direction. Only Z is scaled by heightScale, so the
            // height change per cell follows size.
            step = -direction;
            step.Z *= heightScale;
            magnitude = Vector3.Abs(direction);
            if (magnitude.X > magnitude.Y)
            {
                // After this division |step.X| is one, so step.Y and step.Z are the changes per
                // cell moved along X.
                step /= magnitude.X;
                stepY = ACU.D(step.Y);
                if (step.X > KYU.dld(14304))
                {
                    first = KYU.D(14308);
                    while (first < size)
                    {
                        MarchShadow(startX, HCU.D(first, startY), Fixed.One, stepY, step.Z);
                        first += KYU.D(14312);
                    }
                }
                else
                {
                    second = KYU.D(14316);
                    while (second < size)
                    {
                        // For a negative step the march starts from JCU.D(fixedSize, Fixed.One)
                        // combined with startX and steps by ICU.D(Fixed.One) instead of Fixed.One.
                        MarchShadow(RCU.D(JCU.D(fixedSize, Fixed.One), startX), HCU.D(second, startY), ICU.D(Fixed.One), stepY, step.Z);
                        second += KYU.D(14320);
                    }
                }
            }
            else
            {
                step /= magnitude.Y;
                stepX = ACU.D(step.X);
                if (step.Y > KYU.dld(14324))
                {
                    third = KYU.D(14328);
                    while (third < size)
                    {
                        MarchShadow(HCU.D(third, startX), startY, stepX, Fixed.One, step.Z);
                        third += KYU.D(14332);
                    }
                }
                else
                {
                    fourth = KYU.D(14336);
                    while (fourth < size)
                    {
                        MarchShadow(HCU.D(fourth, startX), RCU.D(JCU.D(fixedSize, Fixed.One), startY), stepX, ICU.D(Fixed.One), step.Z);
                        fourth += KYU.D(14340);
                    }
                }
            }
        }

        /// <summary>
        /// Records each march TraceShadow would run as a ShadowRay instead of running it. Its
        /// starts, steps and loop bounds must stay identical to TraceShadow's for the two shadow
        /// paths to agree.
        /// </summary>
        private void CollectShadowRays(Vector3 direction, Vector2 offset, ref List<ShadowRay> rays)
        {
            Fixed startX, startY;
            Vector3 step, magnitude;
            Fixed stepY;
            int first, second;
            Fixed stepX;
            int third, fourth;

            startX = ACU.D(offset.X);
            startY = ACU.D(offset.Y);
            step = -direction;
            step.Z *= heightScale;
            magnitude = Vector3.Abs(direction);
            if (magnitude.X > magnitude.Y)
            {
                step /= magnitude.X;
                stepY = ACU.D(step.Y);
                if (step.X > KYU.dld(14400))
                {
                    first = KYU.D(14404);
                    while (first < size)
                    {
                        rays.Add(new ShadowRay(startX, HCU.D(first, startY), Fixed.One, stepY, step.Z));
                        first += KYU.D(14408);
                    }
                }
                else
                {
                    second = KYU.D(14412);
                    while (second < size)
                    {
                        rays.Add(new ShadowRay(RCU.D(JCU.D(fixedSize, Fixed.One), startX), HCU.D(second, startY), ICU.D(Fixed.One), stepY, step.Z));
                        second += KYU.D(14416);
                    }
                }
            }
            else
            {
                step /= magnitude.Y;
                stepX = ACU.D(step.X);
                if (step.Y > KYU.dld(14420))
                {
                    third = KYU.D(14424);
                    while (third < size)
                    {
                        rays.Add(new ShadowRay(HCU.D(third, startX), startY, stepX, Fixed.One, step.Z));
                        third += KYU.D(14428);
                    }
                }
                else
                {
                    fourth = KYU.D(14432);
                    while (fourth < size)
                    {
                        rays.Add(new ShadowRay(HCU.D(fourth, startX), RCU.D(JCU.D(fixedSize, Fixed.One), startY), stepX, ICU.D(Fixed.One), step.Z));
                        fourth += KYU.D(14436);
                    }
                }
            }
        }

        /// <summary>
        /// Same line layout as TraceShadow, but each line runs MarchOcclusion, which adds weighted
        /// terms instead of counting.
        /// </summary>
        private void TraceOcclusion(Vector3 direction, Vector2 offset, float weight = 1.0f)
        {
            Fixed startX, startY;
            Vector3 step, magnitude;
            Fixed stepY;
            int first, second;
            Fixed stepX;
            int third, fourth;

            startX = ACU.D(offset.X);
            startY = ACU.D(offset.Y);
            step = -direction;
            step.Z *= heightScale;
            magnitude = Vector3.Abs(direction);
            if (magnitude.X > magnitude.Y)
            {
                step /= magnitude.X;
                stepY = ACU.D(step.Y);
                if (step.X > KYU.dld(14500))
                {
                    first = KYU.D(14504);
                    while (first < size)
                    {
                        MarchOcclusion(startX, HCU.D(first, startY), Fixed.One, stepY, step.Z, direction, weight);
                        first += KYU.D(14508);
                    }
                }
                else
                {
                    second = KYU.D(14512);
                    while (second < size)
                    {
                        MarchOcclusion(RCU.D(JCU.D(fixedSize, Fixed.One), startX), HCU.D(second, startY), ICU.D(Fixed.One), stepY, step.Z, direction, weight);
                        second += KYU.D(14516);
                    }
                }
            }
            else
            {
                step /= magnitude.Y;
                stepX = ACU.D(step.X);
                if (step.Y > KYU.dld(14520))
                {
                    third = KYU.D(14524);
                    while (third < size)
                    {
                        MarchOcclusion(HCU.D(third, startX), startY, stepX, Fixed.One, step.Z, direction, weight);
                        third += KYU.D(14528);
                    }
                }
                else
                {
                    fourth = KYU.D(14532);
                    while (fourth < size)
                    {
                        MarchOcclusion(HCU.D(fourth, startX), RCU.D(JCU.D(fixedSize, Fixed.One), startY), stepX, ICU.D(Fixed.One), step.Z, direction, weight);
                        fourth += KYU.D(14536);
                    }
                }
            }
        }

        /// <summary>
        /// Walks one line of cells, keeping ray as a running envelope that moves by stepZ per cell.
        /// A cell whose terrain rises above the envelope replaces it and counts one hit. When the
        /// march crosses an edge, its coordinates wrap to the opposite side and the envelope is
        /// re-seeded there, so terrain from before the wrap has no effect after it.
        /// </summary>
        private void MarchShadow(Fixed x, Fixed y, Fixed stepX, Fixed stepY, float stepZ)
        {
            float terrain, ray;
            int remaining;

            // The envelope starts one step behind the first cell, from the bilinear height there
            // plus stepZ; each wrap below re-seeds it the same way.
            terrain = SampleHeight(TCU.D(JCU.D(x, stepX)), TCU.D(JCU.D(y, stepY))) + stepZ;
            ray = terrain;
            // The countdown from size bounds the march, so a line stops after a fixed number of
            // cells even though wrapping would let it go on indefinitely.
            remaining = size;
            while (remaining > KYU.D(14608))
            {
                remaining -= KYU.D(14604);

                // wrap around the edges
                if (LCU.D(y, Fixed.Zero))
                {
                    y = RCU.D(y, fixedSize);
                    ray = SampleHeight(TCU.D(JCU.D(x, stepX)), TCU.D(JCU.D(y, stepY))) + stepZ;
                }
                else if (ECU.D(y, fixedSize))
                {
                    y = JCU.D(y, fixedSize);
                    ray = SampleHeight(TCU.D(JCU.D(x, stepX)), TCU.D(JCU.D(y, stepY))) + stepZ;
                }

                if (LCU.D(x, Fixed.Zero))
                {
                    x = RCU.D(x, fixedSize);
                    ray = SampleHeight(TCU.D(JCU.D(x, stepX)), TCU.D(JCU.D(y, stepY))) + stepZ;
                }
                else if (ECU.D(x, fixedSize))
                {
                    x = JCU.D(x, fixedSize);
                    ray = SampleHeight(TCU.D(JCU.D(x, stepX)), TCU.D(JCU.D(y, stepY))) + stepZ;
                }

                // Terrain at the current position is sampled bilinearly through TCU.D of x and y.
                terrain = SampleHeight(TCU.D(x), TCU.D(y));
                if (ray < terrain)
                {
                    ray = terrain;
                    // hits is shared by every march running in parallel, so the increment is
                    // atomic; the cell index is built from QCU.D of y and x.
                    Interlocked.Increment(ref hits[size * QCU.D(ref y) + QCU.D(ref x)]);
                }

                x = RCU.D(x, stepX);
                y = RCU.D(y, stepY);
                ray += stepZ;
            }
        }

        /// <summary>
        /// Occlusion form of MarchShadow with the same envelope, wrap and countdown rules. A cell
        /// above the envelope adds weight times the dot product of its normal with direction, so
        /// cells facing the direction contribute most.
        /// </summary>
        private void MarchOcclusion(Fixed x, Fixed y, Fixed stepX, Fixed stepY, float stepZ, Vector3 direction, float weight = 1.0f)
        {
            float terrain, ray;
            int remaining;

            terrain = SampleHeight(TCU.D(JCU.D(x, stepX)), TCU.D(JCU.D(y, stepY))) + stepZ;
            ray = terrain;
            remaining = size;
            while (remaining > KYU.D(14624))
            {
                remaining -= KYU.D(14620);

                // wrap around the edges
                if (LCU.D(y, Fixed.Zero))
                {
                    y = RCU.D(y, fixedSize);
                    ray = SampleHeight(TCU.D(JCU.D(x, stepX)), TCU.D(JCU.D(y, stepY))) + stepZ;
                }
                else if (ECU.D(y, fixedSize))
                {
                    y = JCU.D(y, fixedSize);
                    ray = SampleHeight(TCU.D(JCU.D(x, stepX)), TCU.D(JCU.D(y, stepY))) + stepZ;
                }

                if (LCU.D(x, Fixed.Zero))
                {
                    x = RCU.D(x, fixedSize);
                    ray = SampleHeight(TCU.D(JCU.D(x, stepX)), TCU.D(JCU.D(y, stepY))) + stepZ;
                }
                else if (ECU.D(x, fixedSize))
                {
                    x = JCU.D(x, fixedSize);
                    ray = SampleHeight(TCU.D(JCU.D(x, stepX)), TCU.D(JCU.D(y, stepY))) + stepZ;
                }

                // Terrain is read straight from heightMap at the integer cell, not bilinearly as
                // in MarchShadow.
                terrain = heightMap[size * QCU.D(ref y) + QCU.D(ref x)];
                if (ray < terrain)
                {
                    ray = terrain;
                    // Interlocked.Add needs an int, so the float contribution is scaled by
                    // KYU.dld(14616) and truncated toward zero. Anything under one unit after
                    // scaling is dropped, and a normal facing away from direction gives a negative
                    // value.
                    Interlocked.Add(ref hits[size * QCU.D(ref y) + QCU.D(ref x)], (int)(KYU.dld(14616) * (weight * Vector3.Dot(normals[size * QCU.D(ref y) + QCU.D(ref x)], direction))));
                }

                x = RCU.D(x, stepX);
                y = RCU.D(y, stepY);
                ray += stepZ;
            }
        }

        // bilinear height lookup
        private float SampleHeight(float x, float y)
        {
            int row, nextRow, column, nextColumn;
            float fractionX, fractionY;

            // Bilinear lookup clamped to the map: after the shift, the integer parts pick row and
            // column and the remainders blend the four neighbors. For x of 5.25 after the shift,
            // column is 5 and fractionX is 0.25. Coordinates outside the range are replaced with
            // edge rows and columns, so sampling never wraps.
            x -= KYU.dld(14676);
            y -= KYU.dld(14680);
            row = (int)y;
            column = (int)x;
            // Rows below KYU.D(14684), and rows too close to the far edge, are replaced with fixed
            // rows, so out-of-range positions read edge cells instead of indexing past the array.
            if (row < KYU.D(14684))
            {
                row = KYU.D(14688);
                nextRow = KYU.D(14692);
            }
            else if (row < size - KYU.D(14696))
            {
                nextRow = row + KYU.D(14700);
            }
            else
            {
                row = size - KYU.D(14704);
                nextRow = size - KYU.D(14708);
            }

            if (column < KYU.D(14712))
            {
                column = KYU.D(14716);
                nextColumn = KYU.D(14720);
            }
            else if (column < size - KYU.D(14724))
            {
                nextColumn = column + KYU.D(14728);
            }
            else
            {
                column = size - KYU.D(14732);
                nextColumn = size - KYU.D(14736);
            }

            fractionX = x - column;
            fractionY = y - row;
            // Blends along x on both rows, then between the two rows by fractionY.
            return (heightMap[size * row + column] * (KYU.dld(14740) - fractionX) + heightMap[size * row + nextColumn] * fractionX) * (KYU.dld(14744) - fractionY) + (heightMap[size * nextRow + column] * (KYU.dld(14748) - fractionX) + heightMap[size * nextRow + nextColumn] * fractionX) * fractionY;
        }

        // bilinear splat into the shadow map
        private void Splat(float x, float y, float value, Vector3 direction)
        {
            int row, nextRow, column, nextColumn;
            float fractionX, fractionY;

            // Spreads value into the four Shadow cells around a point with the same shift,
            // clamping and bilinear weights as SampleHeight. The += updates are not atomic, so
            // calls must not run concurrently on shared cells.
            x -= KYU.dld(14752);
            y -= KYU.dld(14756);
            row = (int)y;
            column = (int)x;
            if (row < KYU.D(14760))
            {
                row = KYU.D(14764);
                nextRow = KYU.D(14768);
            }
            else if (row < size - KYU.D(14772))
            {
                nextRow = row + KYU.D(14776);
            }
            else
            {
                row = size - KYU.D(14780);
                nextRow = size - KYU.D(14784);
            }

            if (column < KYU.D(14788))
            {
                column = KYU.D(14792);
                nextColumn = KYU.D(14796);
            }
            else if (column < size - KYU.D(14800))
            {
                nextColumn = column + KYU.D(14804);
            }
            else
            {
                column = size - KYU.D(14808);
                nextColumn = size - KYU.D(14812);
            }

            fractionX = x - column;
            fractionY = y - row;

            Shadow[size * row + column] += value * (KYU.dld(14816) - fractionX) * (KYU.dld(14820) - fractionY);
            Shadow[size * row + nextColumn] += value * fractionX * (KYU.dld(14824) - fractionY);
            Shadow[size * nextRow + column] += value * (KYU.dld(14828) - fractionX) * fractionY;
            Shadow[size * nextRow + nextColumn] += value * fractionX * fractionY;
        }

        /// <summary>
        /// One-dimensional form of SampleHeight down a fixed column, blending two rows with the
        /// same clamping.
        /// </summary>
        private float SampleColumn(int column, float y)
        {
            int row, nextRow;
            float fraction;

            y -= KYU.dld(14880);
            row = (int)y;
            if (row < KYU.D(14884))
            {
                row = KYU.D(14888);
                nextRow = KYU.D(14892);
            }
            else if (row < size - KYU.D(14896))
            {
                nextRow = row + KYU.D(14900);
            }
            else
            {
                row = size - KYU.D(14904);
                nextRow = size - KYU.D(14908);
            }

            fraction = y - row;
            return heightMap[size * row + column] * (KYU.dld(14912) - fraction) + heightMap[size * nextRow + column] * fraction;
        }

        /// <summary>
        /// Adds value to two rows of one column, split by the fractional position. Rows are clamped
        /// with Max and Min rather than with the branches SampleColumn uses.
        /// </summary>
        private void SplatColumn(int column, float y, float value)
        {
            int row, nextRow;
            float fraction;

            y -= KYU.dld(14916);
            row = Math.Max(KYU.D(14920), (int)y);
            nextRow = Math.Min(row + KYU.D(14924), size - KYU.D(14928));
            fraction = y - row;
            Shadow[size * row + column] += value * (KYU.dld(14932) - fraction);
            Shadow[size * nextRow + column] += value * fraction;
        }

        /// <summary>
        /// Inverse of SplatColumn for the same column, y and value: it subtracts the same two
        /// weighted shares.
        /// </summary>
        private void UnsplatColumn(int column, float y, float value)
        {
            int row, nextRow;
            float fraction;

            y -= KYU.dld(14936);
            row = Math.Max(KYU.D(14940), (int)y);
            nextRow = Math.Min(row + KYU.D(14944), size - KYU.D(14948));
            fraction = y - row;
            Shadow[size * row + column] -= value * (KYU.dld(14952) - fraction);
            Shadow[size * nextRow + column] -= value * fraction;
        }

        /// <summary>
        /// Shadow is cloned into bbd before ZXF.D runs per row, so bbd and Shadow are separate
        /// arrays while the rows run.
        /// </summary>
        private void BlurShadow()
        {
            ZXF job = new ZXF();
            job.bbe = this;
            job.bbd = Shadow.Clone() as float[];
            Parallel.For(0, size, job.D);
        }

        /// <summary>
        /// O starts as a copy of values, then AXF.D runs once per row index below width; the method
        /// returns O, not values.
        /// </summary>
        private float[] Smooth(float[] values, int width)
        {
            AXF job = new AXF();
            job.bbf = values;
            job.bbg = width;
            job.O = job.bbf.Clone() as float[];
            Parallel.For(0, job.bbg, job.D);
            return job.O;
        }

        /// <summary>
        /// Same setup as Smooth, using IXF.
        /// </summary>
        private float[] Refine(float[] values, int width)
        {
            IXF job = new IXF();
            job.bbh = values;
            job.bbi = width;
            job.O = job.bbh.Clone() as float[];
            Parallel.For(0, job.bbi, job.D);
            return job.O;
        }

        /// <summary>
        /// Allocates one normal per height and runs HXF.D per row below size. bbl is built from the
        /// same QOU, DNU and size terms as heightScale, so heights must be laid out as size * size.
        /// </summary>
        private Vector3[] ComputeNormals(float[] heights)
        {
            HXF job = new HXF();
            job.bbj = this;
            job.bbk = heights;
            job.bbm = EXB.D(job.bbk.Length);
            job.bbl = new Vector3(-QOU.D(WDU.D(YOU.D())), QOU.D(WDU.D(YOU.D())), DNU.D(WDU.D(YOU.D())) / size);
            Parallel.For(0, size, job.D);
            return job.bbm;
        }

        /// <summary>
        /// Scale, Subtract, Add, Multiply, Max, Min and Invert share one shape: a new output of the
        /// input's length, width rows processed in parallel, and Vector&lt;float&gt;.Count lanes
        /// per step. Arrays must be width by width, with width a multiple of the lane count.
        /// Otherwise a row's last vector reaches into the next row, and on the final row the
        /// Vector&lt;float&gt; constructor throws.
        /// </summary>
        private float[] Scale(float[] values, float factor, int width)
        {
            ScaleJob job = new ScaleJob();
            job.input = values;
            job.width = width;
            job.factor = factor;
            job.output = IVB.D(job.input.Length);
            job.lanes = Vector<float>.Count;
            Parallel.For(0, job.width, job.Row);
            return job.output;
        }

        private float[] Subtract(float[] values, float[] other, int width)
        {
            SubtractJob job = new SubtractJob();
            job.input = values;
            job.width = width;
            job.other = other;
            job.output = IVB.D(job.input.Length);
            job.lanes = Vector<float>.Count;
            Parallel.For(0, job.width, job.Row);
            return job.output;
        }

        private float[] Add(float[] values, float[] other, int width)
        {
            AddJob job = new AddJob();
            job.input = values;
            job.width = width;
            job.other = other;
            job.output = IVB.D(job.input.Length);
            job.lanes = Vector<float>.Count;
            Parallel.For(0, job.width, job.Row);
            return job.output;
        }

        private float[] Multiply(float[] values, float[] other, int width)
        {
            MultiplyJob job = new MultiplyJob();
            job.input = values;
            job.width = width;
            job.other = other;
            job.output = IVB.D(job.input.Length);
            job.lanes = Vector<float>.Count;
            Parallel.For(0, job.width, job.Row);
            return job.output;
        }

        private float[] Max(float[] values, float[] other, int width)
        {
            MaxJob job = new MaxJob();
            job.input = values;
            job.width = width;
            job.other = other;
            job.output = IVB.D(job.input.Length);
            job.lanes = Vector<float>.Count;
            Parallel.For(0, job.width, job.Row);
            return job.output;
        }

        private float[] Min(float[] values, float[] other, int width)
        {
            MinJob job = new MinJob();
            job.input = values;
            job.width = width;
            job.other = other;
            job.output = IVB.D(job.input.Length);
            job.lanes = Vector<float>.Count;
            Parallel.For(0, job.width, job.Row);
            return job.output;
        }

        private float[] Invert(float[] values, int width)
        {
            InvertJob job = new InvertJob();
            job.input = values;
            job.width = width;
            job.output = IVB.D(job.input.Length);
            job.lanes = Vector<float>.Count;
            Parallel.For(0, job.width, job.Row);
            return job.output;
        }

        // normalizes vector to be in range from -1 to 1 for each axis
        private Vector2 SquareNormalize(Vector2 value)
        {
            Vector2 magnitude;

            magnitude = Vector2.Abs(value);
            // Dividing by the larger absolute component places the point on the square from -1 to
            // 1: (0.6, -0.8) becomes (0.75, -1). A zero vector gives NaN components.
            return value / (float)Math.Max(magnitude.X, magnitude.Y);
        }

        /// <summary>
        /// Applies a fixed 2x2 matrix built from four KYU.dld constants.
        /// </summary>
        private Vector2 Rotate(Vector2 value)
        {
            return new Vector2(KYU.dld(15000) * value.X - KYU.dld(15004) * value.Y, KYU.dld(15008) * value.X + KYU.dld(15012) * value.Y);
        }

        /// <summary>
        /// O is a new array of the input's length, filled by YCF.D once per row index below width.
        /// </summary>
        private float[] Transform(float[] values, int width)
        {
            YCF job = new YCF();
            job.bcj = values;
            job.bck = width;
            job.O = IVB.D(job.bcj.Length);
            Parallel.For(0, job.bck, job.D);
            return job.O;
        }

        /// <summary>
        /// Each row job keeps lane-wise maxima and minima in its own slot. The rows are then folded
        /// serially into one vector, and its lanes into single values, so no lock is needed. Both
        /// the row jobs and this fold take their seeds from KYU.dld.
        /// </summary>
        private void MinMax(float[] values, int width, out float max, out float min)
        {
            MinMaxJob job;
            Vector<float> maxima, minima;
            float[] maxLanes, minLanes;
            int row, lane;

            job = new MinMaxJob();
            job.input = values;
            job.width = width;
            job.lanes = Vector<float>.Count;
            min = KYU.dld(15020);
            max = KYU.dld(15024);
            job.maxima = TXB.D(job.width);
            job.minima = TXB.D(job.width);
            Parallel.For(0, job.width, job.Row);
            maxima = new Vector<float>(KYU.dld(15032));
            minima = new Vector<float>(KYU.dld(15036));
            row = KYU.D(15040);
            while (row < job.width)
            {
                maxima = Vector.Max<float>(maxima, job.maxima[row]);
                minima = Vector.Min<float>(minima, job.minima[row]);
                row += 1;
            }

            maxLanes = IVB.D(job.lanes);
            minLanes = IVB.D(job.lanes);
            // Copying into arrays of job.lanes entries exposes each lane for the final scalar
            // fold.
            maxima.CopyTo(maxLanes);
            minima.CopyTo(minLanes);
            lane = KYU.D(15044);
            while (lane < job.lanes)
            {
                max = Math.Max(max, maxLanes[lane]);
                min = Math.Min(min, minLanes[lane]);
                lane += KYU.D(15048);
            }
        }

        /// <summary>
        /// Returns the float next to value in the direction of toward by stepping its bit pattern
        /// through FloatBits. NaN in either argument returns their sum, which is NaN, and equal
        /// arguments return toward.
        /// </summary>
        public static float NextAfter(float value, float toward = float.MaxValue)
        {
            FloatBits bits = default(FloatBits);
            if (float.IsNaN(value) || float.IsNaN(toward))
            {
                return value + toward;
            }

            if (value == toward)
            {
                return toward;
            }

            // Bits is written first and Value then overwrites the same four bytes, so Bits ends up
            // holding value's pattern.
            bits.Bits = KYU.D(15100);
            bits.Value = value;
            // A value equal to the compared constant instead has its bits set to KYU.D(15108).
            // That value is returned, negated when toward is not above KYU.dld(15112).
            if (value == KYU.dld(15104))
            {
                bits.Bits = KYU.D(15108);
                if (!(toward > KYU.dld(15112)))
                {
                    return -bits.Value;
                }

                return bits.Value;
            }

            // adjust the float value by stepping its integer representation
            if (value > KYU.dld(15116) == toward > value)
            {
                // IEEE 754 floats are sign and magnitude, so adding to the bit pattern moves the
                // value away from zero and subtracting moves it toward zero, whatever the sign.
                // The test pairs which side of KYU.dld(15116) value lies on with whether toward is
                // above value to choose the direction.
                bits.Bits += KYU.D(15120);
            }
            else
            {
                bits.Bits -= KYU.D(15124);
            }

            return bits.Value;
        }

        private void Fill<T>(T[] values, T value)
        {
            int index;
            index = KYU.D(15128);
            while (index < values.Length)
            {
                values[index] = value;
                index += KYU.D(15132);
            }
        }

        /// <summary>
        /// Lock-free float add, needed because Interlocked has no float add. The loop reads target,
        /// tries to swap in the sum, and retries with whatever value another thread left. If target
        /// changed from 1 to 3 between the read and the exchange, CompareExchange returns 3, which
        /// differs from the expected 1, so the next pass adds to 3.
        /// </summary>
        public static void AtomicAdd(ref float target, float value)
        {
            float current, expected, updated;
            current = target;
            do
            {
                expected = current;
                updated = expected + value;
                current = Interlocked.CompareExchange(ref target, updated, expected);
            } while (current != expected);
        }

        /// <summary>
        /// Lambert term per pixel: the dot product of normal and sun direction, floored at
        /// KYU.dld(15140) so faces turned away do not drop below that value.
        /// </summary>
        private void ComputeDiffuseRow(int row)
        {
            int start, column;
            float lambert;
            start = row * size;
            column = KYU.D(15136);
            while (column < size)
            {
                lambert = Vector3.Dot(normals[start + column], sunDirection);
                lambert = Math.Max(lambert, KYU.dld(15140));
                Diffuse[start + column] = lambert;
                column += KYU.D(15144);
            }
        }

        /// <summary>
        /// One shadow march recorded by CollectShadowRays, holding exactly the arguments
        /// MarchShadow takes so ShadowRayJob can replay it.
        /// </summary>
        private struct ShadowRay
        {
            public Fixed X, Y, StepX, StepY;
            public float StepZ;

            public ShadowRay(Fixed x, Fixed y, Fixed stepX, Fixed stepY, float stepZ)
            {
                X = x;
                Y = y;
                StepX = stepX;
                StepY = stepY;
                StepZ = stepZ;
            }
        }

        /// <summary>
        /// Tracks completion as Fixed totals. Callers add expected work with AddTotal, jobs report
        /// from many threads with Advance, and Reset and Finish call DTF.D.
        /// </summary>
        private sealed class ProgressTracker
        {
            private Fixed total;
            private Fixed done;

            public ProgressTracker() => Reset();

            /// <summary>
            /// Static, so reports from every tracker instance go through one lock.
            /// </summary>
            private static object sync = new object();

            public void Reset()
            {
                total = MCU.D(KYU.D(90460));
                done = MCU.D(KYU.D(90464));
                DTF.D(KYU.dle(90468));
            }

            public void AddTotal(Fixed amount) => HJB.D(ref total, amount);

            public void Advance(Fixed amount)
            {
                Fixed current;
                object gate;
                bool taken;

                current = HJB.D(ref done, amount);
                // Only advances whose result passes the mask test reach DTF.I, which limits how
                // often reporting runs; the lock serializes those reports.
                if ((TJB.D(ref current) & KYU.D(90476)) == 0)
                {
                    gate = sync;
                    taken = false;
                    try
                    {
                        Monitor.Enter(gate, ref taken);
                        DTF.I(TJB.D(ref done), TJB.D(ref total));
                    }
                    finally
                    {
                        if (taken)
                        {
                            Monitor.Exit(gate);
                        }
                    }
                }
            }

            public void Finish()
            {
                DTF.D(KYU.dle(90484));
            }
        }

        /// <summary>
        /// Combines the per-pixel maps into Output and, when glossy is set, GlossyOutput. Row
        /// writes only its own row of the outputs and its own slot of the four sum arrays, so rows
        /// run in parallel without locks.
        /// </summary>
        private sealed class ShadeJob
        {
            public OCF owner;
            public float[] albedo;
            public double[] luminanceSquares;
            public double[] luminance;
            public double[] glossyLuminanceSquares;
            public double[] glossyLuminance;

            public ShadeJob()
            {
            }

            internal void Row(int row)
            {
                int pixel, channel;
                Vector3 light;
                int column;
                Vector3 color;
                double luma, weight, glossyLuma, glossyWeight;

                pixel = row * owner.size;
                // pixel indexes the single-channel maps, and channel indexes the three-float
                // outputs and albedo; both advance together across the row.
                channel = row * owner.size * 3;
                column = 0;
                while (column < owner.size)
                {
                    // Without albedo every pixel uses a gray of LJB.D(owner). With albedo, it must
                    // hold three floats per pixel in the same layout as Output.
                    color = albedo == null ? new Vector3(LJB.D(owner)) : new Vector3(albedo[channel], albedo[channel + 1], albedo[channel + 2]);
                    light = Vector3.Zero;
                    if (owner.directLight)
                    {
                        light = color;
                        // Direct light is albedo times Lambert times sun color and intensity.
                        // Shadow dims it only when shadows is on, which matches when Compute
                        // builds Shadow.
                        light *= owner.Diffuse[pixel] * owner.sunColor * owner.sunIntensity;
                        if (owner.shadows)
                        {
                            light *= owner.Shadow[pixel];
                        }
                    }

                    if (owner.skyLight)
                    {
                        // Sky light adds albedo times sky color and intensity, scaled by
                        // SkyVisibility when traced occlusion is on and by a constant otherwise.
                        light += color * owner.skyIntensity * owner.skyColor * (owner.skyOcclusion ? owner.SkyVisibility[pixel] : KYU.dld(90508));
                    }

                    // When PCU.D(owner) holds, each pixel's luma is weighted by itself, so the row
                    // keeps sums of luma squared and luma for Compute's exposure scale, and
                    // exposure and soft clip are left to ExposureJob. Otherwise they are applied
                    // here.
                    if (PCU.D(owner))
                    {
                        luma = light.X * KYU.dle(90512) + light.Y * KYU.dle(90520) + light.Z * KYU.dle(90528);
                        weight = luma;
                        luminanceSquares[row] += weight * luma;
                        luminance[row] += weight;
                    }
                    else
                    {
                        light *= owner.exposure;
                        if (owner.softClip)
                        {
                            light = FCF.D(light, EJB.D(owner));
                        }
                    }

                    owner.Output[channel++] = light.X;
                    owner.Output[channel++] = light.Y;
                    owner.Output[channel++] = light.Z;

                    if (owner.glossy)
                    {
                        // channel moves back three so the glossy color lands in GlossyOutput at
                        // the pixel position just written in Output.
                        channel -= 3;
                        light = Vector3.Zero;
                        if (owner.directLight)
                        {
                            light = color;
                            // Glossy direct light blends the diffuse albedo light toward the gray
                            // specular value by glossiness, before sun color, intensity and shadow
                            // are applied.
                            light = owner.sunColor * owner.sunIntensity * Vector3.Lerp(light * owner.Diffuse[pixel], new Vector3(owner.specular[pixel]), owner.glossiness);
                            if (owner.shadows)
                            {
                                light *= owner.Shadow[pixel];
                            }
                        }

                        if (owner.skyLight)
                        {
                            // In the glossy output the traced sky term is also shaped by the
                            // normal's Z, so upward-facing cells get a different share than steep
                            // ones.
                            light += color * owner.skyIntensity * owner.skyColor * (owner.skyOcclusion ? owner.SkyVisibility[pixel] * (KYU.dld(90556) + owner.normals[pixel].Z * KYU.dld(90560)) : KYU.dld(90552));
                        }

                        // The whole glossy term is scaled by KYU.dld(90564) minus KYU.dld(90568)
                        // times the square of the sun's Z, so it changes with sun height and is
                        // the same for plus and minus Z.
                        light *= KYU.dld(90564) - KYU.dld(90568) * (owner.sunDirection.Z * owner.sunDirection.Z);

                        if (PCU.D(owner))
                        {
                            glossyLuma = light.X * KYU.dld(90572) + light.Y * KYU.dld(90576) + light.Z * KYU.dld(90580);
                            glossyWeight = glossyLuma;
                            glossyLuminanceSquares[row] += glossyWeight * glossyLuma;
                            glossyLuminance[row] += glossyWeight;
                        }
                        else
                        {
                            light *= owner.exposure;
                            if (owner.softClip)
                            {
                                light = FCF.D(light, EJB.D(owner));
                            }
                        }

                        owner.GlossyOutput[channel++] = light.X;
                        owner.GlossyOutput[channel++] = light.Y;
                        owner.GlossyOutput[channel++] = light.Z;
                    }

                    pixel += 1;
                    column += 1;
                }
            }
        }

        /// <summary>
        /// Second pass of the exposure path. It multiplies every Output color by scale and
        /// exposure, applies soft clip when enabled, and does the same for GlossyOutput with
        /// glossyScale. Together with ShadeJob's other branch, this gives each pixel exposure and
        /// soft clip exactly once.
        /// </summary>
        private sealed class ExposureJob
        {
            public float scale, glossyScale;
            public ShadeJob shade;

            public ExposureJob()
            {
            }

            internal void Row(int row)
            {
                int channel;
                Vector3 color;
                int column;

                channel = row * shade.owner.size * 3;
                column = 0;
                while (column < shade.owner.size)
                {
                    color = new Vector3(shade.owner.Output[channel], shade.owner.Output[channel + 1], shade.owner.Output[channel + 2]);
                    color *= scale;
                    color *= shade.owner.exposure;
                    if (shade.owner.softClip)
                    {
                        color = FCF.D(color, EJB.D(shade.owner));
                    }

                    shade.owner.Output[channel++] = color.X;
                    shade.owner.Output[channel++] = color.Y;
                    shade.owner.Output[channel++] = color.Z;
                    if (shade.owner.glossy)
                    {
                        channel -= 3;
                        color = new Vector3(shade.owner.GlossyOutput[channel], shade.owner.GlossyOutput[channel + 1], shade.owner.GlossyOutput[channel + 2]);
                        color *= glossyScale;
                        color *= shade.owner.exposure;
                        if (shade.owner.softClip)
                        {
                            color = FCF.D(color, EJB.D(shade.owner));
                        }

                        shade.owner.GlossyOutput[channel++] = color.X;
                        shade.owner.GlossyOutput[channel++] = color.Y;
                        shade.owner.GlossyOutput[channel++] = color.Z;
                    }

                    column += 1;
                }
            }
        }

        /// <summary>
        /// Per-direction trace and per-pixel conversion for ComputeYearlyShadow; weights holds each
        /// direction's attenuation.
        /// </summary>
        private sealed class YearlyShadowJob
        {
            public Vector3[] directions;
            public OCF owner;
            public Vector2 offset;
            public float[] weights;
            public float normalization;

            public YearlyShadowJob()
            {
            }

            internal void Trace(int index)
            {
                // Directions that fail the Z test, or whose X and Y both equal the compared
                // values, are not traced. Progress still advances, so the count matches the
                // samples.
                if (directions[index].Z > KYU.dld(90708))
                {
                    if (directions[index].X != KYU.dld(90712) || directions[index].Y != KYU.dld(90716))
                    {
                        owner.TraceOcclusion(directions[index], offset, weights[index]);
                    }
                }

                owner.progress.Advance(Fixed.One);
            }

            /// <summary>
            /// Converts one pixel's weighted total into Shadow.
            /// </summary>
            internal void Normalize(int index)
            {
                owner.Shadow[index] = owner.hits[index] * normalization;
            }
        }

        /// <summary>
        /// Job for ComputeSkyOcclusion: each direction above -horizon is traced with a constant
        /// weight, and progress advances once per direction.
        /// </summary>
        private sealed class SkyOcclusionJob
        {
            public Vector3[] directions;
            public OCF owner;
            public Vector2 offset;
            public float normalization;

            public SkyOcclusionJob()
            {
            }

            internal void Trace(int index)
            {
                if (directions[index].Z > -owner.horizon)
                {
                    if (directions[index].X != KYU.dld(90720) || directions[index].Y != KYU.dld(90724))
                    {
                        owner.TraceOcclusion(directions[index], offset, KYU.dld(90728));
                    }
                }

                owner.progress.Advance(Fixed.One);
            }

            internal void Normalize(int index)
            {
                owner.SkyVisibility[index] = owner.hits[index] * normalization;
            }
        }

        /// <summary>
        /// Job for ComputeMultiResolutionSkyOcclusion. level is the coarse XCF whose yp receives
        /// the normals' Z values, and step is the progress each direction advances.
        /// </summary>
        private sealed class MultiResolutionJob
        {
            public OCF owner;
            public XCF level;
            public Vector3[] directions;
            public Vector2 offset;
            public Fixed step;
            public float normalization;

            public MultiResolutionJob()
            {
            }

            internal void CopyNormalZ(int row)
            {
                int start, column;

                start = row * owner.size;
                column = KYU.D(90732);
                while (column < owner.size)
                {
                    level.yp[start + column] = owner.normals[start + column].Z;
                    column += KYU.D(90736);
                }
            }

            internal void Trace(int index)
            {
                if (directions[index].Z > -owner.horizon)
                {
                    if (directions[index].X != KYU.dld(90740) || directions[index].Y != KYU.dld(90744))
                    {
                        owner.TraceOcclusion(directions[index], offset, KYU.dld(90748));
                    }
                }

                owner.progress.Advance(step);
            }

            internal void Normalize(int index)
            {
                owner.SkyVisibility[index] = owner.hits[index] * normalization;
            }
        }

        /// <summary>
        /// Job for ApproximateSkyOcclusion: Slope fills slopes from the normals, then Visibility
        /// combines relief and slopes into SkyVisibility.
        /// </summary>
        private sealed class ApproximationJob
        {
            public OCF owner;
            public float[] slopes;
            public float scale;
            public float[] relief;

            public ApproximationJob()
            {
            }

            internal void Slope(int row)
            {
                int start, column;
                start = row * owner.size;
                column = KYU.D(90752);
                while (column < owner.size)
                {
                    // For a unit normal, asin of Z is the surface's angle from horizontal; it is
                    // scaled by KYU.dld(90756).
                    slopes[start + column] = (float)Math.Asin(owner.normals[start + column].Z) * KYU.dld(90756);
                    column += KYU.D(90760);
                }
            }

            internal void Visibility(int row)
            {
                int start;
                float value;

                start = row * owner.size;
                int column = KYU.D(90764);
                while (column < owner.size)
                {
                    value = scale * relief[start + column];
                    // Relief below the threshold goes through a reciprocal of (K - value), and
                    // relief above it through a constant minus a reciprocal of (K + value * K).
                    // Extreme relief on either side therefore approaches a limit instead of
                    // growing linearly.
                    if (value < KYU.dld(90768))
                    {
                        value = KYU.dld(90772) / (KYU.dld(90776) - value) * KYU.dld(90780);
                    }
                    else
                    {
                        value = (KYU.dld(90784) - KYU.dld(90788) / (KYU.dld(90792) + value * KYU.dld(90796))) * KYU.dld(90800);
                    }

                    // The curved relief is multiplied by a linear function of slope.
                    owner.SkyVisibility[start + column] = KYU.dld(90804) * value * (KYU.dld(90808) + KYU.dld(90812) * slopes[start + column]);
                    column += KYU.D(90816);
                }
            }
        }

        /// <summary>
        /// Per-row diffuse and specular for the glossy path, from the owner's normals, sun
        /// direction and the half vector set by ComputeDiffuseAndSpecular.
        /// </summary>
        private sealed class SpecularJob
        {
            public OCF owner;
            public Vector3 halfVector;

            public SpecularJob()
            {
            }

            internal void Row(int row)
            {
                int start, column;
                float lambert, value;

                start = row * owner.size;
                column = KYU.D(90820);
                while (column < owner.size)
                {
                    lambert = Vector3.Dot(owner.normals[start + column], owner.sunDirection);
                    value = lambert;
                    value = Math.Max(value, KYU.dld(90824));
                    owner.Diffuse[start + column] = value;
                    // Four squarings raise the clamped cosine to the 16th power, giving a tight
                    // highlight: 0.9 becomes 0.81, 0.656, 0.430 and finally about 0.185.
                    value = Math.Max(Vector3.Dot(owner.normals[start + column], halfVector), KYU.dld(90828));
                    value *= value;
                    value *= value;
                    value *= value;
                    value *= value;
                    value *= KYU.dld(90832);
                    // specular is weighted by the unclamped lambert, while Diffuse received the
                    // clamped value.
                    owner.specular[start + column] = value * lambert;
                    column += KYU.D(90836);
                }
            }
        }

        /// <summary>
        /// Per-direction trace and per-pixel conversion for ComputeShadows; directions and offsets
        /// are parallel arrays with sampleCount entries.
        /// </summary>
        private sealed class ShadowJob
        {
            public OCF owner;
            public Vector3[] directions;
            public Vector2[] offsets;
            public float normalization;

            public ShadowJob()
            {
            }

            internal void Trace(int index)
            {
                owner.TraceShadow(directions[index], offsets[index]);
                owner.progress.Advance(Fixed.One);
            }

            internal void Normalize(int index)
            {
                owner.Shadow[index] = owner.hits[index] * normalization;
            }
        }

        /// <summary>
        /// Job for the path with few shadow samples: each index replays one recorded ShadowRay.
        /// </summary>
        private sealed class ShadowRayJob
        {
            public List<ShadowRay> rays;
            public ShadowJob job;

            public ShadowRayJob()
            {
            }

            internal void Trace(int index)
            {
                job.owner.MarchShadow(rays[index].X, rays[index].Y, rays[index].StepX, rays[index].StepY, rays[index].StepZ);
                // Progress advances on every index divisible by size. Each direction adds a batch
                // of lines bounded by size, so this advances about once per direction, as the
                // other path does.
                if (index % job.owner.size == 0)
                {
                    job.owner.progress.Advance(Fixed.One);
                }
            }
        }

        private sealed partial class ZXF
        {
            /// <summary>
            /// In BlurShadow, bbd receives a clone of Shadow and bbe the owning OCF.
            /// </summary>
            public float[] bbd;
            public OCF bbe;

            public ZXF()
            {
            }
        }

        private sealed partial class AXF
        {
            /// <summary>
            /// In Smooth, bbf is the input, O starts as its copy, and bbg is the width.
            /// </summary>
            public float[] bbf;
            public float[] O;
            public int bbg;

            public AXF()
            {
            }
        }

        private sealed partial class IXF
        {
            /// <summary>
            /// In Refine, bbh is the input, O starts as its copy, and bbi is the width.
            /// </summary>
            public float[] bbh;
            public float[] O;
            public int bbi;

            public IXF()
            {
            }
        }

        private sealed partial class HXF
        {
            /// <summary>
            /// In ComputeNormals, bbj is the owner, bbk the heights, bbl a vector built from the
            /// map's scale terms, and bbm the normals array returned.
            /// </summary>
            public OCF bbj;
            public float[] bbk;
            public Vector3 bbl;
            public Vector3[] bbm;

            public HXF()
            {
            }
        }

        private sealed class ScaleJob
        {
            public float[] input;
            public int width;
            public float factor;
            public float[] output;
            public int lanes;

            public ScaleJob()
            {
            }

            /// <summary>
            /// Reads and writes lanes floats at a time, starting at row * width. Rows stay separate
            /// only when width is a multiple of lanes.
            /// </summary>
            internal void Row(int row)
            {
                int column;
                Vector<float> value;

                column = KYU.D(91672);
                while (column < width)
                {
                    value = new Vector<float>(input, (row * width) + column);
                    value *= factor;
                    value.CopyTo(output, (row * width) + column);
                    column += lanes;
                }
            }
        }

        private sealed class SubtractJob
        {
            public float[] input;
            public int width;
            public float[] other;
            public float[] output;
            public int lanes;

            public SubtractJob()
            {
            }

            internal void Row(int row)
            {
                int column;
                Vector<float> otherValue, result = default(Vector<float>);

                column = KYU.D(91676);
                while (column < width)
                {
                    Vector<float> value = new Vector<float>(input, (row * width) + column);
                    otherValue = new Vector<float>(other, (row * width) + column);
                    PIB.D(ref result);
                    result = value - otherValue;
                    result.CopyTo(output, (row * width) + column);
                    column += lanes;
                }
            }
        }

        private sealed class AddJob
        {
            public float[] input;
            public int width;
            public float[] other;
            public float[] output;
            public int lanes;

            public AddJob()
            {
            }

            internal void Row(int row)
            {
                int column;
                Vector<float> otherValue, result = default(Vector<float>);

                column = KYU.D(91680);
                while (column < width)
                {
                    Vector<float> value = new Vector<float>(input, (row * width) + column);
                    otherValue = new Vector<float>(other, (row * width) + column);
                    PIB.D(ref result);
                    result = value + otherValue;
                    result.CopyTo(output, (row * width) + column);
                    column += lanes;
                }
            }
        }

        private sealed class MultiplyJob
        {
            public float[] input;
            public int width;
            public float[] other;
            public float[] output;
            public int lanes;

            public MultiplyJob()
            {
            }

            internal void Row(int row)
            {
                int column;
                Vector<float> otherValue, result = default(Vector<float>);

                column = KYU.D(91684);
                while (column < width)
                {
                    Vector<float> value = new Vector<float>(input, (row * width) + column);
                    otherValue = new Vector<float>(other, (row * width) + column);
                    PIB.D(ref result);
                    result = value * otherValue;
                    result.CopyTo(output, (row * width) + column);
                    column += lanes;
                }
            }
        }

        private sealed class MaxJob
        {
            public float[] input;
            public int width;
            public float[] other;
            public float[] output;
            public int lanes;

            public MaxJob()
            {
            }

            internal void Row(int row)
            {
                int column;
                Vector<float> otherValue, result = default(Vector<float>);

                column = KYU.D(91688);
                while (column < width)
                {
                    Vector<float> value = new Vector<float>(input, (row * width) + column);
                    otherValue = new Vector<float>(other, (row * width) + column);
                    PIB.D(ref result);
                    result = Vector.Max<float>(value, otherValue);
                    result.CopyTo(output, (row * width) + column);
                    column += lanes;
                }
            }
        }

        private sealed class MinJob
        {
            public float[] input;
            public int width;
            public float[] other;
            public float[] output;
            public int lanes;

            public MinJob()
            {
            }

            internal void Row(int row)
            {
                int column;
                Vector<float> otherValue, result = default(Vector<float>);

                column = KYU.D(91692);
                while (column < width)
                {
                    Vector<float> value = new Vector<float>(input, (row * width) + column);
                    otherValue = new Vector<float>(other, (row * width) + column);
                    PIB.D(ref result);
                    result = Vector.Min<float>(value, otherValue);
                    result.CopyTo(output, (row * width) + column);
                    column += lanes;
                }
            }
        }

        private sealed class InvertJob
        {
            public float[] input;
            public int width;
            public float[] output;
            public int lanes;

            public InvertJob()
            {
            }

            internal void Row(int row)
            {
                int column;
                Vector<float> value, result = default(Vector<float>);

                column = KYU.D(91696);
                while (column < width)
                {
                    value = new Vector<float>(input, (row * width) + column);
                    PIB.D(ref result);
                    // Vector<float>.One - value gives one minus each element.
                    result = Vector<float>.One - value;
                    result.CopyTo(output, (row * width) + column);
                    column += lanes;
                }
            }
        }

        private sealed partial class YCF
        {
            /// <summary>
            /// In Transform, bcj is the input, bck the width, and O a new array of the input's
            /// length.
            /// </summary>
            public float[] bcj;
            public int bck;
            public float[] O;

            public YCF()
            {
            }
        }

        private sealed class MinMaxJob
        {
            public float[] input;
            public int width;
            public int lanes;
            public Vector<float>[] maxima;
            public Vector<float>[] minima;

            public MinMaxJob()
            {
            }

            /// <summary>
            /// Keeps a lane-wise running max and min across the row and stores them in the row's
            /// own slot, so rows never write the same element.
            /// </summary>
            internal void Row(int row)
            {
                Vector<float> max, min;
                int column;
                Vector<float> value;
                max = new Vector<float>(KYU.dld(91876));
                min = new Vector<float>(KYU.dld(91880));
                column = KYU.D(91884);
                while (column < width)
                {
                    value = new Vector<float>(input, (row * width) + column);
                    max = Vector.Max<float>(max, value);
                    min = Vector.Min<float>(min, value);
                    column += lanes;
                }

                maxima[row] = max;
                minima[row] = min;
            }
        }

        /// <summary>
        /// Explicit layout puts Bits and Value on the same four bytes, so NextAfter can read and
        /// change a float's bit pattern as an int.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)]
            public int Bits;

            [FieldOffset(0)]
            public float Value;
        }

        /// <summary>
        /// Selects the sky occlusion pass in Compute, whose switches handle both values.
        /// </summary>
        public enum OcclusionMethod
        {
            Hemisphere = 0,
            MultiResolution = 1
        }

        private struct SampleRange
        {
            public float Value;
            public bool Valid;
            public float Low, High;
        }
    }
}
