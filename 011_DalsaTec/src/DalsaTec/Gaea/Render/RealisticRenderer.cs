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
  /// The lighting object is rebuilt from the current viewport settings each time, so settings
  /// changes only take effect after this runs. Azimuth and altitude of exactly 0 mean "use the
  /// viewport's stored sun angles".
  /// </summary>
  internal override void RefreshLighting(Resolution resolution, float azimuth = -33, float altitude = 25)
  {
    var viewportSettings = ProjectSession.CurrentViewport.Settings;
    this.lighting = new Lighting(resolution)
    {
      AmbientOcclusionModel = LightingAmbientOcclusionModel.Soft,
      SunIntensity = viewportSettings.SunIntensity,
      AmbientIntensity = viewportSettings.AmbientIntensity,
      Exposure = viewportSettings.Exposure,
      GroundBrightness = viewportSettings.GroundBrightness,
      GlobalIlluminationIntensity = viewportSettings.AirDensity * 0.01f,
      Scattering = viewportSettings.Haze * 0.05f,
      ShadowTint = viewportSettings.Ozone * 0.0025f,
      SoftSteps = 4,
      Sharpness = 4,
      ShadowTintSteps = 4,
      EnableShadow = true,
      AOIntensity = 0f,
      AOEnable = true,
      GIEnable = true,
      FlipRay = false,
      EnablePrecalculatedFocalSoftship = false,
      MultiScattering = viewportSettings.Quality > 4,
      GIQuality = viewportSettings.GIQuality,
      GIReceiveAOInBounce = 4,
      ShadowTintRadiance = 0.45f,
    };
    // A real sun angle of exactly 0 can't be passed through this method, because 0 is read as "use
    // the stored setting".
    if (azimuth == 0f)
    {
      azimuth = viewportSettings.SunAzimuth;
    }
    if (altitude == 0f)
    {
      altitude = viewportSettings.SunAltitude;
    }
    // The relight vector has to be set after the angles are resolved, and the viewport is
    // refreshed so that the new lighting shows.
    lighting.RefreshRelightVector(azimuth, altitude);
    GaeaGlobal.RefreshViewport();
  }

  private Stopwatch stopwatch = new();

  public RealisticRenderer()
  {
    Mode = RenderMode.Viewport;
    Quality = RendererQuality.Normal;
  }

  /// <summary>
  /// Returns null when there is no heightfield. The result is a copy of the relit map, so later
  /// relighting can't change what the caller holds.
  /// </summary>
  public override Map Render(ref Map heightfield, Map colorfield)
  {
    if (heightfield == null)
      return null;
    IsRendering = true;

    // The lighting is built lazily and rebuilt whenever the resolution changes, because its
    // buffers are sized to one resolution.
    if (lighting == null || this.lighting.Resolution != heightfield.Resolution)
      RefreshLighting(heightfield.Resolution, ProjectSession.CurrentViewport.Settings.SunAzimuth, ProjectSession.CurrentViewport.Settings.SunAltitude);

    // Each quality level overwrites flags on the shared lighting object. The GI cases never turn
    // GIEnable off, so a value set by an earlier GI render stays in place for the lower levels.
    switch (Quality)
    {
      case RendererQuality.FastestNoAOShadow:
        lighting.AOEnable = false;
        lighting.EnableShadow = false;
        break;
      case RendererQuality.FastestNoAO:
        lighting.AOEnable = false;
        // A negative Sharpness is used here in place of the positive default that RefreshLighting
        // sets.
        lighting.Sharpness = -1;
        lighting.EnableShadow = true;
        break;
      case RendererQuality.FastAO:
        lighting.AOEnable = true;
        lighting.AmbientOcclusionModel = LightingAmbientOcclusionModel.Soft;
        lighting.Sharpness = -1;
        lighting.EnableShadow = true;
        break;
      case RendererQuality.Normal:
        lighting.AOEnable = true;
        lighting.Sharpness = -4;
        lighting.AmbientOcclusionModel = LightingAmbientOcclusionModel.Soft;
        lighting.EnableShadow = true;
        break;
      case RendererQuality.GI:
        lighting.AOEnable = true;
        lighting.Sharpness = -4;
        lighting.AmbientOcclusionModel = LightingAmbientOcclusionModel.Soft;
        lighting.EnableShadow = true;
        lighting.GIEnable = true;
        lighting.GISampleCount = 24;
        lighting.GIRayPointCount = 8;
        break;
      case RendererQuality.GIMedium:
        lighting.AOEnable = true;
        lighting.Sharpness = -4;
        lighting.AmbientOcclusionModel = LightingAmbientOcclusionModel.Soft;
        lighting.EnableShadow = true;
        lighting.GIEnable = true;
        lighting.GISampleCount = 64;
        lighting.GIRayPointCount = 16;
        break;
      case RendererQuality.GIHigh:
        lighting.AOEnable = true;
        lighting.Sharpness = -4;
        lighting.AmbientOcclusionModel = LightingAmbientOcclusionModel.Soft;
        lighting.EnableShadow = true;
        lighting.GIEnable = true;
        lighting.GISampleCount = 64;
        lighting.GIRayPointCount = 32;
        break;
    }
    lighting.GetRelighted(heightfield, colorfield);
    IsRendering = false;

    return lighting.Relighted?.Copy();
  }
}
