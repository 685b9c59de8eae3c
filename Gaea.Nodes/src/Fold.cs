/*
 * Folds the input map's values with a chosen waveform, with an extra mask input. The constructor
 * adds the mask port. Build then reads the main input and the mask from Ins[1], and FoldProcess
 * receives them with Waveform, Folds and Symmetric before the result is committed.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Name(nameof(Fold))]
[Family("Profile")]
[Toolbox(NodeCategory.Advanced)]
[ShortCode("fo")]
[Keywords("sine mirror")]
[Classification(Classification.Abstract)]
public class Fold : Node
{
    private FoldWaveform mWaveform;
    private float mFolds;
    private bool mSymmetric;
    
    /// <summary>Real-world name representation of this node.</summary>
    public Fold()
    {
        // Folds and Symmetric are set to match their attribute defaults of 2 and true, while
        // Waveform keeps its enum default.
        mFolds = 2.0f;
        mSymmetric = true;
        Name = nameof(Fold);
        // Build reads the mask with Ins[1]?, so if Ins[1] is null the mask passed to FoldProcess
        // is null rather than throwing.
        Ports.Add(new Port(Globals.Mask, PortType.In));
    }

    /// <summary>Sine/Triangle/Trapezoid</summary>
    [Parameter((Parameters.ValuePick), FoldWaveform.Sine, (DefaultValues.Zero), (DefaultValues.One))]
    [Name(nameof(Waveform))]
    public FoldWaveform Waveform
    {
        get => mWaveform;
        set => mWaveform = value;
    }

    /// <summary>Number of folds</summary>
    [Parameter((2.0), (DefaultValues.Zero), (DefaultValues.Ten))]
    public float Folds
    {
        get => mFolds;
        set => mFolds = value;
    }

    [Parameter((true), (DefaultValues.Zero), (DefaultValues.One))]
    public bool Symmetric
    {
        get => mSymmetric;
        set => mSymmetric = value;
    }

    /// <summary>Build/Rebuild when modifying parameters, inputs, or eOutput rules.</summary>
    internal override void Build()
    {
        // Validate input

        if (!In.IsConnected)
        {
            // Without a connected main input, Build returns before Commit, so this pass produces
            // no new output.
            return;
        }

        // Read map

        var map = In.ReadMap();

        // Read mask

        var mask = Ins[1]?.ReadMap();

        // process

        var result = map.FoldProcess(mask, Waveform, Folds, Symmetric);

        // output

        Commit(result);
    }
}
