using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Compresses a range of values and extend the rest to extend it dynamic range, example: compact the flat stright terrains but make the peaks and valley even more prominent.
/// </summary>
[Family(kFamilyProfile)]
[Name("Deflate")]
[Toolbox(DalsaTec.Gaea.Engine.Fx.NodeCategory.Adjust)]
[ShortCode("df")]
[Classification(Classification.LOCAL)]
public class Deflate : Node
{
    private float amount = 0.5f;

    public Deflate()
    {
        Name = "Deflate";
    }

    [Parameter(0.5f, 0f, 1f)]
    public float Amount
    {
        get => amount;
        set => amount = value;
    }

    internal override void Build()
    {
        // Amount maps onto the first two equalizer bands and the rest stay at 0.5. At Amount 0.5
        // the bands are 0.25 and 0, at Amount 1 they are 0 and -0.5. The first band is clamped at
        // zero, the second is not.
        Commit(Profiles.GraphicEQ(GetInputMap(kPortInput)!.Copy(),
                 Math.Max(0f, 0.5f - Amount * 0.5f ), 0.5f - Amount, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f)!.ToArray(),
            true, false);
    }
}
