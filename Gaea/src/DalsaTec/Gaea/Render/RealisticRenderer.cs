/*
 * Shades a heightfield with sun light, shadows and ambient occlusion for the viewport, using a
 * Lighting2 object built from the current viewport settings. Render rebuilds that object only when
 * none exists or the resolution has changed. It then sets the feature flags for the chosen quality
 * level, runs the lighting pass and returns a copy of the resulting light map. RefreshLighting
 * also asks the session to refresh, so calling it both rebuilds the lighting and redraws the view.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Animation;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.SyclFunctions;
using System.Diagnostics;
using System.Windows;

namespace DalsaTec.Gaea.Render;

public partial class RealisticRenderer : RendererBase
{
  /// <summary>
  /// Replaces the lighting object at the given resolution. Two densities are scaled down from the
  /// viewport values, so an air density of 50 becomes 0.5 and a haze of 10 becomes 0.5.
  /// </summary>
  internal override void RefreshLighting(Resolution resolution, float azimuth = -33, float altitude = 25)
  {
    var viewportSettings = ProjectSession.CurrentViewport.Settings;
    this.lighting = new Lighting2(resolution)
    {
      AOModel = LightingAmbientOcclusionModel.Soft,
      SunIntensity = viewportSettings.SunIntensity,
      AmbientIntensity = viewportSettings.AmbientIntensity,
      Exposure = viewportSettings.Exposure,
      DefaultColor = viewportSettings.GroundBrightness,
      MolecularDensity = viewportSettings.AirDensity * 0.01f,
      HazeDensity = viewportSettings.Haze * 0.05f,
      useShadows = true,
      useAmbientOcclusion = true,
      useAmbientLighting = true,
    };
    // A zero angle is replaced by the viewport setting, so passing 0 cannot place the sun at
    // exactly 0 degrees.
    if (azimuth == 0f)
    {
      azimuth = viewportSettings.SunAzimuth;
    }
    if (altitude == 0f)
    {
      altitude = viewportSettings.SunAltitude;
    }
    lighting.ComputeSunPosition(azimuth, altitude);
    ProjectSession.RequestRefresh();
  }

  private Lighting2 lighting;

  private Stopwatch stopwatch = new();

  public RealisticRenderer()
  {
    Mode = RenderMode.Viewport;
    Quality = RendererQuality.Normal;
  }

  public override Map Render(ref Map heightfield, Map colorfield)
  {
    if (heightfield == null)
      return null;
    IsRendering = true;

    // Render passes the viewport sun angles itself, so the default angles of -33 and 25 apply only
    // to callers that leave them out.
    if (lighting == null || this.lighting.Resolution != heightfield.Resolution)
      RefreshLighting(heightfield.Resolution, ProjectSession.CurrentViewport.Settings.SunAzimuth, ProjectSession.CurrentViewport.Settings.SunAltitude);

    // Each quality level overwrites flags on the shared lighting object. The GI cases never turn
    // ambient lighting off, so a value set by an earlier GI render stays in place for the lower levels.
    switch (Quality)
    {
      // Only the two fastest levels turn occlusion off, and FastestNoAOShadow also turns off
      // shadows.
      case RendererQuality.FastestNoAOShadow:
        lighting.useAmbientOcclusion = false;
        lighting.useShadows = false;
        break;
      case RendererQuality.FastestNoAO:
        lighting.useAmbientOcclusion = false;
        lighting.useShadows = true;
        break;
      case RendererQuality.FastAO:
        lighting.useAmbientOcclusion = true;
        lighting.AOModel = LightingAmbientOcclusionModel.Soft;
        lighting.useShadows = true;
        break;
      case RendererQuality.Normal:
        lighting.useAmbientOcclusion = true;
        lighting.AOModel = LightingAmbientOcclusionModel.Soft;
        lighting.useShadows = true;
        break;
      case RendererQuality.GI:
        lighting.useAmbientOcclusion = true;
        lighting.AOModel = LightingAmbientOcclusionModel.Soft;
        lighting.useShadows = true;
        lighting.useAmbientLighting = true;
        break;
      case RendererQuality.GIMedium:
        lighting.useAmbientOcclusion = true;
        lighting.AOModel = LightingAmbientOcclusionModel.Soft;
        lighting.useShadows = true;
        lighting.useAmbientLighting = true;
        break;
      case RendererQuality.GIHigh:
        lighting.useAmbientOcclusion = true;
        lighting.AOModel = LightingAmbientOcclusionModel.Soft;
        lighting.useShadows = true;
        lighting.useAmbientLighting = true;
        break;
    }
    lighting.Render(heightfield, colorfield);
    IsRendering = false;

    // A copy is returned because the lighting object, with its light map, is kept and reused by
    // later renders at the same resolution.
    return lighting.Light?.Copy();
  }
}
