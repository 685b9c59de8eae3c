/*
 * Voronoi makes a cell-noise heightfield by passing every node parameter positionally to XKE.J.
 * When Dual is on, a second pattern is made with Seed + 5 and merged in, keeping the larger value
 * of each sample. The result then goes through TNE.S and TNE.E before it is written. Cancellation
 * is checked after each XKE.J call, and when it is set YC returns false without writing output.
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
    public class Voronoi : LayerBase
    {
		public Voronoi()
        {
            Name = "Voronoi";
            NodeType = NodeClass.Primitive;
            IsCancellable = true;
        }

        public override void DC()
        {
            SolidColorBrush brush1 = KAA.SC("#f6d973");
            SolidColorBrush brush2 = KAA.SC("#86b065");
            SolidColorBrush brush3 = KAA.SC("#86b065");
            SolidColorBrush brush4 = KAA.SC("#00bda4");

            // The Function and Form choices pass their index values straight to XKE.J, so the
            // order of each list sets the integer that XKE.J receives.
            Parameters = new ParamList
            {
                new PTitle("Voronoi", false) { IsOpen = true },
                new PDouble("Scale", 0.3, 0.0, 1.0, false) { Brush = brush1},
                new PDouble("Jitter", 0.45, 0.0, 1.0, false) { Brush = brush1},
                EZA.O("Seed", 0),
                new PBoolean("Dual", false),
                new PTitle("Warp", false),
                new PChoice("Perturb", 2) { Choices = { "None", "Simple", "Complex" } },
                new PDouble("Warp Frequency", 0.1, 0.0, 1.0, false) { Brush = brush3},
                new PDouble("Warp Amplitude", 0.3, 0.0, 1.0, false) { Brush = brush3},
                new PInt("Warp Octaves", 12, 1, 14) { Brush = KAA.SC("#6e8a59")},
                new PTitle("Advanced settings", false) { IsOpen = false },
                new PDouble("Scale X", 1, 0.0f, 100, false) { Brush = brush4},
                new PDouble("Scale Y", 1, 0.0f, 100, false) { Brush = brush4},
                new PChoice("Function", 2) { Choices = { "Euclidean", "Manhattan", "Natural" } },
                new PChoice("Form", 3) { Choices = { "C", "N", "R", "P", "A", "S", "M", "D" } },
            };

            Ports.U(true);
            base.DC();
        }

        public override void GC()
        {
            var perturb = Parameters.S("Perturb", 0).Value;
            // The warp settings are visible only for Simple or Complex, which means any Perturb
            // value other than 0.
            Parameters.U("Warp Amplitude", 0d).IsVisible = perturb != 0;
            Parameters.U("Warp Frequency", 0d).IsVisible = perturb != 0;
            Parameters.M("Warp Octaves", 0).IsVisible = perturb != 0;
        }

        public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
        {
            GC();

            float[] data = XKE.J(context.Size,
                GM("Scale"),
                Parameters.S("Function", 0).Value, 
                Parameters.S("Form", 0).Value,
                Parameters.S("Perturb", 0).Value,
                GM("Warp Amplitude"),
                GM("Warp Frequency"),
                YM("Warp Octaves"),
                YM("Seed"),
                0,
                0,
                GM("Scale X", 1),
                GM("Scale Y", 1.0f), 
                GM("Jitter"));
            
            if (JAA.CancellationPending) { return false; }

            if (QM("Dual", false))
            {
                // The fixed offset of 5 keeps the second pattern different from the first while
                // staying reproducible for a given Seed.
                float[] second = XKE.J(context.Size, 
                    GM("Scale"),
                    Parameters.S("Function", 0).Value, 
                    Parameters.S("Form", 0).Value,
                    Parameters.S("Perturb", 0).Value,
                    GM("Warp Amplitude"),
                    GM("Warp Frequency"),
                    YM("Warp Octaves"),
                    YM("Seed") + 5,
                    0,
                    0,
                    GM("Scale X", 1),
                    GM("Scale Y", 1.0f), 
                    GM("Jitter"));
                
                if (JAA.CancellationPending)
                {
                    return false;
                }

                // GetUpperBound(0) + 1 equals data.Length, so the loop visits every sample.
                var upper = data.GetUpperBound(0);
                // IVE.E(-1) supplies the ParallelOptions for this loop. Each index is written by
                // only one iteration.
                Parallel.For(0, upper + 1, IVE.E(-1), index =>
                {
                    // The larger value wins for each sample, so 0.3 against 0.6 gives 0.6. The
                    // merged field is therefore never below either pattern.
                    data[index] = Math.Max(data[index], second[index]);
                });
            }

            // TNE.S gets Size.X as its size argument and returns the array that replaces data.
            // TNE.E then updates it in place with the bounds 0 and 1.
            data = TNE.S(data, context.Size.X);
            TNE.E(ref data, 0f, 1f);
            RM(context, "Output", null, new Heightfield(data), output, true);
            return true;
        }
    }
}
