/*
 * Makes an igneous-rock heightfield by running one float array through a fixed chain: terracing,
 * FURN filtering, three spherize passes and a mask erosion. Progress is reported after each step.
 * Scale drives the terracing and the first spherize. Power scales every spherize strength and the
 * second filter pass. Between steps the code checks JobStatus.CancellationPending and returns
 * false before SetTarget, so a cancelled run writes no Output.
 */
using System;
using Gaea.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Cache.Caches;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Utility;
using System.Windows.Media;
using Gaea.Engine.Core.Algorithms;
using Gaea.Engine.Core.MethodFactory;
using Math = System.Math;

namespace Gaea.Layers.Primitives
{
    [Serializable]
    public class Igneous : LayerBase
    {
        public Igneous()
        {
            Name = "Igneous";
            NodeType = NodeClass.Primitive;


            IsFast = false;
            IsCancellable = true;
            PerceptualSpeed = 2;

            Variant = 1;
        }

        public override void DC()
        {
            SolidColorBrush sliderGreen = SliderColors.green1;
            SolidColorBrush sliderTeal = SliderColors.teal1;
            // Scale runs from 0 to 1 with default 0.03; Power runs from 1.0 to 2.5 with default
            // 1.0.
            Parameters = new ParamList
            {
                new PDouble("Scale", 0.03, 0, 1.0, false) {Brush = sliderGreen},
                new PDouble("Power", 1.0, 1.0, 2.5, false){Brush = sliderTeal},
                Mathf.Seed()
            };

            Ports.Create(true);


            base.DC();
        }

        public override bool YC(Core.Algorithms.ImageBase image, ref Heightfield[] inMulti, ref Heightfield inA)
        {
            // The raw Seed is used here. Later spherize passes use Seed + 1, + 2 and + 3, so no
            // two passes share a seed.
            float[] data = FractalTerracing.CreateMapped(image.Size, GetValue("Scale"), 2, 3, 2, 0.3f, 0.1f, 12, GetInt("Seed"), 0, 0, 0.33f, 0.71f, 0.45f);
            JobStatus.SetProgress(20);
            MathOps.FURN.Apply(ref data, 3, 1f, 0.82f, false);
            JobStatus.SetProgress(28);

            // The first cancel check comes only after both the terracing and the first filter pass
            // have run.
            if (JobStatus.CancellationPending)
            {
                return false;
            }

            // Strength is 0.05 × Power, so Power 2 gives 0.1. The second argument is 0.76 × Scale,
            // so the default 0.03 gives 0.0228.
            MathOps.FURN.Spherize(ref data, 0.05 * GetValue("Power"), (float)(0.76f * GetValue("Scale")), 3, GetInt("Seed") + 1);
            JobStatus.SetProgress(33);

            if (JobStatus.CancellationPending)
            {
                return false;
            }

            // Power scales the filter's third argument: 0.23 at Power 1 and 0.575 at Power 2.5.
            MathOps.FURN.Apply(ref data, 14, 1f, 0.23f * GetValue("Power"), false);
            JobStatus.SetProgress(45);

            if (JobStatus.CancellationPending)
            {
                return false;
            }

            // This is the strongest pass: 0.7 × Power, which reaches 1.75 at Power 2.5.
            MathOps.FURN.Spherize(ref data, 0.7 * GetValue("Power"), 0.77f, 4, GetInt("Seed") + 2);
            JobStatus.SetProgress(65);

            if (JobStatus.CancellationPending)
            {
                return false;
            }

            MathOps.FURN.ErodeMask(ref data);
            JobStatus.SetProgress(72);

            if (JobStatus.CancellationPending)
            {
                return false;
            }

            MathOps.FURN.Apply(ref data, 4, 1f, 0.94f, true);
            JobStatus.SetProgress(88);

            if (JobStatus.CancellationPending)
            {
                return false;
            }

            MathOps.FURN.Spherize(ref data, 0.24 * GetValue("Power"), 0.4f, 12, GetInt("Seed") + 3);
            JobStatus.SetProgress(99);

            if (JobStatus.CancellationPending)
            {
                return false;
            }

            // Reached only when no cancel check fired, so partial data never becomes Output.
            SetTarget(image, "Output", null, new Heightfield(data), inA);

            return true;
        }
    }
}
