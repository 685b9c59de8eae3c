/*
 * Textures the input map in the style chosen by Method. Build takes one of two paths: Bulge adds
 * scaled Perlin noise seeded by the node Id, and every other style goes through
 * GroundTextureProcess with Strength, Coverage and Density. UpdateUI shows Density and Coverage
 * only for Blur.
 */
#region Using Directives

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;

#endregion

namespace DalsaTec.Gaea.Nodes;

[Family("Superficial")]
[Name(nameof(GroundTexture))]
[Keywords("surfacer")]
[ShortCode("gt")]
[Toolbox(NodeCategory.Render)]
[Classification(Classification.Abstract)]
public class GroundTexture : Node
{
    /// <summary>
    /// Method starts at GroundStyle's default member because nothing sets it, and Density starts at
    /// zero.
    /// </summary>
    private GroundStyle mGroundStyle;
    private float mDensity;

    /// <summary>Real-world name representation of this node.</summary>
    public GroundTexture()
    {
        Name = nameof(GroundTexture);
    }

    [Parameter(Parameters.StripePick, SharpenMethod.Frequency, DefaultValues.Zero, DefaultValues.One)]
    public GroundStyle Method
    {
        get => mGroundStyle;
        set => mGroundStyle = value;
    }

    [Parameter(0.25f, DefaultValues.Zero, DefaultValues.One)]
    public float Strength
    {
        get;
        set;
    } = 0.25f;

    [Parameter(0.33f, DefaultValues.Zero, DefaultValues.One)]
    public float Coverage
    {
        get;
        set;
    } = 0.33f;

    [Parameter((DefaultValues.Zero), (-1.0f), (DefaultValues.One))]
    public float Density
    {
        get => mDensity;
        set => mDensity = value;
    }

    internal override void UpdateUI()
    {
        VisibilityTable["Density"] = Method == GroundStyle.Blur;
        VisibilityTable["Coverage"] = Method == GroundStyle.Blur;
    }

    /// <summary>Build/Rebuild when modifying parameters, inputs, or eOutput rules.</summary>
    internal override void Build()
    {
        var map = In.ReadMap();

        if (Method == GroundStyle.Bulge)
        {
            // Seeding with Id ties the noise to this node, and its size follows
            // context.Resolution.X. All other noise settings are fixed here.
            var nmap = Noises.Perlin(context.Resolution.X, 0.5f, 10, 0.45f, PerlinNoiseType.Standard, Id,
                NoiseWarpType.Complex, 0.2f, 0.5f, 10, 1.0f, 1.0f, 0.0f, 0.0f);

            // Strength is scaled by 2.41 before weighting the noise, so the default 0.25 adds the
            // noise times about 0.60.
            Commit(map + nmap * (Strength * 2.41f));
        }
        else
        {
            Commit(map.GroundTextureProcess(Method, Strength, Coverage, Density));
        }
    }
}
