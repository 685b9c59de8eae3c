/*
 * Smooths the input heightmap by passing it to Migrated.DenoiseProcess along with the chosen
 * denoise type, the pass count and the amount, then commits the result as the node's output.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Obtain a smoother version of the input by removing random noise while preserving significant structure.
/// </summary>
[Family(kFamilyAdjust)]
[Name("Denoise")]
[ShortCode("dn")]
[Toolbox(NodeCategory.Adjust)]
[Classification(Classification.LOCAL)]
public class Denoise : Node
{
    private DenoiseType type;
    private float amount = 0.5f;
    private int passes = 1;

    public Denoise()
    {
        Name = "Denoise";
    }

    [Parameter(Parameters.Combo)]
    public DenoiseType Type
    {
        get => type;
        set => type = value;
    }

    [Parameter(0.5f, 0f, 1f)]
    [Curve(3f)]
    public float Amount
    {
        get => amount;
        set => amount = value;
    }

    /// <summary>
    /// Passes runs from 1 to 10. The value reaches the denoiser unchanged.
    /// </summary>
    [Parameter(1f, 1f, 10f)]
    public int Passes
    {
        get => passes;
        set => passes = value;
    }

    internal override void Build()
    {
        var low = Migrated.DenoiseProcess(GetInputMap(kPortInput)!, Type, Passes, Amount);
        Commit(low, true, false);
    }
}
