/*
 * Supplies a render node that turns its sun, light and atmosphere parameters into settings on one
 * shared sky generator, along with a small static event hub for filter criteria. Build sizes the
 * generator to the build resolution and copies the parameters onto it with fixed scale factors. It
 * then resolves the overlay image, opacity and colour gradient onto B and asks the home window to
 * rerender. Build writes overlay choice, opacity and filename to the project state in that order,
 * and LoadOverlayFromState reads them back in the same order, so the two sequences must stay
 * aligned.
 */
#nullable disable

using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI;
using DalsaTec.Gaea.UI.Controls;
using System;
using System.ComponentModel;
using System.IO;
using System.Numerics;

namespace DalsaTec.Gaea.Areas;

/// <summary>
/// Static, so any caller can subscribe or raise without holding an instance; handlers stay attached
/// until they are removed.
/// </summary>
public static class CriteriaChangedEvent
{
  public static event Action<FilterCriteria> CriteriaChanged;

  public static void RaiseCriteriaChanged(
    FilterCriteria criteria)
  {
    // Copying the delegate to a local first means a handler removed on another thread between the
    // null check and the call cannot cause a null invocation.
    Action<FilterCriteria> criteriaChanged = CriteriaChanged;
    if (criteriaChanged == null)
      return;
    criteriaChanged(criteria);
  }
}

[DisplayName("PrivateSky")]
[Family("Render")]
[Toolbox(NodeCategory.Nodes)]
[Classification(Classification.Light)]
public class PrivateSky : Node
{
  /// <summary>
  /// Shared by every PrivateSky instance and rebuilt only when it is missing or the build
  /// resolution changes, so one node's settings stay on it until the next Build overwrites them.
  /// </summary>
  private static PrivateSkyGenerator _generator;
  private float _sunAzimuth = 59f;
  private float _sunElevation = 41f;
  private float _groundBrightness = 0.75f;
  /// <summary>
  /// Starts from the user's configured gradient rather than a fixed value, and ResetToDefaults
  /// leaves it unchanged.
  /// </summary>
  private MaskGradient _maskGradient = (MaskGradient) User.Options.MaskGradient;
  private float _exposure = Global.HalfEV;
  private float _sunIntensity = Global.HalfEV;
  private float _ambientIntensity = Global.HalfEV;
  private bool _shadows = true;
  private bool _ambientoccclusion = true;
  private float _density = Global.HalfEV;
  private float _haze = Global.HalfEV;
  private float _ozone = Global.HalfEV;
  private bool _skybox;
  private float _fogDensity = 0.2f;
  private OverlayImage _overlayChoice;
  /// <summary>
  /// Excluded from JSON serialization; it holds the path last computed by AssignOverlayFile,
  /// whether or not that file exists.
  /// </summary>
  [JsonIgnore]
  internal string currentOverlay;
  private string _filename;
  private OverlayOpacity _opacity;

  public PrivateSky()
  {
    this._overlayChoice = OverlayImage.None;
    this.currentOverlay = "None";
    this.Name = "PrivateSky";
    this._metadata = this.CreateMetadata<PrivateSky>();
  }

  [Group("Sun", GroupType.Normal, false)]
  [Parameter(327f, 0.0f, 360f)]
  public float SunAzimuth
  {
    get => this._sunAzimuth;
    set => this._sunAzimuth = value;
  }

  [Parameter(25f, 0.0f, 90f)]
  public float SunElevation
  {
    get => this._sunElevation;
    set => this._sunElevation = value;
  }

  [Group("Visualization", GroupType.Normal, false)]
  [Parameter(0.8f, 0.0f, 1f)]
  public float GroundBrightness
  {
    get => this._groundBrightness;
    set => this._groundBrightness = value;
  }

  [Parameter(Parameters.Dropdown, (object) MaskGradient.Grayscale, 0.0f, 1f)]
  public MaskGradient MaskGradient
  {
    get => this._maskGradient;
    set => this._maskGradient = value;
  }

  [Group("Light", GroupType.Normal, false)]
  [Parameter(1f, 0.0f, 4f)]
  public float Exposure
  {
    get => this._exposure;
    set => this._exposure = value;
  }

  [Parameter(1f, 0.0f, 2f)]
  public float SunIntensity
  {
    get => this._sunIntensity;
    set => this._sunIntensity = value;
  }

