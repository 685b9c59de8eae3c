/*
 * Defines a primitive node whose YC runs a fixed chain of generator calls and outputs the result
 * as a Heightfield. Each stage gets its own seed, from Seed up to Seed + 4. The constructor sets
 * the name, node class and flags, and DC builds the ordered parameter list before calling base.DC.
 * Before output, YC scans the combined field for its smallest sample and passes that value to
 * A.TNE.M.
 */
using System;
using Gaea.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using System.Windows.Media;
namespace Gaea.Layers.Primitives;
[Serializable]
public class Ridge : LayerBase
{
    public Ridge()
    {
        Name = "Ridge";
        NodeType = NodeClass.Primitive;
        IsCancellable = true;
        Variant = 1;
    }

    /// <summary>
    /// Init
    /// </summary>
    public override void DC()
    {
        SolidColorBrush greenBrush = A.KAA.SC("#00bda4");
        Parameters =
        [
            new PTitle("Mountain Ridge", false){IsOpen = true},
            new PDouble("Scale", 0.75, 0, 1){Brush = A.KAA.SC("#f6d973")},
            new PDouble("Height", 0.6, 0, 1){Brush = A.KAA.SC("#52a779")},
            new PDouble("Definition", 0.4, 0.25, 1){Brush = A.KAA.SC("#1683b1")},
            A.EZA.O("Seed"),
            new PTitle("Advanced settings", false){IsOpen = false},
            new PDouble("Scale X", 1d, 0.01, 2.5){Brush = greenBrush},
            new PDouble("Scale Y", 1d, 0.01, 2.5){Brush = greenBrush}
        ];
        Ports.U();

        base.DC();
    }

    /// <summary>
    /// Run
    /// </summary>
    public override bool YC(A.FZA context, ref Heightfield[] inputs, ref Heightfield? output)
    {
        var seed = YM("Seed");
        // With Scale at 0.75 the second argument to A.XKE.J is 1 - 0.75 * 1.05 = 0.2125. Height
        // goes whole to the inner call and halved to the outer one (0.6 and 0.3).
        var heightmap = A.TNE.M(A.TNE.E(A.XKE.J(context.Size, 1f - GM("Scale") * 1.05f, 2, 3, 2, 0.1f, 0.03f, 10, seed, 0, 0, GM("Scale X", 1), GM("Scale Y", 1), 0.45f), 0, GM("Height")), GM("Height") / 2);

        var mask = A.XKE.W(context.Size, A.FKE.C, 0.75f, seed: seed + 1);
        var perlin = new A.INE().C(mask, 67, 0.6f, 0.44f, 0.8f, seed: seed + 2);
        // The inner A.OFE.C call reads perlin before the reassignment, so A.PNE.U receives both
        // the earlier field and its processed copy. With Definition at 0.4, the third argument is
        // 1 - 0.4 * 0.99 = 0.604.
        perlin = A.PNE.U(perlin, A.OFE.C(perlin, context.Size.X, 1f - GM("Definition") * 0.99f, 1f, true, 0f, A.OFE.ZFE.C, 0f, 12, 0.5f, false, 1, A.OFE.TFE.S, A.OFE.AFE.C, seed + 3, null, 0f, 45f, 0.45f));

        var def = A.OFE.U(heightmap, perlin, context.Size.X, GM("Definition") * 1.25f * context.Size.X, 45f, A.OFE.AFE.S);
        var bent = A.OFE.C(def, context.Size.X, GM("Scale") / 2, 0.65f, true, 0, A.OFE.ZFE.E, 0.4f, 12, 0.5f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, seed + 4, null, 0f, 45f, 0.45f);

        var hf = A.PNE.D(def, bent);
        hf = A.TNE.E(hf, 0, GM("Scale"));
        // Starting at 1.0 caps the found minimum at 1.0, and an empty array leaves it at 1.0.
        var min = 1.0f;
        for (int i = 0; i < hf.Length; i++)
        {
            min = System.Math.Min(hf[i], min);
        }
        hf = A.TNE.M(hf, min);

        RM(context, "Output", null, new Heightfield(hf), output);

        return true;
    }
}
