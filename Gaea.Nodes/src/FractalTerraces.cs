/*
 * Builds fractal terraces from the input height map and an optional modulation map, producing a
 * height result and a color layers map. Build copies the input, raises it by OffsetZ when
 * positive, and passes it with every parameter to Profiles.FractalTerrace. It then lowers the
 * first returned map by the same amount and commits it to the main output, with the second going
 * to the Layers port. UpdateUI ties the tilt and warp controls to ApplyTilt, and WarpStyle and
 * MicroShape to ShapesSeparation.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;
using System;

namespace DalsaTec.Gaea.Nodes;

[Name(nameof(FractalTerraces))]
[Family("Terrace")]
[ShortCode("ft")]
[Toolbox(NodeCategory.Render)]
[Classification(Classification.Abstract)]
public class FractalTerraces : Node
{

    /// <summary>
    /// These names are used to create the ports in the constructor, and the Layers name is used
    /// again when Build commits the second result.
    /// </summary>
    private const string PORT_LAYERS = "Layers";
    private const string PORT_MODULATION = "Modulation";
    private float mShape;
    private bool mShapesSeparation;
    private float mMicroShape;
    private float mCharacter;
    private float mThicknessUniformity;
    private float mHardnessUniformity;
    private float mOffsetZ;
    private bool mProtectRange;
    private bool mApplyTilt;
    private int mDirection;
    private ABCD mWarpStyle;
    
    /// <summary>Real-world name representation of this node.</summary>
    public FractalTerraces()
    {
        Name = nameof(FractalTerraces);
        // Layers is an extra output port set to render as color.
        Ports.Add(new Port(PORT_LAYERS, PortType.Out) { RenderIntent = RenderIntent.Color });
        // Modulation is an extra input. Build also tells FractalTerrace whether Ins[1] is
        // connected.
        Ports.Add(new Port(PORT_MODULATION, PortType.In));
    }

    [Parameter(0.1, DefaultValues.Zero, DefaultValues.One)]
    [Name("Spacing")]
    [Curve(DefaultValues.Three)]
    public float Spacing
    {
        get;
        set;
    } = 0.1f;

    /// <summary>
    /// Octaves defaults to 12, which is also its attribute maximum, with 1 as the lowest value.
    /// </summary>
    [Parameter(12, 1, 12)]
    [Name("Octaves")]
    public int Octaves
    {
        get;
        set;
    } = 12;

    [Parameter(0.5, DefaultValues.Zero, DefaultValues.One)]
    [Name("Intensity")]
    public float Intensity
    {
        get;
        set;
    } = 0.5f;

    [Parameter(DefaultValues.Zero, DefaultValues.NegOne, DefaultValues.One)]
    [Name("Shape")]
    public float Shape
    {
        get => mShape;
        set => mShape = value;
    }

    [Parameter(Parameters.ValueInt)]
    public int Seed
    {
        get;
        // Each new node draws its own random Seed at construction, and TiltSeed does the same, so
        // fresh nodes differ until the seeds are set.
        set;
    } = Global.GetRandomSeed();

    [Group("Advanced", GroupType.Normal, false)]
    [Parameter]
    [Name("Shapes separation")]
    public bool ShapesSeparation
    {
        get => mShapesSeparation;
        set => mShapesSeparation = value;
    }
    /// <summary>
    /// Same 1 to 12 range as Octaves, but starting at 5.
    /// </summary>
    [Parameter(DefaultValues.Five, DefaultValues.One, 12)]
    [Name("Macro octaves")]
    public int MacroOctaves
    {
        get;
        set;
    } = 5;

    [Parameter(DefaultValues.Zero, DefaultValues.NegOne, DefaultValues.One)]
    [Name("Micro shape")]
    public float MicroShape
    {
        get => mMicroShape;
        set => mMicroShape = value;
    }

    [Parameter(DefaultValues.Zero, DefaultValues.Zero, DefaultValues.One)]
    [Name("Character")]
    public float Character
    {
        get => mCharacter;
        set => mCharacter = value;
    }

    [Parameter(DefaultValues.Zero, DefaultValues.Zero, DefaultValues.One)]
    [Name("Thickness uniformity")]
    public float ThicknessUniformity
    {
        get => mThicknessUniformity;
        set => mThicknessUniformity = value;
    }

    [Parameter(DefaultValues.Zero, DefaultValues.Zero, DefaultValues.One)]
    [Name("Hardness uniformity")]
    public float HardnessUniformity
    {
        get => mHardnessUniformity;
        set => mHardnessUniformity = value;
    }

    [Parameter(0.6, DefaultValues.Zero, DefaultValues.One)]
    [Name("Strata details")]
    public float StrataDetails
    {
        get;
        set;
    } = 0.6f;

    [Parameter(DefaultValues.Zero, DefaultValues.Zero, DefaultValues.One)]
    public float OffsetZ
    {
        get => mOffsetZ;
        set => mOffsetZ = value;
    }

    [Parameter]
    [Name("Protect Range")]
    public bool ProtectRange
    {
        get => mProtectRange;
        set => mProtectRange = value;
    }

    [Group("Tilt", GroupType.Normal, false)]
    [Parameter]
    [Name("Apply Tilt")]
    public bool ApplyTilt
    {
        get => mApplyTilt;
        set => mApplyTilt = value;
    }

    [Parameter((0.5), (DefaultValues.Zero), (DefaultValues.One))]
    [Name("Tilt Amount")]
    public float TiltAmount
    {
        get;
        set;
    } = 0.5f;

    /// <summary>
    /// Direction is an int even though its attribute maximum is written as 360f, so it holds whole
    /// values from 0 to 360.
    /// </summary>
    [Parameter((DefaultValues.Zero), (DefaultValues.Zero), 360f)]
    [Name("Direction")]
    public int Direction
    {
        get => mDirection;
        set => mDirection = value;
    }

    [Parameter(Parameters.ValueInt)]
    [Name("Tilt Seed")]
    public int TiltSeed
    {
        get;
        set;
    } = Global.GetRandomSeed();

    [Parameter((0.33), (DefaultValues.Zero), (DefaultValues.One))]
    [Name("Warp Amount")]
    public float WarpAmount
    {
        get;
        set;
    } = 0.33f;

    [Parameter((0.33), (DefaultValues.Zero), (DefaultValues.One))]
    [Name("Warp Size")]
    public float WarpSize
    {
        get;
        set;
    } = 0.33f;

    [Parameter(Parameters.ValuePick, ABCD.A, DefaultValues.Zero, DefaultValues.One)]
    [Name("Warp Style")]
    public ABCD WarpStyle
    {
        get => mWarpStyle;
        set => mWarpStyle = value;
    }
    internal override void UpdateUI()
    {
        VisibilityTable[nameof(Direction)] = ApplyTilt;
        VisibilityTable[nameof(TiltAmount)] = ApplyTilt;
        VisibilityTable[nameof(TiltSeed)] = ApplyTilt;
        // The warp settings are hidden along with the tilt settings whenever ApplyTilt is off, while
        // Seed stays visible.
        VisibilityTable["Seed"] = true;
        VisibilityTable["WarpSize"] = ApplyTilt;
        VisibilityTable["WarpAmount"] = ApplyTilt;
        // WarpStyle follows ShapesSeparation, not ApplyTilt, so it can be visible while WarpAmount
        // and WarpSize are hidden, or the reverse.
        VisibilityTable["WarpStyle"] = ShapesSeparation;
        VisibilityTable["MicroShape"] = ShapesSeparation;
    }
    internal override void Build()
    {
        // Read map

        var map = In.ReadMap().Copy();

        // This is read unconditionally, and the connection state goes to FractalTerrace as a
        // separate flag.
        var modulation = Ins[1].ReadMap();

        // set

        if (OffsetZ > DefaultValues.Zero)
        {
            // For example, with OffsetZ 0.2 a height of 0.5 enters FractalTerrace as 0.7, and the
            // committed height map is lowered by 0.2 again afterward.
            map += OffsetZ;
        }

        // process

        var result = Profiles.FractalTerrace(map, modulation, Spacing, Octaves, Intensity, Shape, Seed,
                        ShapesSeparation, MacroOctaves, MicroShape, Character, ThicknessUniformity,
                        HardnessUniformity, StrataDetails, ProtectRange, Ins[1].IsConnected,
                        ApplyTilt, TiltAmount, TiltSeed, Direction,
                        WarpAmount, WarpSize, WarpStyle);

        // output

        if (OffsetZ > DefaultValues.Zero)
        {
            // Only the height result is shifted back. The layers map in result[1] keeps whatever
            // FractalTerrace produced.
            result[0] -= OffsetZ;
        }
        // The first element goes to the default output and the second to Layers, so FractalTerrace
        // must return at least two maps.
        Commit(result[0]);

        Commit(PORT_LAYERS, result[1]);
    }
}
