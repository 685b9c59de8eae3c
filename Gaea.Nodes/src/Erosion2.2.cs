/*
 * Builds a graph node around the Erosions.PE solver with an optional orographic mask. Build
 * requires the input heightfield and, when the orographic group is enabled, builds a mask from
 * slope, altitude and, optionally, a rain-shadow lighting pass. It multiplies that mask with a
 * second input map if one exists, runs PE and commits the four maps PE returns. Private fields
 * back every property, so their initializers are the defaults. The shadow lighting object is
 * created on the first directional build and kept for later builds.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Erosion2")]
[Family("Erosion")]
[ShortCode("e2")]
[Classification(Classification.Erosion)]
[Toolbox(NodeCategory.Shaping)]
public class Erosion2 : Node
{
    /// <summary>
    /// The initializers match the first value of each property's Parameter attribute. Fields
    /// without an initializer start at zero or false.
    /// </summary>
    private float _duration = 10f;
    private float _downcutting = 0.25f;
    private float _scale = 1000f;
    private int _seed = Global.GetRandomSeed();
    private bool _noErosion;
    private float _suspendedLoadDischargeAmount = 1f;
    private float _suspendedLoadDischargeAngle = 24f;
    private float _bedLoadDischargeAmount;
    private float _bedLoadDischargeAngle = 15f;
    private float _coarseSedimentsDischargeAmount;
    private float _coarseSedimentsDischargeAngle = 10f;
    private float _depositionBoost;
    private float _shape = 0.2f;
    private float _shapeSharpness = 0.6f;
    private float _shapeDetailScale = 0.25f;
    private bool _enable;
    private bool _directionalPrecipitation;
    private int _direction;
    private float _rainShadow = 0.8f;
    /// <summary>
    /// Slope (range 0..90) and Altitude (range 0..1) are pairs whose X and Y BuildInhibitors passes
    /// to Map.Steepness and Map.Altitude.
    /// </summary>
    private Float2 _slope = new(0f, 90f);
    private Float2 _altitude = new(0f, 1f);
    private bool _reverse;

    public Erosion2()
    {
        Name = (Nv.Erosion30__n5824dc47d4d663a36797cfac);
        Ports.Add(new Port(Nv.Erosion31__n5824dc47d4d663a36797cfac, PortType.In));
        Ports.Add(new Port(Nv.Erosion32__n5824dc47d4d663a36797cfac, PortType.Out) { RenderIntent = RenderIntent.Preview });
        Ports.Add(new Port(Nv.Erosion33__n5824dc47d4d663a36797cfac, PortType.Out) { RenderIntent = RenderIntent.Preview });
        Ports.Add(new Port(Nv.Erosion34__n5824dc47d4d663a36797cfac, PortType.Out) { RenderIntent = RenderIntent.Preview });
        Version = 2;
    }

    [Group("General", GroupType.Header)]
    [Parameter(10f, 1f, 200f)]
    [Curve(3f)]
    public float Duration
    {
        get => _duration;
        set => _duration = value;
    }

    [Parameter(0.25f, 0f, 1f)]
    public float Downcutting
    {
        get => _downcutting;
        set => _downcutting = value;
    }

    [Parameter(1000f, 1f, 20000f)]
    [Curve(6f)]
    public float ErosionScale
    {
        get => _scale;
        set => _scale = value;
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => _seed;
        set => _seed = value;
    }

    [Parameter(false, 0f, 1f)]
    public bool NoErosion
    {
        get => _noErosion;
        set => _noErosion = value;
    }

    // Sediment Discharge

    [Group("Sediment Discharge", GroupType.Header)]
    [Name("Suspended Load")]
    [Parameter(1f, 0f, 1f)]
    public float SuspendedLoadDischargeAmount
    {
        get => _suspendedLoadDischargeAmount;
        set => _suspendedLoadDischargeAmount = value;
    }

    [Name("Discharge Angle")]
    [Parameter(24f, 0f, 45f)]
    public float SuspendedLoadDischargeAngle
    {
        get => _suspendedLoadDischargeAngle;
        set => _suspendedLoadDischargeAngle = value;
    }

    [Separator]
    [Name("Bed Load")]
    [Parameter(0f, 0f, 1f)]
    public float BedLoadDischargeAmount
    {
        get => _bedLoadDischargeAmount;
        set => _bedLoadDischargeAmount = value;
    }

    [Name("Discharge Angle")]
    [Parameter(15f, 0f, 45f)]
    public float BedLoadDischargeAngle
    {
        get => _bedLoadDischargeAngle;
        set => _bedLoadDischargeAngle = value;
    }

    [Separator]
    [Name("Coarse Sediments")]
    [Parameter(0f, 0f, 1f)]
    public float CoarseSedimentsDischargeAmount
    {
        get => _coarseSedimentsDischargeAmount;
        set => _coarseSedimentsDischargeAmount = value;
    }

    [Name("Discharge Angle")]
    [Parameter(10f, 0f, 45f)]
    public float CoarseSedimentsDischargeAngle
    {
        get => _coarseSedimentsDischargeAngle;
        set => _coarseSedimentsDischargeAngle = value;
    }

    [Separator]
    [Name("Deposition Boost")]
    [Parameter(0f, 0f, 1f)]
    public float DepositionBoost
    {
        get => _depositionBoost;
        set => _depositionBoost = value;
    }

    // Shape

    [Group("Shape", GroupType.Header)]
    [Parameter(0.2f, 0f, 1f)]
    public float Shape
    {
        get => _shape;
        set => _shape = value;
    }

    [Name("Sharpness")]
    [Parameter(0.6f, 0f, 1f)]
    public float ShapeSharpness
    {
        get => _shapeSharpness;
        set => _shapeSharpness = value;
    }

    [Name("Detail Scale")]
    [Parameter(0.25f, 0f, 1f)]
    [Curve(3f)]
    public float ShapeDetailScale
    {
        get => _shapeDetailScale;
        set => _shapeDetailScale = value;
    }

    // Orographic Influence

    [Group("Orographic Influence", GroupType.Header)]
    [GroupToggle]
    [Name("Orographic Influence")]
    [Parameter(false, 0f, 1f)]
    public bool Enable
    {
        get => _enable;
        set => _enable = value;
    }

    [Parameter(false, 0f, 1f)]
    public bool DirectionalPrecipitation
    {
        get => _directionalPrecipitation;
        set => _directionalPrecipitation = value;
    }

    /// <summary>
    /// An int angle 0..360 passed straight to SetDirection. It only matters when Enable and
    /// DirectionalPrecipitation are both on.
    /// </summary>
    [Ticks(TickType.Cardinal)]
    [Parameter(0f, 0f, 360f)]
    public int Direction
    {
        get => _direction;
        set => _direction = value;
    }

    /// <summary>
    /// Reshaped to r*(2-r) before use, so it rises fast near 0 and flattens near 1. For example,
    /// 0.8 becomes 0.96.
    /// </summary>
    [Parameter(0.8f, 0f, 1f)]
    public float RainShadow
    {
        get => _rainShadow;
        set => _rainShadow = value;
    }

    [Separator]
    [Parameter(0f, 90f, 0f, 90f)]
    public Float2 Slope
    {
        get => _slope;
        set => _slope = value;
    }

    [Parameter(0f, 1f, 0f, 1f)]
    public Float2 Altitude
    {
        get => _altitude;
        set => _altitude = value;
    }

    [Parameter(false, 0f, 1f)]
    public bool Reverse
    {
        get => _reverse;
        set => _reverse = value;
    }

    internal override void Build()
    {
        // Get input map
        var baseMap = In.GetMap()?.Copy();
        
        // A missing input map stops the build with a required-input error before anything is
        // committed.
        if (baseMap is null)
        {
            throw ExHelper.RequiredNotConnected(Nv.Erosion36__n9218c117f748d16694becb23);
        }

        RenderAsMask(false);

        // using disposes this mask when Build returns, and inhibitorMap may be the same object, so
        // neither may be kept past Build. The mask is null while Enable is off.
        using var inhibitionMap = BuildInhibitors(baseMap);

        var softMap = Ins.Length > 1 && Ins[1] is not null ? Ins[1].GetMap() : null;

        Map? inhibitorMap;
        // Picks the mask for PE. With neither map it is null; with one, that map is used as is.
        // With both, they are multiplied cell by cell into inhibitionMap, so 0.5 and 0.4 give 0.2.
        if (softMap is null)
        {
            inhibitorMap = inhibitionMap;
        }
        else if (inhibitionMap is null)
        {
            inhibitorMap = softMap;
        }
        else
        {
            inhibitionMap.Process(softMap, (i, a) => i * a);
            inhibitorMap = inhibitionMap;
        }
        
        // The fifth argument is fixed at 0f. NoErosion zeroes the three shape inputs and is also
        // passed last. DepositionBoost d is split into two ramps clamped to 0..1: 2d fills over
        // 0..0.5 and 2(d-0.5) over 0.5..1. So d = 0.75 gives 1 and 0.5, and d = 0.25 gives 0.5 and
        // 0.
        var maps = Erosions.PE(
            baseMap, 
            inhibitorMap, 
            Duration, 
            Downcutting, 
            0f,
            ErosionScale,
            SuspendedLoadDischargeAmount,
            SuspendedLoadDischargeAngle,
            BedLoadDischargeAmount,
            BedLoadDischargeAngle,
            CoarseSedimentsDischargeAmount,
            CoarseSedimentsDischargeAngle,
            NoErosion ? 0f : Shape,
            NoErosion ? 0f : ShapeSharpness,
            NoErosion ? 0f : ShapeDetailScale,
            Seed,
            (DepositionBoost * 2f).Saturate(),
            ((DepositionBoost - 0.5f) * 2f).Saturate(),
            NoErosion);

        // When PE yields null, no output is committed for this build.
        if (maps is null) return;
        
        // Commit outputs
        Commit(maps[0], true, true);
        Commit(Nv.Erosion39__n9218c117f748d16694becb23, maps[1]);
        Commit(Nv.Erosion40__n9218c117f748d16694becb23, maps[2]);
        Commit(Nv.Erosion41__n9218c117f748d16694becb23, maps[3]);
    }

    /// <summary>
    /// Stays null until a build with DirectionalPrecipitation on. After that, the same instance is
    /// redirected and rerun on each such build.
    /// </summary>
    private ShadowLighting? lighting;

    // The directional light the rain shadow is cast with, made once per node.
    private void CreateLighting() => lighting ??= new ShadowLighting();

    // Orographic influence map
    private Map? BuildInhibitors(Map map)
    {
        // A disabled group returns null, which Build treats as no mask.
        if (!Enable) return null;

        var angle = Direction;
            
        // The product combines both masks. The two source masks are disposed below, and only
        // altitudeSlope leaves the method.
        var slopeSteepness = map.Steepness(Slope.X, Slope.Y, 0f);
        var altitudeMask = map.Altitude(Altitude.X, Altitude.Y, 0f);
        var altitudeSlope = altitudeMask * slopeSteepness;

        if (DirectionalPrecipitation)
        {
            Map? directionalPrecipitationMap = null;
            CreateLighting();
            // (1 - r*(2-r)) scales both the light's direction argument and its strength.
            // RainShadow 1 drives both to 0, while 0 keeps the Dc constants at full value; r = 0.8
            // keeps 0.04 of them.
            var rainShadowScaled = RainShadow * (2f - RainShadow);
            lighting.SetDirection(angle, (1f - rainShadowScaled) * Dc.ErosionDescriptionacoarsesediments__n9218c117f748d16694becb23);
            lighting.Strength = Dc.ErosionHornconcentration__n9218c117f748d16694becb23 * (1f - rainShadowScaled);
            // The lighting runs on map.Copy(), and its Output is taken through Copy() before the
            // intermediate maps are disposed.
            lighting.Run(map.Copy(), null);
            directionalPrecipitationMap = lighting.Output.Copy();
            var product = altitudeSlope * directionalPrecipitationMap;
            // The old product is disposed only after the new one exists, because the multiply
            // reads it.
            altitudeSlope.Dispose();
            altitudeSlope = product;
            directionalPrecipitationMap.Dispose();
        }

        // The inversion applies to the final mask, after any rain-shadow factor.
        if (Reverse) altitudeSlope = altitudeSlope.Invert();

        // The returned map belongs to the caller, which disposes it through using in Build.
        slopeSteepness.Dispose();
        altitudeMask.Dispose();
        
        return altitudeSlope;
    }
}
