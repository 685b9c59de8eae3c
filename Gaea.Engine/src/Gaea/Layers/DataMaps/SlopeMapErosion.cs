/*
 * Process builds a data map from the first input heightfield. It flattens h[0] into a jagged float
 * array, passes it with the single Scale parameter to the engine's GetSlopeMap routine, and
 * commits the resulting grid as a new heightfield against h[1] under the mask.
 */
namespace Gaea.Layers.DataMaps
{
    using System;

    using Gaea.Engine.Core.Cache;
    using Gaea.Engine.Core.Layer;
    using Gaea.Engine.Core.Node;
    using Gaea.Engine.Core.Parameters;

    using MathNet.Numerics.LinearAlgebra.Single;

    [Serializable]
    public class SlopeMapErosion : LayerBase
    {
        public SlopeMapErosion()
        {
            Name = "Slope Map";
            NodeType = NodeClass.DataMap;
            IsPrivate = false;
        }

        public override void InitializeLayer()
        {
            try
            {

                Parameters = new ParamList()
                {
                    new PDouble("Scale", 1, 10, 1)
                };

                base.InitializeLayer();
            }
            catch (Exception e)
            {
                e.ConsoleException(this);
                throw;
            }
        }

        public override bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask)
        {
            float[][] data = null;
            float[][] dist = null;

            try
            {
                data = h[0].Data.AsColumnMajorArray().As2DArray(true);


                dist = new Gaea.Engine.Engine.Erosion.SlopeMap().GetSlopeMap(data, Float("Scale"));

                Commit(context, "Source", h[1], new Heightfield(dist.AsVector().AsArray()), mask, false);

                return true;
            }
            catch (Exception e)
            {
                // Logs the layer, its inputs and the partial arrays, which are null if the failure
                // came before they were set. It then rethrows with the original stack trace, so a
                // failure surfaces as an exception and Process never returns false.
                e.ConsoleException(this, context, h, mask, data, dist);
                throw;
            }
        }
    }
}
