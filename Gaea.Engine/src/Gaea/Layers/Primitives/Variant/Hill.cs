/*
 * Generates a hill heightfield from its parameters alone. A noise field passes through three
 * seeded A.OFE.C stages and is combined with a mask built by A.OKE.C and an ImageMagick Log
 * evaluation. The result goes to an internal CE1 layer, and its first layer is combined back in.
 * A.JAA is told six steps up front.
 */
using System;
using System.Collections.Generic;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using ImageMagick;
using Gaea.Layers.Erosion;

namespace Gaea.Layers.Primitives.Variant
{
    /// <summary>
    /// Primitive noise based fractal
    /// </summary>
    [Serializable]
    public class Hill : LayerBase
    {
        /// <summary>
        /// New Hill primitive
        /// </summary>
        public Hill()
        {
            Name             = "Hill";
            NodeType         = NodeClass.Primitive;
            PerceptualSpeed  = 2;
            Variant          = 1;
            HasInstrinsicParameters = true;
        }

        /// <summary>
        /// Generates parameters for the noise layer
        /// </summary>
        public override void DC()
        {
            Parameters    = new ParamList
            {
                new PDouble("Scale", 0.45f, 0, 1),
                new PDouble("Height", 0.35f, 0, 1),
                new PDouble("Erosion", 0.4f, 0, 1),
                new PDouble("Shape", 0.9f, 0, 1),
                new PBoolean("Craggy", true),
                new PBoolean("Rocky", true),
                new PBoolean("Alternate", false),
                new PBoolean("Deterministic (Slow)", false),
                A.EZA.O("Seed", 0)
            };

            Ports.U(true);
            base.DC();
        }

        /// <summary>
        /// The main execution call for terrain based layers.
        /// </summary>
        /// <param name="process">The current process information</param>
        /// <param name="inputs">The incoming data.</param>
        /// <param name="secondary">The heightfield information from a secondary source</param>
        /// <returns>False if operation was aborted due to safe mode being enabled</returns>
        public override bool YC(A.FZA process, ref Gaea.Engine.Core.Cache.Heightfield[] inputs, ref Gaea.Engine.Core.Cache.Heightfield secondary)
        {
            // Scale, Height and Erosion each go through A.EZA.D with a pair of bounds. Erosion is
            // inverted first, so the default 0.4 enters as 0.6.
            float scale      = A.EZA.D(GM("Scale"), 0.5f, 0.9f);
            float height     = A.EZA.D(GM("Height"), 0.3f, 0.6f);
            bool  craggy     = QM("Craggy");
            float erosion     = A.EZA.D(1 - GM("Erosion"), 0.45f, 0.8f);
            int   seed       = YM("Seed");
            bool  alternate   = QM("Alternate");
            bool  rocky       = QM("Rocky");
            // The 6 here equals the number of A.JAA.JC calls below, so adding or removing a stage
            // means keeping both in step.
            A.JAA.WC(6);
            float[] data     = A.XKE.J(process.Size, scale, 0, 2, 0, 0, 0, 0, seed, 0, 0, 1, 1, GM("Shape"));
            data            = A.TNE.E(data, 0, height);
            A.JAA.JC();
            // Each stage uses seed plus a distinct offset (1, 2, 3), so a single Seed parameter
            // gives every stage its own fixed seed.
            data            = A.PNE.D(data, A.OFE.C(data, process.Size.X, 0.8f, craggy ? 0.9f : 0.35f, true, 0f, A.OFE.ZFE.I, 0.5f, 12, 0.4f, true, 1, A.OFE.TFE.S, A.OFE.AFE.S, seed + 1, null, 0f, 45f, 0.45f));
            A.JAA.JC();
            data            = A.PNE.D(data, A.OFE.C(data, process.Size.X, 0.5f, 0.5f, true, 0f, A.OFE.ZFE.C, 0f, 12, 0.5f, true, 1, A.OFE.TFE.S, A.OFE.AFE.S, seed + 2, null, 0f, 45f, 0.45f));
            A.JAA.JC();
            // Alternate switches three arguments together: 0.5 instead of 0.24, ZFE.M instead of
            // ZFE.S, and 3 instead of 1.
            data            = A.OFE.C(data, process.Size.X, 0.5f, alternate ? 0.5f : 0.24f, true, 0f, alternate ? A.OFE.ZFE.M : A.OFE.ZFE.S, 0f, 12, 0.5f, true, alternate ? 3 : 1, A.OFE.TFE.S, A.OFE.AFE.S, seed + 3, null, 0f, 45f, 0.45f);
            A.JAA.JC();
            float[] mask     = A.OKE.C(process.Size.X, process.Size.X * 0.5f, process.Size.X * 0.5f, process.Size.X * 0.5f);
            mask             = A.PNE.E(mask, mask);
            MagickImage im   = A.TVE.CS(ref mask);
            // The 100d makes the division floating point. When the image width equals Size.X the
            // value is 51.2 at any resolution: 1024 gives 102.4 × 0.5, and 2048 gives 204.8 ×
            // 0.25.
            im.Evaluate(Channels.All, EvaluateOperator.Log, 10 * im.Width / 100d * (512d/process.Size.X));
            mask             = A.TVE.MS(im);
            data             = A.PNE.E(data, mask);
            A.JAA.JC();

            // Erosion
            var e            = new CE1();
            // DC must run before the Parameters lookups below, because in the layers shown here DC
            // is where Parameters gets assigned.
            e.DC();
            e.Parameters.U("Duration").Value = 0.065f;
            // Mixing 0.9f with 0.65 makes this expression a double.
            e.Parameters.U("Strength").Value = rocky ? 0.9f : 0.65;
            e.Parameters.U("Base Level").Value = 5;
            e.Parameters.U("Debris").Value = rocky ? 0.7f : 0.015f;
            e.Parameters.S("Mask").Value = 2;
            e.Parameters.S("Bias Type").Value = 1;
            e.Parameters.U("Bias").Value = erosion;
            e.Parameters.O("Disable Parallel Processing").Value = QM("Deterministic (Slow)");
            // The first array comes from A.QPE.MC(data) and the other three start at zero. Only
            // layers[0] is read after FC, and the list is passed by ref.
            List<float[]> layers = new List<float[]>
            {
                A.QPE.MC(data),
                new float[data.LongLength],
                new float[data.LongLength],
                new float[data.LongLength]
            };
            e.FC(ref layers, process.Size.X);
            data             = A.PNE.D(data, layers[0]);
            A.JAA.JC();
            RM(process, "Output", null, new Gaea.Engine.Core.Cache.Heightfield(data), secondary, true);
            return true;
        }
            
    }
}
