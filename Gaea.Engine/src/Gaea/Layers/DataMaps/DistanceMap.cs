/*
 * Process turns the first input heightfield into a data map. It flattens h[0] into a jagged float
 * array, passes it with the Scale and Power parameters to the engine's GetDistanceMap routine, and
 * commits the returned grid as a new heightfield against h[1] under the mask. InitializeLayer must
 * run first, since Process reads Scale and Power from the list it builds.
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
    public class DistanceMap : LayerBase
    {
        public DistanceMap()
        {
            Name = "Distance Map";
            NodeType = NodeClass.DataMap;
            IsPrivate = false;
        }

        public override void InitializeLayer()
        {
            try
            {

                Parameters = new ParamList()
                {
                    new PDouble("Scale", 1, 10, 1),
                    new PInt("Power", 1, 5, 1)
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
            // Declared outside the try so the catch can pass whatever was built, or null, to the
            // diagnostic log.
            float[][] data = null;
            float[][] dist = null;

            try
            {
                data = h[0].Data.AsColumnMajorArray().As2DArray(true);


                dist = new Gaea.Engine.Engine.Erosion.DM().GetDistanceMap(data, Float("Scale"), Int("Power"));

                Commit(context, "Source", h[1], new Heightfield(dist.AsVector().AsArray()), mask, false);

                return true;
            }
            catch (Exception e)
            {
                e.ConsoleException(this, context, h, mask, data, dist);
                throw;
            }
        }
    }
}
