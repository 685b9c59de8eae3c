/*
 * Lights a height map into a shaded color image. Build derives normals from the main input, copies
 * the sun, sky, atmosphere, color and global-illumination parameters into a Lighting object,
 * rescaling several, and runs it with the second input when connected. It commits the lit image to
 * the main output and the diffuse, shadow and AO layers to their named ports. The Quality switch
 * must follow the initializer because it overrides the ambient-occlusion defaults set there.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.Gaea)]
[Name("Render")]
[Family("Render")]
[Toolbox(NodeCategory.Render)]
[ShortCode("lx")]
[Classification(Classification.GaeaFloat)]
public class Render : Node
{
    private const string PORT_Texture = "Texture";
    private const string PORT_Diffuse = "Diffuse";
    private const string PORT_Shadow = "Shadow";
    private const string PORT_AO = "AO";

    [Parameter(0f, 0f, 360f)]
    public float SunAzimuth { get; set; }

    [Parameter(30f, 0f, 90f)]
    public float SunElevation { get; set; } = 30.0f;

    [Parameter(0.5, 0f, 20f)]
    public float AngularDiameter { get; set; } = 0.5f;

    [Parameter(true, 0f, 1f)]
    [Separator]
    public bool DirectLight { get; set; } = true;

    [Parameter(true, 0f, 1f)]
    public bool Shadows { get; set; } = true;

    [Parameter(true, 0f, 1f)]
    public bool AmbientLight { get; set; } = true;

    [Parameter(true, 0f, 1f)]
    public bool AmbientOcclusion { get; set; } = true;

    [Parameter(Parameters.AOQuality)]
    public AOQuality Quality { get; set; }

    [Parameter(true, 0f, 1f)]
    public bool GI { get; set; } = true;

    [Parameter(Parameters.GIResolution)]
    public GIResolution GIResolution { get; set; }

    [Parameter(8f, 3f, 32f)]
    public int GIRayQuality { get; set; } = 8;

    [Group("Light")]
    [Parameter(1f, 0f, 4f)]
    public float Exposure { get; set; } = 1.0f;

    [Parameter(1f, 0f, 2f)]
    public float SunIntensity { get; set; } = 1.0f;

    [Parameter(1f, 0f, 2f)]
    public float AmbientIntensity { get; set; } = 1.0f;

    [Parameter(1f, 0f, 2f)]
    public float GIIntensity { get; set; } = 1.0f;

    [Parameter(1f, 0f, 2f)]
    [Separator]
    public float AirDensity { get; set; } = 1.0f;

    [Parameter(1f, 0f, 2f)]
    public float Haze { get; set; } = 1.0f;

    [Parameter(1f, 0f, 2f)]
    public float Ozone { get; set; } = 1.0f;

    [Group("Colors")]
    [Parameter(true, 0f, 1f)]
    public bool AutomaticColors { get; set; } = true;

    [Parameter]
    public Color SunColor { get; set; }

    [Parameter]
    public Color AmbientColor { get; set; }

    [Parameter(0.65f, 0f, 1f)]
    public float GroundBrightness { get; set; } = 0.65f;

    /// <summary>
    /// The names added here must match the PORT_ constants Build commits to.
    /// </summary>
    public Render()
    {
        Name = "Lighting";
        Ports.Add(new Port("Texture", PortType.Float));
        Ports.Add(new Port("Diffuse", PortType.Float3) { RenderIntent = RenderIntent.Color });
        Ports.Add(new Port("Shadow", PortType.Float3) { RenderIntent = RenderIntent.Color });
        Ports.Add(new Port("AO", PortType.Float3) { RenderIntent = RenderIntent.Color });
    }

    internal override void Build()
    {
        RenderAsColor(true);
        // The number is read from the enum member's name minus its first character; if the rest
        // isn't an integer, TryParse leaves giResolution at 0.
        int.TryParse(GIResolution.ToString().Substring(1), out int giResolution);

        // AirDensity, Haze and Ozone shrink their 0..2 ranges to 0..1, 0..0.5 and 0..0.2; the AO
        // fields here are defaults the Quality switch may replace.
        Lighting lighting = new Lighting(context.Resolution)
        {
            AutomaticColors = AutomaticColors,
            AmbientOcclusionQuality = LightingAmbientOcclusionModel.Medium,
            AmbientOcclusionQualityOld = AmbientOcclusionQuality.Quality,
            AmbientOcclusionModelOld = AmbientOcculisionModel.Classic,
            AngularDiameter = AngularDiameter,
            DirectLight = DirectLight,
            Shadows = Shadows,
            AmbientLight = AmbientLight,
            AmbientOcclusion = AmbientOcclusion,
            SunIntensity = SunIntensity,
            SunColor = ColorToVector3(SunColor),
            AmbientIntensity = AmbientIntensity,
            AmbientColor = ColorToVector3(AmbientColor),
            GrayscaleConversion = GrayscaleConversion.Rainbow,
            Exposure = Exposure,
            UseGroundColor = false,
            AirDensity = AirDensity * 0.5f,
            Haze = Haze * 0.25f,
            Ozone = Ozone * 0.1f,
            GroundColor = GroundBrightness,
            GI = GI,
            GIResolution = giResolution,
            GIRayQuality = GIRayQuality,
            GIIntensity = GIIntensity
        };

        // Ultra only raises the newer model and keeps Quality/Classic; High, Medium and Low all
        // use the High model and step down the older quality and model. Other values keep the
        // initializer's defaults.
        switch (Quality)
        {
            case AOQuality.Ultra: lighting.AmbientOcclusionQuality = LightingAmbientOcclusionModel.Ultra; break;

            case AOQuality.High:
                lighting.AmbientOcclusionQuality = LightingAmbientOcclusionModel.High;
                lighting.AmbientOcclusionQualityOld = AmbientOcclusionQuality.Quality;
                lighting.AmbientOcclusionModelOld = AmbientOcculisionModel.Classic;
                break;

            case AOQuality.Medium:
                lighting.AmbientOcclusionQuality = LightingAmbientOcclusionModel.High;
                lighting.AmbientOcclusionQualityOld = AmbientOcclusionQuality.Balanced;
                lighting.AmbientOcclusionModelOld = AmbientOcculisionModel.Balanced;
                break;

            case AOQuality.Low:
                lighting.AmbientOcclusionQuality = LightingAmbientOcclusionModel.High;
                lighting.AmbientOcclusionQualityOld = AmbientOcclusionQuality.Balanced;
                lighting.AmbientOcclusionModelOld = AmbientOcculisionModel.Performance;
                break;
        }

        lighting.SetSunDirection(SunAzimuth, SunElevation);
        // The second input is passed as a copy, or null when nothing is connected.
        lighting.Process(Operation.Normals(In, GrayscaleConversion.Rainbow), Ins[1]?.Copy());
        Out.RenderIntent = RenderIntent.Data;
        Commit(lighting.Lit.Copy(), true, true);
        // Each layer is copied before committing; if Lighting left one null, Throw runs in place
        // of a surface.
        Commit(PORT_Diffuse, lighting.Diffuse?.Copy() ?? Throw<ISurface>());
        Commit(PORT_Shadow, lighting.Shadow?.Copy() ?? Throw<ISurface>());
        Commit(PORT_AO, lighting.AO?.Copy() ?? Throw<ISurface>());
    }

    /// <summary>
    /// Takes R, G and B only, unchanged.
    /// </summary>
    private static Vector3 ColorToVector3(Color color)
    {
        return new Vector3(color.R, color.G, color.B);
    }
}
