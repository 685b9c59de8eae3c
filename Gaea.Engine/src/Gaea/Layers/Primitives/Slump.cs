/*
 * Generates a slumped heightfield. One noise field from XKE.W is combined by PNE.D with an OFE.C
 * crack pass of itself, styled by the Slump Style choice, and the result goes through TNE.M at
 * 0.25 before Output.
 */
using System;
using A;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Random = System.Random;

namespace Gaea.Layers.Primitives
{
    [Serializable]
    public class Slump : LayerBase
    {
        public Slump()
        {
            Name = "Slump";
            NodeType = NodeClass.Primitive;
            IsCancellable = true;
            PerceptualSpeed = 2;
            Variant = 1;
        }

        public override void DC()
        {
            Parameters = new ParamList()
            {
                new PDouble("Scale", 0.5, 0, 1),
                new PChoice("Noise Style", 0, new[] { "A", "B", "C" }),
                new PChoice("Slump Style", 0, new[] { "A", "B", "C" }),
                EZA.O("Seed", 0)
            };
            Ports.U();
            base.DC();
        }

        public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
        {
            int detail = 2;
            var currentSeed = YM("Seed");
            var slumpStyle = OFE.ZFE.S;

            // Noise Style index 0, 1 or 2 gives 2, 4 or 6 as the detail argument; an out-of-range
            // index keeps 2.
            switch (XM("Noise Style"))
            {
                case 0:
                    detail = 2;
                    break;
                case 1:
                    detail = 4;
                    break;
                case 2:
                    detail = 6;
                    break;
            }

            // Slump Style index 0, 1 or 2 selects ZFE.S, ZFE.M or ZFE.D; any other index keeps
            // ZFE.S.
            switch (XM("Slump Style"))
            {
                case 0:
                    slumpStyle = OFE.ZFE.S;
                    break;
                case 1:
                    slumpStyle = OFE.ZFE.M;
                    break;
                case 2:
                    slumpStyle = OFE.ZFE.D;
                    break;
            }

            // Scale goes through EZA.D with 0.7 and 0.99 before being used as the noise's third
            // argument.
            float scale = EZA.D(GM("Scale"), 0.7f, 0.99f);
            float[] heights = XKE.W(context.Size, FKE.C, scale, detail, 2, 0.05f, 0.5f, 12, currentSeed);
            // The noise uses the seed, and the crack pass uses seed + 1.
            heights = PNE.D(heights, OFE.C(heights, context.Size.X, 0.5f, 1f, cracks: true, 0f, slumpStyle, 0.5f, 12, 0.5f, shouldTile: false, 1, OFE.TFE.S, OFE.AFE.S, currentSeed + 1));
            heights = TNE.M(heights, 0.25f);
            RM(context, "Output", null, QPE.PC(heights), output);
            return true;
        }
    }
}
