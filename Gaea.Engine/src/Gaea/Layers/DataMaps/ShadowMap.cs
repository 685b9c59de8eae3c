/*
 * Defines two data-map layers for the LayerBase pipeline. Each constructor sets the display name
 * and marks the node as a public Data node. The ambient occlusion layer declares one Quality
 * choice in InitializeLayer. Its Process converts the first heightfield into a jagged float grid,
 * computes occlusion from it, and commits the flattened result against that same input.
 */
using Gaea.Engine.Color;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using Gaea.Engine.Engine.Erosion;
using System;
using Gaea.Engine.Core.Utility;

namespace Gaea.Layers.DataMaps
{
    [Serializable]
    public class ShadowMap : LayerBase
    {
        public ShadowMap()
        {
            Name = "Shadow Map";
            NodeType = Gaea.Engine.Core.Node.NodeClass.Data;
            IsPrivate = false;
        }

        public override bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask)
        {
            try
            {
                return false;
            }
            catch (Exception ex)
            {
                Helper.ShowException(ex, this, context, h, mask);
                throw;
            }
        }
    }

    [Serializable]
    public class AmbientOcclusion : LayerBase
    {
        public AmbientOcclusion()
        {
            Name = "Ambient Occlusion";
            NodeType = Gaea.Engine.Core.Node.NodeClass.Data;
            IsPrivate = false;
        }

        public override void InitializeLayer()
        {
            PChoice choices = null;

            try
            {
                choices = new PChoice("Quality", 4);
                choices.Choices.Add("Low");
                choices.Choices.Add("Medium");
                choices.Choices.Add("High");
                Parameters = new ParamList()
                {
                    choices,
                };
                base.InitializeLayer();
            }
            catch (Exception ex)
            {
                Helper.ShowException(ex, this, choices);
                throw;
            }
        }

        public override bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask)
        {
            // Both arrays start as null outside the try so the catch block can pass whatever was
            // built before a failure to ShowException.
            float[][] levels = null; float[][] ao = null;

            try
            {
                // Only h[0] is read; any further heightfields in the array are ignored by this
                // layer.
                levels = E3.MakeJaggedArray(E3.RawToFloat(h[0].Data));
                // The chosen Quality value goes straight to GetAO, so its options control
                // occlusion quality without any mapping in between.
                ao = new AO().GetAO(levels, Parameters.GetChoice("Quality", 2).Value);
                // The jagged result is flattened back to a single array and converted to raw form
                // before it is wrapped in a new Heightfield, so the committed data matches the
                // layout of h[0].
                Commit(context, "Fusion", h[0], new Heightfield(E3.FloatToRaw(E3.Convert2DSingleArrayToSingle(ao), false)), mask, false);
                return true;
            }
            catch (Exception ex)
            {
                Helper.ShowException(ex, this, context, h, mask, levels, ao);
                throw;
            }
        }
    }
}