  [Parameter(1f, 0.0f, 2f)]
  public float AmbientIntensity
  {
    get => this._ambientIntensity;
    set => this._ambientIntensity = value;
  }

  [Parameter((object) true, 0.0f, 1f)]
  public bool Shadows
  {
    get => this._shadows;
    set => this._shadows = value;
  }

  [Parameter((object) true, 0.0f, 1f)]
  public bool AmbientOcclusion
  {
    get => this._ambientoccclusion;
    set => this._ambientoccclusion = value;
  }

  [Group("Atmosphere", GroupType.Normal, false)]
  [Parameter(1f, 0.0f, 2f)]
  public float AirDensity
  {
    get => this._density;
    set => this._density = value;
  }

  [Parameter(1f, 0.0f, 2f)]
  public float Haze
  {
    get => this._haze;
    set => this._haze = value;
  }

  [Parameter(1f, 0.0f, 2f)]
  public float Ozone
  {
    get => this._ozone;
    set => this._ozone = value;
  }

  [Parameter((object) false, 0.0f, 1f)]
  public bool ShowSkybox
  {
    get => this._skybox;
    set => this._skybox = value;
  }

  [Parameter(0.2f, 0.0f, 1f)]
  public float FogDensity
  {
    get => this._fogDensity;
    set => this._fogDensity = value;
  }

  [Hidden]
  [Parameter(Parameters.State, (object) OverlayImage.None, 0.0f, 1f)]
  public OverlayImage OverlayChoice
  {
    get => this._overlayChoice;
    set => this._overlayChoice = value;
  }

  [Name("Filename")]
  [Hidden]
  [Parameter]
  public string OverlayFilename
  {
    get => this._filename;
    set => this._filename = value;
  }

  [Parameter(Parameters.State, (object) OverlayOpacity.Opacity0, 0.0f, 1f)]
  [Hidden]
  public OverlayOpacity Opacity
  {
    get => this._opacity;
    set => this._opacity = value;
  }

  internal override void UpdateUI()
  {
  }

  /// <summary>
  /// Reads three values by position from the project state, matching the write order at the end of
  /// Build: choice, opacity, filename. Any exception is swallowed, so a failed read leaves that
  /// property and the ones after it at their previous values.
  /// </summary>
  internal void LoadOverlayFromState()
  {
    try
    {
      this.OverlayChoice = (OverlayImage) State.ReadState<int>(Project.Current.GetState());
      this.Opacity = (OverlayOpacity) State.ReadState<int>(Project.Current.GetState());
      this.OverlayFilename = State.ReadState<string>(Project.Current.GetState());
    }
    catch (Exception ex)
    {
    }
  }

  /// <summary>
  /// Restores the sun, light and atmosphere values to the field initializers; the mask gradient and
  /// the overlay properties keep their current values.
  /// </summary>
  internal override void ResetToDefaults()
  {
    this.SunAzimuth = 59f;
    this.SunElevation = 41f;
    this.GroundBrightness = 0.75f;
    this.Exposure = Global.HalfEV;
    this.SunIntensity = Global.HalfEV;
    this.AmbientIntensity = Global.HalfEV;
    this.Shadows = true;
    this.AmbientOcclusion = true;
    this.AirDensity = Global.HalfEV;
    this.Haze = Global.HalfEV;
    this.Ozone = Global.HalfEV;
    this.ShowSkybox = false;
    this.FogDensity = 0.2f;
  }

