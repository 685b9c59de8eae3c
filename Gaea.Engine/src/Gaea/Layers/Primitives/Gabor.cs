/*
 * Defines a Gabor-noise primitive with size, entropy, anisotropy, azimuth and seed parameters and
 * an optional Modulation input. At build time it forwards those values to XKE.C, along with the
 * modulation data when the input is connected, and sends the result to Output.
 */
using System;
using A;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using NLog;

namespace Gaea.Layers.Primitives
{
    [Serializable]
    public class Gabor : LayerBase
    {
        public Gabor()
        {
            Name = "Gabor";
            NodeType = NodeClass.Primitive;
            IsCancellable = true;
        }

        public override void DC()
        {
            Parameters = new ParamList()
            {
                new PTitle("Gabor", false){IsOpen = true},
                new PDouble("Size", 0.5, 0, 1),
                new PDouble("Entropy", 0.5, 0, 1),
                new PDouble("Anisotropy", 1, 0, 1),
                new PDouble("Anisotropy azimuth", 0, 0, 360),
                EZA.O("Seed", 0)
            };
            Ports.U();
            Ports.Add(new Port("Modulation", 1, PortType.In, true));
            base.DC();
        }

        public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
        {
            GC();
            var xSize = context.Size.X;

            Heightfield modulationInput = ZMA.C(inputs, "Modulation");
            // When ZMA.C returns null, the noise gets null modulation; otherwise it gets QPE.MC of
            // the input's data.
            float[] modulation = modulationInput == null ? null : QPE.MC(modulationInput.Data);

            // Size (0..1) is scaled to 0..0.25. The azimuth is converted from degrees to negated
            // radians, so 90 becomes -π/2 and 360 becomes -2π.
            var noiseResult = XKE.C(xSize, GM("Size") * 0.25F,
                GM("Entropy"), GM("Anisotropy"), -GM("Anisotropy azimuth") / 360F * 2 * (float)Math.PI, YM("Seed"), modulation);

            RM(context, "Output", null, new Heightfield(noiseResult), output);
            return true;
        }
    }
}
