/*
 * Builds a private crater-field primitive. It declares scale, depth, density, seed and X/Y offset
 * parameters. At build time it fills a flat buffer with 0.5, passes that buffer and the row width
 * to a VUE made from density, depth and seed, then wraps the same buffer as the Output
 * heightfield.
 */
using System;
using A;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using System.Runtime.ExceptionServices;
using System.Numerics;

namespace Gaea.Layers.Primitives
{
    [Serializable]
    public class CraterField : LayerBase
    {
        public CraterField()
        {
            Name = "CraterField";
            NodeType = NodeClass.Primitive;
            Variant = 1;
            IsPrivate = true;
        }

        public override void DC()
        {
            Parameters = new ParamList()
            {
                new PTitle("Craterfield", true),
                new PDouble("Scale", 1.0f, 0.0f, 2.0f),
                new PDouble("Depth", 1.0f, 0.0f, 2.0f),
                new PDouble("Density", 1.0f, 0.0f, 2.0f),
                EZA.O("Seed", 0),
                new PTitle("Position", true),
                new PDouble("X", 0.0f, -100.0f, 100.0f),
                new PDouble("Y", 0.0f, -100.0f, 100.0f),
            };
            Ports.U();

            base.DC();
        }

        [HandleProcessCorruptedStateExceptions]
        public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
        {
            int xSize = context.Size.X;
            // There are context.M entries, and every one starts at 0.5, so the baseline before
            // VUE.D runs is mid level.
            var data = new float[context.M];
            // fill the data with a neutral mid level
            for (var i = 0; i < context.M; i++)
            {
                data[i] = 0.5f;
            }

            // Density (0..2) becomes an integer argument by multiplying by 10000 and truncating:
            // 1.0 gives 10000 and 0 gives 0.
            VUE vue = new VUE((int)(GM("Density") * 10000f), GM("Depth"), YM("Seed"));
            // Scale is inverted with a floor of 0.01. Scale 2 passes 0.5, Scale 1 passes 1, and
            // Scale 0 passes 100 instead of dividing by zero.
            vue.D(data, xSize, new Vector2(GM("X"), GM("Y")), 1f / Math.Max(GM("Scale"), 0.01f));
            RM(context, "Output", null, new Heightfield(data), output);
            return true;
        }
    }
}