  internal override void Build()
  {
    this.SetLoadInSize(true);
    // The generator is reused across builds at the same resolution, and a new resolution forces a
    // fresh instance.
    if (PrivateSky._generator == null || PrivateSky._generator.Resolution != this.BuildContext().Resolution)
      PrivateSky._generator = new PrivateSkyGenerator(this.BuildContext().Resolution);
    PrivateSky._generator.SunIntensity = this.SunIntensity;
    PrivateSky._generator.AmbientIntensity = this.AmbientIntensity;
    PrivateSky._generator.LightingExposure = this.Exposure;
    PrivateSky._generator.LightingReflectionScale = this.GroundBrightness;
    // Node parameters are scaled into the generator's ranges; for example, AirDensity 1 gives
    // Density 15 and Haze 2 gives a scatter term of 3.
    PrivateSky._generator.Density = this.AirDensity * 15f;
    PrivateSky._generator.LightingScatterTerm = this.Haze * 1.5f;
    PrivateSky._generator.Ozone = this.Ozone * 1f;
    PrivateSky._generator.LightingAmbientOcclusion = this.AmbientOcclusion;
    PrivateSky._generator.LightingShadows = this.Shadows;
    // These quality settings are fixed rather than exposed as node parameters, and they are
    // reassigned on every build.
    PrivateSky._generator.LightingAmbientOcclusionModel = LightingAmbientOcclusionModel.HorizonBased;
    PrivateSky._generator.LightingAmbientOcclusionSampleCount = 192;
    PrivateSky._generator.LightingAmbientExponent = 4;
    PrivateSky._generator.AveragingQuadraturePrecision = 4;
    PrivateSky._generator.LightingDirectNormalIrradiance = true;
    PrivateSky._generator.Horizon = 0.0f;
    PrivateSky._generator.LightingDiffuseHorizontalIrradiance = true;
    PrivateSky._generator.LightingOcclusion = true;
    PrivateSky._generator.LightingGroundReflectSpot = false;
    PrivateSky._generator.HighQuality = false;
    PrivateSky._generator.SetSun(this.SunAzimuth, this.SunElevation);
    this.AssignOverlayFile();
    // Opacity values not listed here fall back to zero, which also hides the overlay through the
    // check after the gradient switch.
    switch (this.Opacity)
    {
      case OverlayOpacity.Opacity0:
        B.OverlayOpacity = Global.ZeroPercent;
        break;
      case OverlayOpacity.Opacity20:
        B.OverlayOpacity = Global.TwentyPercent;
        break;
      case OverlayOpacity.Opacity25:
        B.OverlayOpacity = Global.TwentyFivePercent;
        break;
      case OverlayOpacity.Opacity50:
        B.OverlayOpacity = Global.FiftyPercent;
        break;
      case OverlayOpacity.Opacity80:
        B.OverlayOpacity = Global.EightyPercent;
        break;
      case OverlayOpacity.Opacity60:
        B.OverlayOpacity = Global.HalfEV;
        break;
      default:
        B.OverlayOpacity = Global.ZeroPercent;
        break;
    }
    // Any MaskGradient value not listed here throws ArgumentOutOfRangeException and ends Build
    // early, skipping the visibility update, the state writes and the rerender.
    B.ClutMap = this.MaskGradient switch
    {
      MaskGradient.Terrain => Colorize.Terrain,
      MaskGradient.HeightMeters => Colorize.HeightMeters,
      MaskGradient.Rainbow => Colorize.Rainbow,
      MaskGradient.ASTER => Colorize.Aster,
      MaskGradient.Grayscale => Colorize.Grayscale,
      _ => throw new ArgumentOutOfRangeException()
    };
    // The overlay is shown only when the resolved opacity is non-zero, so Opacity0 and any
    // unmatched value both hide it.
    B.ShowOverlay = B.OverlayOpacity != Global.ZeroPercent;
    // Written in the order LoadOverlayFromState reads them back; reordering these three calls
    // would swap values on reload.
    State.UpdateState(Project.Current.GetState(), (int) this.OverlayChoice);
    State.UpdateState(Project.Current.GetState(), (int) this.Opacity);
    State.UpdateState(Project.Current.GetState(), this.OverlayFilename);
    // Rerender is marshalled through the home window's Invoke rather than called directly from the
    // build.
    Gaea.UI.User.Home.Invoke(new Action(B.Rerender));
  }

  internal void AssignOverlayFile()
  {
    // A User choice takes OverlayFilename as is; any other choice builds a path from the overlays
    // directory, the enum member's name and the dotJPG suffix.
    string str = this.OverlayChoice == OverlayImage.User ? this.OverlayFilename : $"{Directories.Overlays}{Global.ForwardSlash}{this.OverlayChoice}{Global.dotJPG}";
    this.currentOverlay = str;
    // A missing file or a null filename skips loading, so the previously loaded overlay stays
    // while currentOverlay already holds the new path.
    if (File.Exists(this.currentOverlay))
      B.LoadOverlay(this.currentOverlay);
  }
}
