/*
 * Erodes the incoming heightfield with the AMap processor. InitializeLayer registers the tunable
 * parameters, and Process later reads them back by name. Process flattens the first input into
 * jagged rows, runs the erosion, reshapes the result to two dimensions and writes it to the
 * "Output" port through h[1] under the mask. Parameter names are plain strings, so the names used
 * in Process must match the list exactly.
 */
using Gaea.Engine.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using Gaea.Processors.Erosion;
using System;

namespace Gaea.Layers.DataMaps
{
    [Serializable]
    public class AMapErosion : LayerBase
    {
        public AMapErosion()
        {
            FullKeepValues = true;
            Resolution = NodeClass.CACHE;
            PreRun = false;
            AmplifyByBase = false;
        }

        public override void InitializeLayer()
        {
            // Each entry gives a default and then a minimum and maximum, for example Strength
            // defaults to 0.5 within 0.0 to 5.0.
            ParamList list = new ParamList
            {
                new PBool("Anisotropic", false),
                new PInt("Erosion Amount", 1, 0, 10),
                new PDouble("Strength", 0.5, 0.0, 5.0, isRange: false) { IsExposed = true },
                new PDouble("Depth Offset", 0.0, 0.0, 2.0, isRange: false),
                new PInt("Vertical Noise Seed", 1, 0, 10),
                new PInt("Erosion Duration Factor", 1, 0, 10),
                new PDouble("Relative Rain Falloff", 0.5, -1.0, 1.0, isRange: false),
                new PDouble("Vertical Noise Amount", 0.0, -1.0, 1.0, isRange: false),
                new PInt("Smooth", 0, 0, 10),
                new PDouble("Rain Amount", 2.0, 0.0, 5.0, isRange: false) { IsAdvanced = true, IsExposed = true },
                new PDouble("Sediment Truncation", 1.0, 0.0, 2.0, isRange: false) { IsAdvanced = true, IsExposed = true },
                new PDouble("Sediment Collapse", 1.0, 0.0, 1.0, isRange: false) { IsExposed = true },
                new PDouble("Suspended Sediment Amount Factor", 1.0, 0.0, 1.0, isRange: false) { IsExposed = true },
                new PDouble("Sediment Reapplication Amount", 0.0, 0.0, 1.0, isRange: false) { IsExposed = true },
                new PDouble("Rock Softness Variation", 0.5, 0.0, 1.0, isRange: false) { IsExposed = true },
                new PDouble("Producing Hardness", 0.5, 0.0, 1.0, isRange: false) { IsExposed = true },
                new PSeed("Noise Seed", 1)
            };
            Parameters = list;
            // SetFormulas runs only after Parameters has been assigned, so it works on this list.
            SetFormulas();
        }

        public override bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask)
        {
            // Round-trips through a single-dimension array to get a jagged copy of the first
            // input's source.
            float[][] source = UtilsMM.ToJagged(UtilsMM.ToSingleDim(h[0].Source));
            AMap erosion = new AMap();
            Vector2D resolution = context.Resolution;
            int len = resolution.IntX;
            // Arguments are positional, so their order must match Erode's signature. The literal 1
            // and 1.0 values are fixed settings with no matching parameter.
            float[][] b = erosion.Erode(source, len, resolution.Y, IValue("Erosion Amount"), IValue("Vertical Noise Seed"), 1, 1.0, DValue("Strength"), DValue("Depth Offset"), 1.0, 1.0, IValue("Erosion Duration Factor"), DValue("Relative Rain Falloff"), DValue("Rock Softness Variation"), DValue("Producing Hardness"), DValue("Rain Amount"), DValue("Sediment Collapse"), DValue("Sediment Truncation"), DValue("Suspended Sediment Amount Factor"), IValue("Smooth"), IValue("Noise Seed"));
            // Converts the jagged result back to two dimensions, wraps it as a heightfield and
            // writes it uninverted into h[1].
            FloatOutput(context, "Output", h[1], EEx.CreateHeightfield(UtilsMM.ToTwoDim(UtilsMM.ToSingleDim(b))), mask, invert: false);
            return true;
        }
    }
}
