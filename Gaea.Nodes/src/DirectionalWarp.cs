/*
 * Warps the input heightmap along a direction angle, using a second map connected to the
 * "Direction" port to drive the warp. With Randomizations above 1, extra warps at seeded, offset
 * angles are blended into the first one, each with an equal weight. Build does the work and
 * UpdateUI shows the blend settings only when they take effect.
 */
#region Using Directives

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;

#endregion

namespace DalsaTec.Gaea.Nodes;
/// <summary>
///     Performs a warp of the terrain that warps it in a specific direction.  The intent is to be able to extrude mesas, gorges, cliffs, etc.
/// </summary>
[Family("Warp")]
[Name("DirectionalWarp")]
[Keywords("directional warp")]
[ShortCode("dw")]
[Toolbox(NodeCategory.Adjust)]
[Classification(Classification.Process)]
public class DirectionalWarp : Node
{
    private const string PORT_CUSTOM = "Custom";
    private BlendMode bBlendMode;
    private float bStrength = 0.25f;
    private float bDirection = 45;
    private int bRandomizations = 1;
    private int bSeed = Global.GetRandomSeed();
    private EdgeBehaviour bEdgeBehaviour = EdgeBehaviour.Smooth;

    /// <summary>
    ///     Initializes a new instance of the <see cref="DirectionalWarp" /> class.
    /// </summary>
    public DirectionalWarp()
    {
        Name = "DirectionalWarp";
        Ports.Add(new Port("Direction", PortType.In));
    }

    /// <summary>
    ///     Warp strength.  Larger strength will cause more distorted mesas.
    /// </summary>
    [Parameter(0.25f, 0, 5)]
    public float Strength
    {
        get => bStrength;
        set => bStrength = value;
    }

    /// <summary>
    ///     Direction to warp.
    /// </summary>
    [Parameter(45, 0, 360)]
    public float Direction
    {
        get => bDirection;
        set => bDirection = value;
    }

    /// <summary>
    ///     The number of times the result is randomized then blended with the original.
    /// </summary>
    [Parameter(1, 1, 10)]
    public int Randomizations
    {
        get => bRandomizations;
        set => bRandomizations = value;
    }

    /// <summary>
    ///     Describes how result will be merged with the input.
    /// </summary>
    [Parameter(Parameters.Choice, BlendMode.Blend, 0, 1)]
    public BlendMode BlendMode
    {
        get => bBlendMode;
        set => bBlendMode = value;
    }

    /// <summary>
    ///     Seed for randomization process.
    /// </summary>
    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => bSeed;
        set => bSeed = value;
    }

    /// <summary>
    ///     When sampling the array, some pixels lie outside the bounds of the area.  This setting will allow control
    ///     over the behaviour of sampling in such events.
    /// </summary>
    [Parameter(Parameters.Choice, EdgeBehaviour.Smooth, 0, 1)]
    [Name("Edge Behaviour")]
    public EdgeBehaviour EdgeBehaviour
    {
        get => bEdgeBehaviour;
        set => bEdgeBehaviour = value;
    }


    /// <summary>
    /// Seed and BlendMode are shown only when Randomizations is above 1, since they are
    /// used only inside the randomization loop.
    /// </summary>
    internal override void UpdateUI()
    {
        bool randomized = Randomizations > 1;
        VisibilityTable["Seed"] = randomized;
        VisibilityTable["BlendMode"] = randomized;
    }

    internal override void Build()
    {
        Map? input = In;
        Map? directionMap = Ins[1];
        // Both ports are required; a missing map throws before any warping starts.
        if (input == null)
            throw ExHelper.RequiredNotConnected("Input");
        if (directionMap == null)
            throw ExHelper.RequiredNotConnected("Direction");
        // The base warp at the exact Direction; it is the result as-is when Randomizations is 1.
        Map result = Warps.DirectionWarp(input, directionMap, Strength, Direction, EdgeBehaviour);
        if (Randomizations > 1)
        {
            // Seeding from Seed makes the sequence of angle offsets repeat on every build with the
            // same seed.
            XorShift64Star xorShift64Star = new(Seed);
            // Runs Randomizations times, each pass blending a fresh warp at Direction plus a
            // random offset into the running result at weight 1 / Randomizations. With
            // Randomizations 4 there are four blends at weight 0.25 on top of the base warp.
            for (int index = 0; index < Randomizations; ++index)
                result = MapBlends.Apply(BlendMode, 1f / Randomizations, result,
                    Warps.DirectionWarp(input, directionMap, Strength, Direction + xorShift64Star.Random(0, 53), EdgeBehaviour));
        }

        Commit(result);
    }
}
