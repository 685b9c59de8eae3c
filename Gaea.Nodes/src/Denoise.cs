/*
 * Smooths the input heightmap in one call to Migrated.DenoiseProcess, driven by three settings:
 * the denoise type, the number of passes (1 to 10) and the strength (0 to 1).
 */
#region Using Directives

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

#endregion

namespace DalsaTec.Gaea.Nodes;
/// <summary>
///     Smooths out blocky or pitted surfaces by intermixing isolated data with average values.
/// </summary>
[Family("Adjust")]
[Name("Denoise")]
[ShortCode("dn")]
[Toolbox(NodeCategory.Adjust)]
[Classification(Classification.Process)]
public class Denoise : Node
{
    private DenoiseType bDenoiseType;
    private float bAmount = 0.5f;
    private int bPasses = 1;

    /// <summary>
    ///     Initializes a new instance of the <see cref="Denoise" /> class.
    /// </summary>
    public Denoise()
    {
        Name = "Denoise";
    }

    /// <summary>
    ///     Gets or sets denoise type.
    /// </summary>
    [Parameter(Parameters.Enumeration)]
    public DenoiseType Type
    {
        get => bDenoiseType;
        set => bDenoiseType = value;
    }

    /// <summary>
    ///     Gets or sets the amount by which to denoise.
    /// </summary>
    [Parameter(0.5f, 0, 1)]
    [Curve(CurveType.Intensity)]
    public float Amount
    {
        get => bAmount;
        set => bAmount = value;
    }

    /// <summary>
    ///     Gets or sets the number of passes to run the denoise.
    /// </summary>
    [Parameter(1, 1, 10)]
    public int Passes
    {
        get => bPasses;
        set => bPasses = value;
    }


    internal override void Build()
    {
        // In is passed straight through without a Copy, unlike the sibling nodes. Type, Passes and
        // Amount reach DenoiseProcess unchanged, so the parameter attributes alone set their
        // ranges.
        Map a = Migrated.DenoiseProcess(In, Type, Passes, Amount);
        Commit(a);
    }
}
