/* The light bake the Render node calls: its settings handed on to the engine's light renderer (Lighting2), which shades through the native kernel. */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Nodes;

internal sealed class LightingSettings(Resolution resolution)
{
    internal sealed class AmbientOcclusionSettings
    {
        internal LightingAmbientOcclusionModel AOModel = LightingAmbientOcclusionModel.Horizon;
        internal int Bounces = 2, Rings = 2;
    }

    internal Resolution Resolution { get; } = resolution;
    internal AmbientOcclusionSettings AOSettings { get; } = new();
    internal float AmbientMultiplier { get; set; } = 1f;
    internal float AngularDiameter { get; set; } = 0.5f;
    internal Vector3 SunVector { get; set; }
    internal float SunAzimuth { get; private set; }
    internal float SunElevation { get; private set; } = 30f;
    internal Vector3 AmbientLightColor { get; set; }
    internal Vector3 SunLightColor { get; set; }
    internal LightingAmbientOcclusionModel AmbientOcclusionModel { get; set; }
    internal float Exposure { get; set; } = 1f;
    internal bool GatherSkyLight { get; set; } = true;
    internal bool GI { get; set; }
    internal int GIResolution { get; set; }
    internal int GITraceQuality { get; set; }
    internal float MultiplyIntensityBy { get; set; } = 1f;
    internal float SkyAirDensity { get; set; }
    internal float SkyHaze { get; set; }
    internal float SkyOzone { get; set; }
    internal float SunBrightness { get; set; } = 1f;
    internal float SunIntensity { get; set; } = 1f;
    internal float GroundBrightness { get; set; }
    internal bool UsePassAO { get; set; } = true;
    internal bool UsePassDirect { get; set; } = true;
    internal bool UsePassShadow { get; set; } = true;
    internal bool UsePassAutoColors { get; set; } = true;

    // Unit vector towards the sun from azimuth and elevation in degrees, as the light renderer computes it.
    internal static Vector3 SunDirection(float azimuth, float elevation) => Vector3.Normalize(new Vector3(
        MathF.Sin(MathF.PI / 180f * azimuth) * MathF.Cos(MathF.PI / 180f * elevation), -MathF.Cos(MathF.PI / 180f * azimuth) * MathF.Cos(MathF.PI / 180f * elevation), MathF.Sin(MathF.PI / 180f * elevation)));

    internal void SetSunVector(float azimuth, float elevation)
    {
        SunAzimuth = azimuth;
        SunElevation = elevation;
        SunVector = SunDirection(azimuth, elevation);
    }
}

// Partial: AO.cs's instance members (another version's light settings) would join here.
internal sealed partial class Lighting
{
    // Renders the height map (the texture map as the light bounced in) and returns the lit colour and its passes.
    internal static (Map final, Map diffuse, Map shadow, Map? ao) Bake(LightingSettings s, Map heightmap, Map texture)
    {
        var light = new Lighting2(s.Resolution)
        {
            AmbientIntensity = s.AmbientMultiplier,
            SunAngularDiameter = s.AngularDiameter,
            CustomAmbientColor = s.AmbientLightColor,
            CustomSunColor = s.SunLightColor,
            AOModel = s.AOSettings.AOModel,
            HybridAOOctaves = s.AOSettings.Bounces,
            HybridAOQuality = s.AOSettings.Rings,
            Exposure = s.Exposure,
            SunIntensity = s.SunIntensity,
            MolecularDensity = s.SkyAirDensity,
            HazeDensity = s.SkyHaze,
            DefaultColor = s.GroundBrightness,
            useAmbientLighting = s.GatherSkyLight,
            useAmbientOcclusion = s.UsePassAO,
            useDirectLighting = s.UsePassDirect,
            useShadows = s.UsePassShadow,
        };
        light.ComputeSunPosition(s.SunAzimuth, s.SunElevation);
        light.AutomaticColors = s.UsePassAutoColors;
        light.Render(heightmap, texture);
        return (light.Light, light.DiffuseLight, light.ShadowMap, light.AmbientOcclusion);
    }
}
