/*
 * Builds a mask from slope and height modifiers and uses it to mix a new color into a previous
 * one. Process multiplies the two modifier results, warps the product, blends a with b using
 * BlendMode and Influence, then mask-blends that result against b.
 */
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Fx.Colors;

// Inside the namespace, so Slope, Height and Warp are these modifiers rather than the nodes of the same names.
using DalsaTec.Gaea.Nodes.Modifiers;

public class MaskSource : IPropable
{
    private Slope _slopeMod = new Slope();
    private Height _heightMod = new Height();
    private Warp _warpMod = new Warp();
    BlendMode _blendMode;
    private float _influence = 1f;

    public Slope Slope
    {
        get => _slopeMod;
        set => _slopeMod = value;
    }

    public Height Height
    {
        get => _heightMod;
        set => _heightMod = value;
    }

    public Warp Warp
    {
        get => _warpMod;
        set => _warpMod = value;
    }

    // composite options
    internal BlendMode BlendMode
    {
        get => _blendMode;
        set => _blendMode = value;
    }

    internal float Influence
    {
        get => _influence;
        set => _influence = value;
    }

    /// <summary>
    /// In CompositeLayer.Build, a is the layer's new color and b the previous composite; both the
    /// mixed color and the mask are returned so the caller can dispose the mask.
    /// </summary>
    public (Map color, Map mask) Process(Map height, Map a, Map b)
    {
        var mask = Slope.Process(height) * Height.Process(height);
        mask = Warp.Process(mask);

        return (MaskBlend.Process(b, Blend.Process(BlendMode, Influence, a, b), mask), mask);
    }
}
