/*
 * Generates a rock-field heightfield through a fixed chain. Three noise fields are combined,
 * broken and cracked twice, then merged with a cracked rock layer from XKE.J; when Style is B, two
 * more rock layers are added. Optional erosion, cluster cracks for the Large and Small choices, a
 * Shattered step and a relief treatment then follow in that order before Output. A single running
 * seed advances after each random step, so inserting or reordering a step shifts the seeds of
 * every later step.
 */
using System;
using System.Diagnostics;
using A;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Layers.DataMaps;
using ImageMagick;
using NLog;
using static System.Math;
using Random = System.Random;

namespace Gaea.Layers.Primitives
{
    [Serializable]
    public class Rocky : LayerBase
    {
        public Rocky()
        {
            Name = "Rocky";
            NodeType = NodeClass.Primitive;
            Variant = 1;
        }

        public override void DC()
        {
            Parameters = new ParamList()
            {
                new PChoice("Style", 0, new[] { "A", "B" }),
                new PDouble("Size", 0.30, 0.1, 1),
                new PDouble("Small Rocks", 0.5, 0, 1),
                new PDouble("Breakage", 0.25, 0.01, 1),
                new PDouble("Roughness", 0.7, 0, 1),
                new PDouble("Jitter", 0.5, 0, 1),
                new PChoice("Clusters", 0, new[] { "Off", "Large", "Small", "Shattered" }),
                new PChoice("Relief", 0, new[] { "Normal", "Sharp", "Bulbous", "Stratified" }),
                new PBoolean("Fast", true),
                new PBoolean("Erosion", false),
                EZA.O("Seed", 0)
            };
            Ports.U();
            base.DC();
        }

