/*
 * Builds a field from one small-structure stage, plus a loop of large-structure stages when Passes
 * exceeds 1. YC calls GC first, so parameter visibility follows the current Passes value. Large
 * pass i uses seed Seed + 2 + i, and its angle and turbulence offsets come from a Random seeded
 * with Seed; the small stage uses Seed + 1. The first pass starts the accumulator, later passes
 * merge into it with A.PNE.C, and the sum goes through A.XXE.O before being combined with the
 * small field.
 */
using System;
using Gaea.Core.Parameters;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Layers.Primitives;

[Serializable]
public class Shelves : LayerBase
{
    public Shelves()
    {
        Name = "DriftNoise";
        NodeType = NodeClass.Primitive;
        IsFast = true;
        IsCancellable = true;
        PerceptualSpeed = 1;
        Keywords = "dn";
    }

    public override void DC()
    {
        Parameters =
        [
            new PTitle("Large Structure"),
            new PDouble("Scale Large", 0.4f, 0.05, 1) { DisplayName = "Scale", DisplayType = ParameterDisplayType.Percentage },
            new PDouble("Turbulence Large", 0.4f, 0.15f, 1) { DisplayName = "Channels", DisplayType = ParameterDisplayType.Percentage },
            new PInt("Wind Direction Large", 0, 0, 360) { DisplayName = "Direction" },

            new PTitle("Small Structure"),
            new PDouble("Scale Small", 0.4f, 0.05, 1) { DisplayName = "Scale", DisplayType = ParameterDisplayType.Percentage },
            new PDouble("Turbulence Small", 0.4f, 0.1f, 1) { DisplayName = "Undulation", DisplayType = ParameterDisplayType.Percentage },
            new PInt("Wind Direction Small", 0, 0, 360) { DisplayName = "Direction" },

            new PTitle("Process"),
            new PInt("Passes", 2, 2, 10){DisplayName = "Octaves",},
            new PDouble("Chaos", 0.25f, 0.15f, 1) { DisplayType = ParameterDisplayType.Percentage },
           
            A.EZA.O("Seed")
        ];

        Ports.U();
        base.DC();
    }

    public override void GC()
    {
        var isSinglePass = YM("Passes") == 1;
        // With Passes at 1, YC outputs only the small field, so these three large-structure
        // controls would have no effect and are hidden.
        Parameters.U("Scale Large", 0d).IsVisible = !isSinglePass;
        Parameters.U("Turbulence Large", 0d).IsVisible = !isSinglePass;
        Parameters.M("Wind Direction Large", 0).IsVisible = !isSinglePass;

        base.GC();
    }
    public override bool YC(A.FZA context, ref Heightfield[] inputs, ref Heightfield? output)
    {
        GC();

        var size = context.Size.X;

        // At size 1024 and Scale Small 0.4 the fourth argument is 1024 * 0.04 = 40.96.
        var small = A.OKE.S(size, size / 2f, size / 2f, size * (GM("Scale Small") * 0.1f), YM("Wind Direction Small"), A.OKE.HKE.S);
        small = A.OFE.C(small, size, GM("Scale Small"), GM("Turbulence Small") * 1.15f, true, 0f, A.OFE.ZFE.C, 0f, 12, 0.5f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, YM("Seed") + 1, null, 0f, 45f, 0.45f);
        small = A.TNE.E(ref small, 0, 0.02f);
        A.XXE.O(ref small, 10, 1, 0.05f);

        float[]? noise = null;

        if (YM("Passes") > 1)
        {
            // A Random built from a fixed seed repeats its sequence, so the same Seed always gives
            // the same per-pass offsets. Values are drawn only for passes after the first, two per
            // pass, angle first.
            var rng = new Random(YM("Seed"));
            var chaos = GM("Chaos");

            for (var i = 0; i < YM("Passes"); i++)
            {
                // The first pass uses angleMod 1 and scaleBump 0. Later passes get (0.5 + r) *
                // Chaos with r in [0, 1), so Chaos 0.25 yields values in [0.125, 0.375).
                var angleMod = i == 0 ? 1 : (0.5f + (float)rng.NextDouble()) * chaos;
                var scaleBump = i == 0 ? 0 : (0.5f + (float)rng.NextDouble()) * chaos;

                var large = A.OKE.S(size, size / 2f, size / 2f, size * (GM("Scale Large") * 0.25f), YM("Wind Direction Large") + angleMod, A.OKE.HKE.S);
                large = A.OFE.C(large, size, GM("Scale Large") + 0.15f, scaleBump + GM("Turbulence Large") * 2, true, 0f, A.OFE.ZFE.C, 0f, 12, 0.4f, false, 1, A.OFE.TFE.S, A.OFE.AFE.S, YM("Seed") + 2 + i, null, 0f, 45f, 0.45f);
                large = A.TNE.E(ref large, 0, 0.02f);
                if (noise == null)
                    noise = A.QPE.MC(large);
                else
                    noise = A.PNE.C(noise, large);
            }
            
            A.XXE.O(ref noise, 3, 1, 0.1f);
            noise = A.PNE.C(noise, small);
        }
        else
            noise = small;

        RM(context, "Output", null, new Heightfield(noise), output);
        return true;
    }
}
