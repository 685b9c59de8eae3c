/*
 * Compresses a heightmap's profile by handing it to Profiles.GraphicEQ with two values derived
 * from Amount and the rest fixed at 1, then passing the result through Migrated.Profile and
 * committing it.
 */
#region Using Directives

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

#endregion

namespace DalsaTec.Gaea.Nodes;
/// <summary>
///     Deflates terrains by reducing the extreme ends of cliffs and valleys.  Cliffs
///     are moved downward while valleys are moved upward relative to horizon.
/// </summary>
[Family("Profile")]
[Name("Deflate")]
[Toolbox(NodeCategory.Adjust)]
[ShortCode("df")]
[Classification(Classification.Process)]
public class Deflate : Node
{
    private float bAmount = 0.5f;

    /// <summary>
    ///     Initializes a new instance of the <see cref="Deflate" /> class.
    /// </summary>
    public Deflate()
    {
        Name = "Deflate";
    }

    /// <summary>
    ///     Adjust the amount the profile is deflated.  This value is multiplied by the cliffTop and valley values
    ///     as this amount is increased, cliffs and valleys are compressed nearer the mean (horizontal) of the data.
    /// </summary>
    [Parameter(0.5f, 0, 1)]
    public float Amount
    {
        get => bAmount;
        set => bAmount = value;
    }


    /// <summary>
    /// For Amount 0.5 the calls receive max(0, 1 − 0.1) = 0.9 and −0.5; at Amount 1 they become 0.8
    /// and −1. Across the allowed range 0..1 the Max clamp never applies.
    /// </summary>
    internal override void Build() =>
        Commit(Migrated.Profile(Profiles.GraphicEQ(In.Copy(), MathF.Max(0.0f, 1f - Amount * 0.2f), 0.0f - Amount,
            1f, 1f, 1f, 1f, 1f)));
}
