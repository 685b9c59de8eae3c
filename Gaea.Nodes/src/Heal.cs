/*
 * Reconstructs the input map by running ImageMagick's wavelet denoise on it repeatedly. Build
 * converts the map to a MagickImage and applies WaveletDenoise Passes times with a percentage
 * derived from Reconstruction. It then converts the image back and commits it.
 */
#region Using Directives

using ImageMagick;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;

#endregion

namespace DalsaTec.Gaea.Nodes;

[Family("Utilities")]
[Name(nameof(Heal))]
[Keywords("reconstruct")]
[ShortCode("hl")]
[Toolbox(NodeCategory.Advanced)]
[Classification(Classification.Abstract)]
public class Heal : Node
{
    private float mReconstruction = 0.3f;
    private int mPasses = 1;

    /// <summary>Real-world name representation of this node.</summary>
    public Heal()
    {
        Name = nameof(Heal);
    }

    [Parameter(0.3f, DefaultValues.Zero, DefaultValues.One)]
    public float Reconstruction
    {
        get => mReconstruction;
        set => mReconstruction = value;
    }

    [Parameter(DefaultValues.One, 1, 10)]
    public int Passes
    {
        get => mPasses;
        set => mPasses = value;
    }

    /// <summary>Build/Rebuild when modifying parameters, inputs, or eOutput rules.</summary>
    internal override void Build()
    {
        // The using declaration disposes the image when Build returns, after ToMap has produced
        // the result.
        using var image = In.ReadMap().ToMagickImage();

        // With Passes at 0 or less, the loop is skipped and the input is committed after only the
        // round-trip conversion.
        for (var i = 0; i < Passes; i++)
        {
            image.WaveletDenoise(new Percentage(Reconstruction.ToPercent()));
        }

        var result = image.ToMap();

        Commit(result);
    }
}
