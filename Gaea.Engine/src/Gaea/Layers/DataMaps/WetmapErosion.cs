/*
 * Process flattens h[0] into a jagged float array and runs the engine's GetWetMap routine with the
 * Mode, Lookahead, Flow Rate and Transport Rate parameters. It commits the result as a new
 * heightfield under the mask. Unlike the distance and slope maps, it commits against h[0] rather
 * than h[1].
 */
namespace Gaea.Layers.DataMaps
{
    using System;

    using Gaea.Engine.Core.Cache;
    using Gaea.Engine.Core.Layer;
    using Gaea.Engine.Core.Node;
    using Gaea.Engine.Core.Parameters;
    using Gaea.Engine.Engine.Color;

    using MathNet.Numerics.LinearAlgebra.Single;

    [Serializable]
    public class WetmapErosion : LayerBase
    {
        public WetmapErosion()
        {
            Name = "Wet Map";
            NodeType = NodeClass.DataMap;
            IsPrivate = false;
            // Marks the layer as heavy; the distance and slope maps do not set this flag.
            IsHeavy = true;
        }

        public override void InitializeLayer()
        {
            try
            {
                Parameters = new ParamList()
                {

                    new PInt("Mode", 0, 3, 0)
                    {
                        // Only the Mode parameter gets a brush, taken from the color helper under
                        // the Erosion key.
                        Brush = ColorHelper.CreateBrush("Erosion")
                    },
                    new PInt("Lookahead", 1, 50, 4),
                    new PInt("Flow Rate", 1, 50, 4),
                    new PInt("Transport Rate", 1, 50, 3)
                };

                base.InitializeLayer();
            }
            catch (Exception e)
            {
                e.ConsoleException(this);
                throw;
            }
        }

        /// <summary>
        /// Reads h[0] as the source and commits the result against that same slot.
        /// </summary>
        public override bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask)
        {
            float[][] data = null;
            float[][] dist = null;

            try
            {
                data = h[0].Data.AsColumnMajorArray().As2DArray(true);


                // The arguments are positional and all int, so reordering them would still compile
                // but would feed the wrong values.
                dist = new Gaea.Engine.Engine.Erosion.Wetmap().GetWetMap(data, Int("Mode"), Int("Lookahead"), Int("Flow Rate"), Int("Transport Rate"));

                Commit(context, "Source", h[0], new Heightfield(dist.AsVector().AsArray()), mask, false);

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
