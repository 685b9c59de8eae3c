/*
 * Applies gamma correction with Magick.NET. The input map becomes an image, is corrected with a
 * fixed value or AutoGamma, and is converted back to a map.
 */
using ImageMagick;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Gamma")]
[Family("Adjust")]
[Toolbox(NodeCategory.Tonal)]
[ShortCode("ga")]
[Classification(Classification.Filter)]
public class Gamma : Node
{
    private float gammaValue = .44f;
    private bool automatic;

    public Gamma()
    {
        Name = "Gamma";
    }

    [Parameter(.44f, 0, 4), Name("Gamma")]
    public float GammaValue { get => gammaValue; set => gammaValue = value; }

    [Parameter(false, 0, 1)]
    public bool Automatic { get => automatic; set => automatic = value; }

    internal override void UpdateUI()
    {
        // The manual value is hidden in automatic mode because it is then ignored.
        VisibilityTable["GammaValue"] = !Automatic;
    }

    internal override void Build()
    {
        var inMap = In.Map;
        var image = inMap.GetImage();
        // Multi-channel input keeps colour display, and single-channel input is shown as a
        // heightfield.
        if (inMap.NumberOfChannels > 1)
            RenderAsColor(true);
        else
            RenderAsHeightfield(true);
        if (Automatic)
            image.AutoGamma();
        else
            image.GammaCorrect(GammaValue);
        Commit(image.GetMap(true), true, true);
    }
}