        public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
        {
            Stopwatch st = Stopwatch.StartNew();
            var currentSeed = YM("Seed");
            int r = XM("Clusters");
            var relief = XM("Relief");
            bool fast = QM("Fast");

            var smallRocks = EZA.D(GM("Small Rocks"), 0.01f, 0.5f);

            var jitter = GM("Jitter");

            var breakage = GM("Breakage");
            // Small (2) raises Breakage to at least 0.7 and Small Rocks to at least 0.45.
            // Shattered (3) raises them to at least 0.9 and 0.5. Off and Large keep the user
            // values.
            switch (r)
            {
                case 2:
                    breakage = Max(breakage, 0.7f);
                    smallRocks = Max(smallRocks, 0.45f);
                    break;
                case 3:
                    breakage = Max(breakage, 0.9f);
                    smallRocks = Max(smallRocks, 0.5f);
                    break;
            }

            var floatArray = XKE.W(context.Size, FKE.C, smallRocks, 10, 2, 0.5F, 0.05F, 12, currentSeed);
            JAA.FC(5);
            currentSeed += 1;

            var floatArray2 = XKE.W(context.Size, FKE.C, smallRocks, 10, 2, 0.5F, 0.05F, 12, currentSeed);
            JAA.FC(10);
            currentSeed += 1;

            var floatArray3 = XKE.W(context.Size, FKE.E, smallRocks, 10, 2, 0.5F, 0.05F, 12, currentSeed);
            JAA.FC(15.000000953674316);
            currentSeed += 1;

            CC.Trace($"A {st.ElapsedMilliseconds}");

            var floatArray7 = PNE.U(PNE.U(ref floatArray, ref floatArray2), floatArray3);

            CC.Trace($"a1 {st.ElapsedMilliseconds}");

            var yue = new YUE();
            // Passes 1 − Breakage through EZA.D and scales it by 0.005 × width with a floor of 1,
            // so a higher Breakage lowers this argument.
            var floatArray9 = yue.N(floatArray7, context.Size.X, Max(1f, EZA.D(1f - breakage, 0.01f, 4f) * 0.005f * context.Size.X), 10);
            CC.Trace($"a2 {st.ElapsedMilliseconds}");

            JAA.FC(20);
            // Fast lowers one argument of this crack pass from 32 to 4. The seed here is start +
            // 3.
            var floatArray10 = OFE.C(floatArray9, context.Size.X,
                0.07F,
                0.05F,
                cracks: true,
                0F,
                OFE.ZFE.C,
                0F,
                12,
                0.5F,
                shouldTile: true,
                fast ? 4 : 32,
                OFE.TFE.E,
                OFE.AFE.S,
                currentSeed, null, 0, 45, jitter);

            CC.Trace($"a3 {st.ElapsedMilliseconds}");

            JAA.FC(30.000001907348633);
            currentSeed += 1;

            CC.Trace($"B {st.ElapsedMilliseconds}");

            var floatArray15 = PNE.O(PNE.U(floatArray7, floatArray10), PNE.D(floatArray7, floatArray10));
            JAA.FC(40);

            // Uses XXE.U with its default arguments, unlike the explicit settings used in
            // RockNoise.
            XXE.U(ref floatArray15);
            JAA.FC(60.000003814697266);

            var floatArray5 = floatArray15;
            floatArray5 = OFE.C(floatArray5, context.Size.X,
                0.08F,
                0.25F,
                cracks: true,
                0F,
                OFE.ZFE.M,
                0.5F,
                12,
                0.5F,
                shouldTile: true,
                2,
                OFE.TFE.C,
                OFE.AFE.S,
                currentSeed, null, 0, 45, jitter);

            JAA.FC(65);

            CC.Trace($"C {st.ElapsedMilliseconds}");
            // The rock layer shares seed start + 4 with the crack pass above. A larger Size passes
            // a smaller 1 − Size value.
            var a = XKE.J(context.Size, 1F - GM("Size"), 2, 5, 2, 0.3F, 0.1F, 10, currentSeed, 0, 0, 1f, 1f, jitter);
            JAA.FC(70);
            currentSeed += 1;

            // Style B adds two more XKE.J layers on seeds start + 5 and start + 6, and cracks them
            // on start + 7 and start + 8 with Roughness × 1.1 and × 1.25. This moves the seed for
            // the final rock crack from start + 5 to start + 9.
            if (XM("Style") == 1)
            {
                var rocksB = XKE.J(context.Size, 1F - EZA.D(GM("Size"), 0.1f, 1f), 1, 5, 2, 0.3F, 0.1F, 10, currentSeed, 0, 0, 1f, 1f, jitter);
                var rocksBSub = XKE.J(context.Size, 1F - EZA.D(GM("Size"), 0.1f, 1f), 0, 5, 2, 0.3F, 0.1F, 10, currentSeed + 1, 0, 0, 1f, 1f, jitter);
                currentSeed += 2;
                rocksB = OFE.C(rocksB, context.Size.X, 0.5F, GM("Roughness") * 1.1f, true, 0f,
                    OFE.ZFE.C, 0f, 12, 0.5f, false, 1, OFE.TFE.S, OFE.AFE.S, currentSeed, null, 0, 45, jitter);
                currentSeed += 1;
                rocksBSub = OFE.C(rocksBSub, context.Size.X, 0.5F, GM("Roughness") * 1.25f, true, 0f,
                    OFE.ZFE.C, 0f, 12, 0.5f, false, 1, OFE.TFE.S, OFE.AFE.S, currentSeed, null, 0, 45, jitter);
                currentSeed += 1;
                a = PNE.U(a, PNE.O(rocksB, rocksBSub));
            }
            CC.Trace($"D {st.ElapsedMilliseconds}");

            // Uses the same shaping as RockNoise's rock layer: TNE.E with 0 and 0.16, YOE.E at
            // -4.5 in place, TNE.E with 0 and 0.13, then a non-tiling crack scaled by Roughness ×
            // 1.25.
            a = TNE.E(a, 0f, 0.16f);
            new YOE().E(a, -4.5f, context.Size.X);
            a = TNE.E(a, 0f, 0.13f);
            a = OFE.C(a, context.Size.X, 0.5F, GM("Roughness") * 1.25f, true, 0f, OFE.ZFE.C,
                0f, 12, 0.5F, shouldTile: false, 1, OFE.TFE.S, OFE.AFE.S, currentSeed, null, 0, 45, jitter);
            JAA.FC(75);

            CC.Trace($"E {st.ElapsedMilliseconds}");
            var floatArray12 = PNE.D(ref floatArray5, ref a);
            if (QM("Erosion"))
            {
                // Resolution 3 keeps erosion at the native size, so Erode does no resampling.
                floatArray12 = Erode(floatArray12, 0.15F, 0.1F, 0.25F, 25, false, 3);
            }

            // Cluster cracks run only for Large (1) and Small (2), and Small adds a second
            // Cracks.EZ layer. floatArray3 is reused because its noise has already been folded
            // into floatArray7. These steps use seed offsets 98 to 101 from currentSeed.
            if (r > 0 && r < 3)
            {
                floatArray3 = Cracks.EZ(context, 1, 0.25F, currentSeed + 99, 2F, 2F, 0.5F, 0.35F, 0.5F, 0, 1f);
                if (r == 2)
                {
                    floatArray3 = PNE.U(floatArray3,
                        Cracks.EZ(context, 1, 0.55F, currentSeed + 98, 1.5F, 1.5F, 0.5F, 0.25F, 0.65F, 0, 0.65F));
                }

                JAA.FC(80);
                floatArray3 = OFE.C(floatArray3, context.Size.X,
                    0.15F,
                    0.45F,
                    cracks: true,
                    0F,
                    OFE.ZFE.C,
                    0F,
                    12,
                    0.5F,
                    shouldTile: false,
                    1,
                    OFE.TFE.S,
                    OFE.AFE.S, currentSeed + 100);
                floatArray3 = OFE.C(floatArray3, context.Size.X,
                    0.30F,
                    0.65F,
                    cracks: true,
                    0F,
                    OFE.ZFE.C,
                    0F,
                    12,
                    0.5F,
                    shouldTile: false,
                    1,
                    OFE.TFE.S,
                    OFE.AFE.S, currentSeed + 101);
                floatArray12 = PNE.C(floatArray12, floatArray3, 0.075F, 3, ignoreSmall: true);
                JAA.FC(88);
            }

            CC.Trace($"F {st.ElapsedMilliseconds}");
            // Shattered skips the cluster cracks and instead passes the result through TNE.M at
            // 0.01.
            if (r == 3)
            {
                floatArray12 = TNE.M(floatArray12, 0.01F);
            }
            JAA.FC(92);
            // Relief 0 (Normal) leaves floatArray12 untouched; Sharp, Bulbous and Stratified each
            // replace it.
            switch (relief)
            {
                case 1:
                    JAA.FC(91);

                    var shiny = OFE.C(floatArray12, context.Size.X,
                    0.75F,
                    0.5F,
                    cracks: true,
                    0F,
                    OFE.ZFE.C,
                    0F,
                    12,
                    0.45f,
                    shouldTile: false,
                    1,
                    OFE.TFE.S,
                    OFE.AFE.C, currentSeed);
                    // Sharp makes a cracked copy with AFE.C, runs RFE.O of the field against that
                    // copy, and joins the result to the field with PNE.D.
                    floatArray12 = PNE.D(floatArray12, RFE.O(floatArray12, shiny, (float[])null, context.Size.X, 0.03f, 1, 0f, false, 0, 0, 4));
                    break;
                case 2:
                    // Bulbous passes the same array as both of the first two inputs to RFE.S.
                    floatArray12 = RFE.S(floatArray12, floatArray12, context.Size.X, 0.05F, 0, 0f, 1F, false, RFE.XOE.C, 0, 4, 1, false);
                    break;
                case 3:
                    int size = context.Size.X;
                    // Stratified works on a QPE.MC result of the field and uses two extra noises
                    // at seeds currentSeed + 50 and currentSeed + 52. The value that carries on is
                    // asReturned.
                    float[] asReturned = QPE.MC(floatArray12);
                    var floatArray13 = XKE.W(context.Size, FKE.C, 0.25F, 10, 2, 0.5F, 0.05F, 12, currentSeed + 50);

                    var noise = TNE.S(XKE.W(context.Size, FKE.C, 0.05F, 10, 2, 0.5F, 0.05F, 10, currentSeed + 52), size);

                    asReturned = RFE.O(asReturned, floatArray13, (float[])null, size, 0.085f, 1, 0f, false, 1, 0, 8);
                    AM(floatArray12, noise, asReturned);
                    floatArray12 = asReturned;
                    break;
            }
            CC.Trace($"G {st.ElapsedMilliseconds}");

            JAA.FC(96);
            RM(context, "Output", null, QPE.PC(floatArray12, false), output);
            return true;
        }

