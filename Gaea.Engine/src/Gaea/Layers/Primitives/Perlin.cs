/*
 * Perlin builds its parameter list in DC, then makes its output heightfield from a single XKE.W
 * noise call in YC. YC reads every setting back by its name from DC, so a name changed in one
 * place must be changed in the other. GC only toggles visibility, and YC calls it first so the
 * warp controls follow the current Perturb choice. The Noise choice equal to FKE.S is generated
 * with FKE.E and then inverted.
 */
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using System;
using System.Threading.Tasks;
using System.Windows.Media;
using static NLog.LogManager;

namespace Gaea.Layers.Primitives
{
    using A;

    [Serializable]
    public class Perlin : LayerBase
    {
        public Perlin()
        {
            Name = "Perlin";
            NodeType = NodeClass.Primitive;
            IsCancellable = true;
        }

        public override void DC()
        {
            SolidColorBrush brush1 = KAA.EC(SliderColors.yellowdark1);
            SolidColorBrush brush2 = KAA.EC(SliderColors.yellowdark3);

            Parameters = new ParamList
            {
                new PTitle("Perlin", false) { IsOpen = true },
                new PDouble("Scale", 0.5, 0.0, 1.0, false) { Brush = brush1},
                new PInt("Octaves", 10, 1, 14) { Brush = brush2},
                new PChoice("Noise", 0) { Choices = { "FBM", "Ridged", "Billowy" } },
                EZA.O("Seed", 0),
                new PTitle("Warp", false) { IsOpen = true },
                new PChoice("Perturb", 2) { Choices = { "None", "Simple", "Complex" } },
                new PDouble("Warp Frequency", 0.05, 0.0, 1.0, false) { Brush = KAA.EC(SliderColors.green1)},
                new PDouble("Warp Amplitude", 0.5, 0.0, 1.0, false) { Brush = KAA.EC(SliderColors.green2)},
                new PInt("Warp Octaves", 12, 1, 14) { Brush = KAA.EC(SliderColors.green3)},
                new PTitle("Transform", false) { IsOpen = false },
                new PDouble("Scale X", 1, 0.0f, 100, false) { Brush = KAA.EC(SliderColors.yellow1)},
                new PDouble("Scale Y", 1, 0.0f, 100, false) { Brush = KAA.EC(SliderColors.yellow3)},
            };

            Ports.U(true);
            base.DC();
        }

        public override void GC()
        {
            var perturb = Parameters.S("Perturb", 0).Value;
            // The warp controls are visible only when Perturb is above 0, which is any choice
            // other than the first, None.
            Parameters.U("Warp Amplitude", 0d).IsVisible = perturb > 0;
            Parameters.U("Warp Frequency", 0d).IsVisible = perturb > 0;
            Parameters.M("Warp Octaves", 0).IsVisible = perturb > 0;
        }

        public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
        {
            GC();
            var method = (FKE)Parameters.S("Noise", 0).Value;
            var reverse = false;
            // When the Noise choice equals FKE.S, the noise is generated with FKE.E and the
            // reverse flag inverts it afterwards.
            if (method == FKE.S)
            {
                method = FKE.E;
                reverse = true;
            }
            // XKE.W takes its arguments by position, so changing their order changes what each one
            // means.
            var data = XKE.W(context.Size, method,
                GM("Scale"),
                YM("Octaves"),
                Parameters.S("Perturb", 0).Value,
                GM("Warp Amplitude"),
                GM("Warp Frequency"),
                YM("Warp Octaves"),
                YM("Seed"),
                0,
                0,
                GM("Scale X", 1),
                GM("Scale Y", 1.0f));

            if (reverse)
            {
                // Each sample v becomes 1 - v, so 0.2 turns into 0.8 and peaks swap with troughs.
                // No sample depends on another, so a parallel loop can be used.
                Parallel.For(0, data.Length, index => { data[index] = 1 - data[index]; });
            }

            RM(context, "Output", null, new Heightfield(data), output, true);
            return true;
        }
    }
}
