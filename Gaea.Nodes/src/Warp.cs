#region

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;

#endregion

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Applies warp to the map.
/// </summary>
[Name("Warp")]
[Family("Warp")]
[ShortCode("w")]
[Toolbox(NodeCategory.Modifier)]
[Classification(Classification.Preview)]
public class Warp : Node
{
    /// <summary>
    /// Name of the second input; Build and UpdateUI reach it through Ins[1].
    /// </summary>
    private const string PORT_MODULATOR = "Modulator";

    #region Parameters

    /// <summary>
    /// The size of the warping.
    /// </summary>
    [Group("Warp")]
    [Parameter(0.5f, 0.0f, 1.0f)]
    public float Size
    {
        get;
        set;
    } = 0.5f;


    /// <summary>
    /// The effect strength.
    /// </summary>
    [Parameter(0.5f, 0.0f, 1.0f)]
    public float Strength
    {
        get;
        set;
    } = 0.5f;

    /// <summary>
    /// Scales the map non-uniformly to stretch and squish the warping.
    /// Higher values stretch the displacement.
    /// </summary>
    [Parameter(0.0f, 0.0f, 1.0f)]
    [Name("Z Scale")]
    public float ZScale
    {
        get;
        set;
    } = 0.0f;

    /// <summary>
    /// The warp noise type to be applied to the map.
    /// </summary>
    [Parameter(Parameters.Default, WarpNoiseType.PerlinFBM, 0.0f, 1.0f)]
    [Name("Warp Source")]
    public WarpNoiseType NoiseType
    {
        get;
        set;
    } = WarpNoiseType.PerlinFBM;

    #region Noise

    /// <summary>
    /// Detail perturbation.
    /// </summary>
    [Parameter(0.5f, 0.0f, 1.0f)]
    public float Perturbation
    {
        get;
        set;
    } = 0.5f;

    /// <summary>
    /// Complexity of the noise.
    /// </summary>
    [Parameter(12, 1, 12)]
    public int Complexity
    {
        get;
        set;
    } = 12;

    /// <summary>
    /// Edge size or gaps size.
    /// </summary>
    [Parameter(0.4f, 0.0f, 1.0f)]
    public float Roughness
    {
        get;
        set;
    } = 0.4f;

    /// <summary>
    /// Normalize the noise between 0.0 and 1.0.
    /// </summary>
    [Parameter]
    public bool Normalized
    {
        get;
        set;
    }

    #endregion

    /// <summary>
    /// Edge behaviour.
    /// </summary>
    [Parameter(Parameters.Default, EdgeBehaviour.Constrained, 0.0f, 1.0f)]
    [Name("Edge Behaviour")]
    public EdgeBehaviour EdgeBehaviour
    {
        get;
        set;
    } = EdgeBehaviour.Constrained;
    
    /// <summary>
    /// Strength of the modulation inputs.
    /// </summary>
    [Parameter(0.0f, 0.0f, 1.0f)]
    public float Modulation
    {
        get;
        set;
    }

    /// <summary>
    /// Directional lock for modulation inputs.
    /// </summary>
    [Parameter(45.0, 0, 360)]
    [Name("Modulation Direction")]
    public float ModulationDirection
    {
        get;
        set;
    } = 45;

    /// <summary>
    /// Seed value for random number generator.
    /// </summary>
    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get;
        set;
    } = Engine.Global.GetRandomSeed();

    #region Iterative

    /// <summary>
    /// The number of iterations to apply.
    /// </summary>
    [Group("Iterative")]
    [Parameter(1, 1, 50)]
    public int Iterations
    {
        get;
        set;
    } = 1;

    /// <summary>
    /// The iterative warp mode to use.
    /// </summary>
    [Parameter(Parameters.Default, WarpMode.VectorField, 0.0f, 1.0f)]
    public WarpMode Mode
    {
        get;
        set;
    } = WarpMode.VectorField;

    #endregion

    #endregion

    #region Construction

    /// <summary>
    /// The constructor used when creating a Warp instance.
    /// </summary>
    public Warp()
    {
        Name = "Warp";
        Ports.Add(new Port(PORT_MODULATOR, PortType.In | PortType.Optional));
    }

    #endregion

    #region UI

    /// <summary>
    /// Update the node UI.
    /// </summary>
    internal override void UpdateUI()
    {
        // Size only matters for noise types ordered after Unmodulated, so this relies on the order
        // of WarpNoiseType.
        VisibilityTable["Size"] = NoiseType > WarpNoiseType.Unmodulated;

        // Iterations and Mode only take effect with a modulator, so they are shown only when the
        // second input is connected.
        VisibilityTable["Iterations"] = VisibilityTable["Mode"] = Ins[1].IsConnected;
    }

    #endregion

    #region Build

    /// <summary>
    /// Build the node.
    /// </summary>
    internal override void Build()
    {
        var source = In;

        if (source.NumberOfChannels == 1)
        {
            // Single-channel input is warped directly and shown as a heightfield. The closing 100
            // is passed in the same way on the colour path.
            var warped = Warps.FractalWarp(source, Size, Strength, false, ZScale, NoiseType, Perturbation, Complexity, Roughness, Normalized, Iterations,
                (IterativeWarpMode)Mode, EdgeBehaviour, Seed, Ins[1], Modulation,
                ModulationDirection, 100f);
            RenderAsHeightfield();
            Commit(warped);
            return;
        }

        // Each colour channel is warped on its own with the same seed and settings, so all
        // channels shift together and stay aligned.
        var result = new Map[source.NumberOfChannels];
        for (var i = 0; i < source.NumberOfChannels; i++)
        {
            // Each channel's data is copied into a standalone map before warping, so the input
            // itself is left untouched.
            result[i] = Warps.FractalWarp(source.GetMap()[i].Data.ToMap(), Size, Strength, false, ZScale, NoiseType, Perturbation, Complexity, Roughness, Normalized,
                Iterations,
                (IterativeWarpMode)Mode, EdgeBehaviour, Seed, Ins[1], Modulation,
                ModulationDirection, 100f);
        }

        {
            RenderAsColor();
            Commit(new Map(result));

            // The per-channel maps are disposed after Commit, once the combined map has been built
            // from them.
            foreach (var map in result)
            {
                map.Dispose();
            }
        }
    }

    #endregion
}
