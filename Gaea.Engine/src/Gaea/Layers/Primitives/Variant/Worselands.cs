/*
 * Builds a worselands heightfield. A base field from one of two noise calls is scaled to Height.
 * Then each of Complexity rounds derives a peak from that base using random arguments, and all
 * peaks are folded into the base in order. One Random seeded from Seed drives every choice, so
 * equal parameters reproduce the same result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Layers.Primitives.Variant
{
    /// <summary>
    /// Primitive noise based fractal
    /// </summary>
    [Serializable]
    public class Worselands : LayerBase
    {
        /// <summary>
        /// New Worselands primitive
        /// </summary>
        public Worselands()
        {
            Name     = "Worselands";
            NodeType = NodeClass.Primitive;
            PerceptualSpeed = 2;
            Variant  = 1;
            Keywords = "wl";
        }
        /// <summary>
        /// Generates parameters for the noise layer
        /// </summary>
        public override void DC()
        {
            Parameters = new ParamList
            {
                new PChoice("Structures", 0, new string[] {"Large", "Small"}),
                new PDouble("Scale", 0.6, 0.3, 1) { DisplayType = Gaea.Core.Parameters.ParameterDisplayType.Percentage },
                new PInt("Complexity", 4, 1, 10),
                new PDouble("Height", 0.3f, 0.01f, 1),
                new PDouble("Chaos", 0.3f, 0.01f, 1),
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
            // rnd.Next(0, headings.Length) picks one of these four angles for each peak.
            int[]  headings    = new int[] { 45, 135, 225, 315 };
            Random rnd         = new Random(YM("Seed"));
            float[] data;
            List<float[]> peaks = new List<float[]>();
            // A nonzero choice means Small, which uses Scale directly. Large passes 1 - Scale, so
            // Scale 0.6 gives 0.4. Each branch draws one value, so the loop's draws line up for
            // either choice.
            if (XM("Structures", 0) != 0)
                data = A.XKE.W(process.Size, A.FKE.C, GM("Scale"), 10, 2, 0.5f, 0.05f, 12, rnd.Next(65000));
            else
            {
                data = A.XKE.J(process.Size, 1f-GM("Scale"), 2, 3, 2, 0.3f, 0.1f, 12, rnd.Next(65000));
            }
            data = A.TNE.E(data, 0f, GM("Height"));
            var w = process.Size.X;
            var iter = YM("Complexity");
            var chaos = GM("Chaos");

            for (int i = 0; i < iter; i++)
            {
                // rnd.Next(40, 60) excludes 60, giving 0.40 to 0.59 in steps of 0.01. Below,
                // rnd.Next(15, 100) gives 15 to 99.
                var peak = A.XKE.RC(w, 10, rnd.Next(40, 60) * 0.01f, 0.5f, A.XKE.AKE.C, 0f, 0, 0, 1f, 0, true, rnd.Next(65000));
                var dist = new A.INE().C(peak, rnd.Next(15, 100), 0.7f, 0.75f, 1, rnd.Next(65000));
                dist = A.OFE.C(dist, w, 0.33f, chaos, true, 0f, A.OFE.ZFE.C, 0f, 10, 0.5f, false, 1, A.OFE.TFE.S, A.OFE.AFE.C, rnd.Next(65000), null, 0f, 45f, 0.45f);
                var mask = A.PNE.U(ref dist, ref peak);
                // This argument is 0.60 to 0.99 times w, so w = 1024 gives 614.4 to about 1013.8.
                mask = A.OFE.U(data, mask, w, rnd.Next(60, 100) * 0.01f * w, headings[rnd.Next(0, headings.Length)], A.OFE.AFE.S);
                peaks.Add(A.PNE.D(ref data, ref mask));
                // Passes the rounds done so far and the total, for example 1 and 4 with the
                // default Complexity.
                A.JAA.NC(i+1, iter);
            }

            // Peaks are combined only after the loop, in the order they were added.
            foreach (var d in peaks)
            {
                data = A.PNE.D(data, d);
            }

            RM(process, "Output", null, new Gaea.Engine.Core.Cache.Heightfield(data), secondary, true);
            return true;
        }
    }
}