        /// <summary>
        /// Erodes by building a flow map, sharpening it and combining it with the heights. The side
        /// length is the square root of the array length, so the input must be square. With YC's
        /// arguments (0.15, 0.1, 0.25), flowStrength is 0.00075, sharpen is -1, and mix is 0.125,
        /// which is passed on as 0.00625.
        /// </summary>
        private static float[] Erode(float[] heights, float strength = 0.15F, float depth = 0.03F, float mix = 0.25F, int iterations = 25,
            bool alternate = false, int resolution = 2)
        {
            int size = (int)Sqrt(heights.Length);
            float flowStrength = strength * 0.005F;
            float sharpen = depth * -10f;
            mix *= 0.5F;
            // Resolutions 0, 1 and 2 work at 512, 1024 and 2048 through TVE.LC. Resolution 3 or
            // more works on the heights array directly.
            var mainSize = resolution switch
            {
                0 => 512,
                1 => 1024,
                2 => 2048,
                _ => size
            };

            var working = resolution < 3 ? TVE.LC(heights, mainSize) : heights;
            float[] flow = TNE.S(FlowMap.KA(mainSize, mainSize, iterations, ref working, flowStrength, alternate), mainSize);

            YOE yOE = new YOE();
            yOE.E(flow, sharpen, mainSize);
            // When the data was resampled, the flow is resized back to the native size and working
            // is replaced by a copy of the original heights. This way both arrays given to PNE.C
            // have the same length.
            if (resolution < 3)
            {
                using (var mImage = TVE.CS(flow))
                {
                    mImage.Resize(size, size);
                    mImage.Alpha(AlphaOption.Off);
                    mImage.ColorType = ColorType.Grayscale;
                    mImage.ColorSpace = ColorSpace.LinearGray;

                    flow = TVE.MS(mImage);
                }

                working = QPE.MC(heights);
            }

            return PNE.C(ref working, ref flow, mix * 0.05F, 3);
        }
    }
}
