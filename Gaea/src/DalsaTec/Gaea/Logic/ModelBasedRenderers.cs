/*
 * Turn a heightfield, plus an optional color map, into the map shown in the viewport, with one
 * renderer per render mode. ClayRenderer shades the terrain with a fixed ambient occlusion and
 * shadow setup. RawRenderer shows the color map or the plain heightfield without lighting.
 * RealisticRenderer builds its lighting from the viewport settings and adjusts it for the chosen
 * quality before each render. Lighting objects are kept between calls and rebuilt only when the
 * heightfield resolution changes.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Utilities;
using System;
using System.Diagnostics;

namespace DalsaTec.Gaea.Logic
{
    public class ClayRenderer : RendererBase
    {
        public ClayRenderer()
        {
            Mode = RenderMode.Clay;
        }

        internal static Guid aoThumbprint = Guid.Empty;
        public override Map? Render(ref Map heightfield, Map? colorfield)
        {
            Map? shadow = null;
            // The lighting setup is fixed, so it is only rebuilt for a new resolution.
            if (aoLighting is null || aoLighting.Resolution != heightfield.Resolution)
            {
                aoLighting = new Lighting(heightfield.Resolution)
                {
                    ToneMapping = true,
                    AmbientOcclusionDistance = 1,
                    LevelsLowerBound = 1,
                    LevelsUpperBound = 5,
                    VerticalScale = 20.0f,
                    ShadowsHighQuality = false,
                    AoHighQuality = false,
                    UseAccurateVectors = true,
                    ShadowsEnabled = true,
                    FadeShadows = false,
                    LightingModel = LightingAmbientOcclusionModel.Normal
                };
            }
            aoLighting.RefreshShadowBased(45, 45);
            aoLighting.Recalculate(heightfield, null);
            // Squaring darkens the mid tones (0.5 becomes 0.25) before normalizing back to full
            // range.
            shadow = Map.Normalize(Map.Pow(aoLighting.Result.Value, 2.0f));
            // With a color map, the shading scales its colors; without one, the shading alone is
            // displayed.
            return colorfield is not null ? Map.Multiply(colorfield, shadow) : AoBasedLightings.Display(shadow);
        }
    }

    public class RawRenderer : RendererBase
    {
        public RawRenderer()
        {
            Mode = RenderMode.Normal;
        }

        public override Map Render(ref Map heightfield, Map? colorfield)
        {
            // No lighting here: the color map wins when present.
            return colorfield ?? AoBasedLightings.Display(heightfield);
        }
    }

    public class RealisticRenderer : RendererBase
    {
        /// <summary>
        /// Replaces the lighting completely each time it is called, taking every value from the
        /// current viewport settings. UI values are scaled here; for example a shadow intensity of
        /// 50 becomes 0.5.
        /// </summary>
        internal override void RefreshLighting(Resolution resolution, float azimuth = -33, float altitude = 25)
        {
            Viewport config = ConfigLighting.Current.Viewport;
            lighting = new Lighting(resolution)
            {
                LightingModel = LightingAmbientOcclusionModel.Normal,
                Intensity = config.Intensity,
                LightTemperature = config.LightTemperature,
                AmbientExposure = config.AmbientExposure,
                ShadowsEnabled = config.Shadows,
                AoHighQuality = config.HighQuality,
                ExcludeBase = config.ExcludeBase,
                ShadowsRadius = config.ShadowsRadius * 4f,
                AmbientConeAngle = config.AmbientConeAngle * 10f,
                ShadowsIntensity = config.ShadowsIntensity * 0.01f,
                AmbientOcclusionDistance = 4,
                LevelsLowerBound = 4,
                LevelsUpperBound = 4,
                ToneMapping = true,
                VerticalScale = 1100f,
                ShadowsHighQuality = true,
                UseAccurateVectors = true,
                FadeShadows = false,
                ShadowsOnly = false
            };
            // A zero angle means the caller gave none, so the configured angle is used instead.
            if (azimuth == 0)
            {
                azimuth = config.Azimuth;
            }

            if (altitude == 0)
            {
                altitude = config.Altitude;
            }
            lighting.RefreshShadowBased(azimuth, altitude);
            // Forces a full collection after the previous Lighting has been dropped.
            GC.Collect();
        }

        private Stopwatch stopwatch = Stopwatch.StartNew();

        public RealisticRenderer() 
        {
            Mode = RenderMode.Realistic;
            Quality = RendererQuality.Upsampled;
        }

        public override Map? Render(ref Map heightfield, Map? colorfield)
        {
            // The angles come from ConfigLighting.GetConfig here, while the other settings inside
            // RefreshLighting come from ConfigLighting.Current.
            if (lighting is null || lighting.Resolution != heightfield.Resolution)
            {
                var config = ConfigLighting.GetConfig();
                RefreshLighting(heightfield.Resolution, config.Azimuth, config.Altitude);
            }
            // Changes here stay on the shared lighting object. A mode only sets some fields; for
            // example FastestNoAOShadow keeps whatever AO distance and model an earlier mode left.
            switch (Quality)
            {
                case RendererQuality.FastestNoAOShadow:
                    lighting.ShadowsEnabled = false;
                    lighting.AoHighQuality = false;
                    break;
                case RendererQuality.FastestNoAO:
                    lighting.ShadowsEnabled = false;
                    lighting.AmbientOcclusionDistance = -1;
                    lighting.AoHighQuality = true;
                    break;
                case RendererQuality.FastAO:
                    lighting.ShadowsEnabled = true;
                    lighting.LightingModel = LightingAmbientOcclusionModel.Faster;
                    lighting.AmbientOcclusionDistance = -1;
                    lighting.AoHighQuality = true;
                    break;
                case RendererQuality.Normal:
                    lighting.ShadowsEnabled = true;
                    lighting.AmbientOcclusionDistance = 4;
                    lighting.LightingModel = LightingAmbientOcclusionModel.Normal;
                    lighting.AoHighQuality = true;
                    break;
            }
            lighting.Recalculate(heightfield, colorfield);
            var source = lighting.Output;
            // Returns a Clone of the output, or null when there is no output.
            return source?.Clone();
        }
    }
}
