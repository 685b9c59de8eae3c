/*
 * Canyon builds a canyon heightfield and a matching Depth output. It starts from a centred OKE.S
 * mask and runs it through two OFE.C noise passes. PNE.C then blends the result with a flat basin
 * by Depth. The Structure choice picks how the mask is prepared. Slot, Valley and Surrounding each
 * apply a YOE step to a different stage, and only when they are nonzero.
 */
using System;
using System.Numerics;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using static NLog.LogManager;

namespace Gaea.Layers.Primitives.Variant
{
	using A;
	[Serializable]
	public class Canyon: LayerBase
	{
        
        public Canyon()
        {
            Name = "Canyon";
            NodeType = NodeClass.Primitive;
            Variant = 1;
            IsFast = false;
            NodeSize = 2;
        }
		
	    public override void DC()
        {
            var pl = new ParamList();
            pl.Add(new PTitle("Canyon", true));
            pl.Add(new PChoice("Structure", default(int), new string[] { "Canyon", "Collapse", "Wall" }));
            pl.Add(new PChoice("Type", 0, new string[] { "Simple", "Granular" }));
            pl.Add(new PDouble("Scale", 0.35, 0, 1, false));
            pl.Add(new PDouble("Width", 0.25, 0, 1, false));
            pl.Add(new PDouble("Slot", 0.2f, 0, 1, false) { StartGroup = true });
            pl.Add(new PDouble("Valley", 0.4f, 0, 1, false));
            pl.Add(new PDouble("Surrounding", 0.6f, 0, 1, false));
            pl.Add(new PDouble("Depth", 0.5, 0, 1, false));
            pl.Add(EZA.O("Seed", 0));
            Parameters = pl;
            Ports.U(true);
            // This adds a second output port, Depth, next to those from Ports.U. YC fills it by
            // that name.
            Ports.Add(new Port("Depth", 1, PortType.Out, true) { DisplayFormat = DisplayFormat.Mask });

            base.DC();
        }
    
	    public override void GC()
        {
            int structure = XM("Structure", 0);

            // Width is used only by the Collapse structure (index 1), so it is hidden for the
            // other structures.
            Parameters.U("Width", 0d).IsVisible = structure == 1;

            base.GC();
        }
        
        public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
        {
            int size = context.Size.X;

            // Both sides of the buffer use Size.X, so it has Size.X squared entries. Each entry
            // starts at 0.5 when no output heightfield is passed in, and at 1 otherwise.
            float[] basin = new float[size * size];
            var high = output == null ? 0.5f : 1f;
            for (var index = 0; index < basin.Length; index++)
            {
                basin[index] = high;
            }

            var structure = XM("Structure", 0);
            int type = XM("Type", 0);
            var scale = GM("Scale");
            // Width is scaled by 4 and then used as a fraction of the half-size radius. For
            // example, 0.25 gives 1, which is a radius of 512 at size 1024.
            var width = 4 * GM("Width");
            var slot = EZA.D(GM("Slot"), -1, 1);
            var valley = EZA.D(GM("Valley"), -1, 1);
            var surr = EZA.D(GM("Surrounding"), -1, 1);
            var depth = GM("Depth");
            var seed = YM("Seed");

            var c = OFE.ZFE.S;
            var mask = OKE.S(size, size / 2f, size / 2f, size, 0, OKE.HKE.E);
            float[] mask2;

            // Canyon (0) and Collapse (1) combine the mask with a field derived from it through
            // QPE.MC and TNE.D. Wall (2) uses the mask unchanged.
            if (structure < 2)
            {
                var dist = QPE.MC(mask);
                TNE.D(ref dist);
                mask2 = PNE.D(mask, dist);
            }
            else
            {
                mask2 = mask;
            }

            // Granular changes the noise mode only for the second OFE.C pass. The first pass is
            // always called with OFE.ZFE.S.
            if (type == 1)
            {
                c = OFE.ZFE.C;
            }

            YOE basinG = new YOE();
            if (slot != 0)
            {
                basinG.E(mask2, slot * -10, size);
            }

            if (structure == 1)
            {
                float[] circle = OKE.C(context.Size.X, size / 2f, size / 2f, width * (size / 2f));
                mask2 = PNE.E(mask2, circle);
            }

            // The two passes take 0.4 and 0.6 of Scale, so 0.35 gives 0.14 and 0.21. They use seed
            // + 1 and seed + 2, so they never share a seed.
            var basin2 = OFE.C(mask2, size, 0.4f * scale, 0.35f, true, 0, OFE.ZFE.S, 0.5f, 12, 0.5f,
                false, 6, OFE.TFE.S, OFE.AFE.C, seed + 1, null, 0f, 45f, 0.45f);

            if (valley != 0)
            {
                basinG.E(basin2, valley * -10, size);
            }

            var basin4 = OFE.C(basin2, size, 0.6f * scale, 0.7f, true, 0, c, 0.5f, 12, 0.5f, false, 2,
                OFE.TFE.S, OFE.AFE.C, seed + 2, null, 0f, 45f, 0.45f);

            if (surr != 0)
            {
                basinG.E(basin4, surr * -10, size);
            }

            var d = PNE.C(basin, basin4, depth, 3, true);
            var d2 = TNE.S(QPE.MC(d), context.Size.X);
            TNE.D(ref d2);
            
            RM(context, "Output", null, new Heightfield(d), output, true);
            RM(context, "Depth", null, new Heightfield(d2), output, true);
            return true;
        }
        
	}
}
