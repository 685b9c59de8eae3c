/*
 * Reshapes the input map with a seven-band equalizer, where each Band property holds the value for
 * one band. Build passes a copy of the input with all seven values to Profiles.GraphicEQ and
 * commits the result. The properties only store values and add no logic of their own.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Name(nameof(GraphicEQ))]
[Family("Profile")]
[Toolbox(NodeCategory.Advanced)]
[Classification(Classification.Abstract)]
[Keywords("geq gq")]
[ShortCode("gq")]
public class GraphicEQ : Node
{
    /// <summary>
    /// All seven bands start at 1.0, matching the DefaultValues.One default in each attribute. The
    /// fields have no access modifier, so they are private by C# default.
    /// </summary>
    float mBand1 = 1.0f;
    float mBand2 = 1.0f;
    float mBand3 = 1.0f;
    float mBand4 = 1.0f;
    float mBand5 = 1.0f;
    float mBand6 = 1.0f;
    float mBand7 = 1.0f;
    
    /// <summary>Real-world name representation of this node.</summary>
    public GraphicEQ()
    {
        Name = nameof(GraphicEQ);
    }

    [Parameter(DefaultValues.One, DefaultValues.Zero, DefaultValues.Two)]
    public float Band1
    {
        get => mBand1;
        set => mBand1 = value;
    }

    [Parameter(DefaultValues.One, DefaultValues.Zero, DefaultValues.Two)]
    public float Band2
    {
        get => mBand2;
        set => mBand2 = value;
    }

    [Parameter(DefaultValues.One, DefaultValues.Zero, DefaultValues.Two)]
    public float Band3
    {
        get => mBand3;
        set => mBand3 = value;
    }

    [Parameter(DefaultValues.One, DefaultValues.Zero, DefaultValues.Two)]
    public float Band4
    {
        get => mBand4;
        set => mBand4 = value;
    }

    [Parameter(DefaultValues.One, DefaultValues.Zero, DefaultValues.Two)]
    public float Band5
    {
        get => mBand5;
        set => mBand5 = value;
    }

    [Parameter(DefaultValues.One, DefaultValues.Zero, DefaultValues.Two)]
    public float Band6
    {
        get => mBand6;
        set => mBand6 = value;
    }

    [Parameter(DefaultValues.One, DefaultValues.Zero, DefaultValues.Two)]
    public float Band7
    {
        get => mBand7;
        set => mBand7 = value;
    }

    /// <summary>Build/Rebuild when modifying parameters, inputs, or eOutput rules.</summary>
    internal override void Build()
    {
        // set

        var map = In.ReadMap().Copy();

        // GraphicEQ receives the copied map rather than the one ReadMap returned. The bands are
        // passed by position from Band1 to Band7, so this order must match GraphicEQ's parameter
        // order.
        var result = Profiles.GraphicEQ(map, Band1, Band2, Band3, Band4, Band5, Band6, Band7);

        Commit(result);
    }
}
