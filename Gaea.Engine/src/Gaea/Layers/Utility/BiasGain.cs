/*
 * Process passes heightfields[0].Data straight to Adjustments.BiasGain with the Bias and Gain
 * parameters. It commits the returned float array as a new heightfield against heightfields[1]
 * under the mask.
 */
namespace Gaea.Layers.Utility
{
    using Gaea.Engine.Core.Cache;
    using Gaea.Engine.Core.Layer;
    using Gaea.Engine.Core.Node;
    using Gaea.Engine.Core.Parameters;
    using Gaea.Engine.Engine.Utilities;

    using System;

    [Serializable]
    public class BiasGain : LayerBase
    {
        public BiasGain()
        {
            Name = "Bias/Gain";
            NodeType = NodeClass.Parameter;
            IsHidden = false;
            IsPrivate = false;
        }

        public override void InitializeLayer()
        {
            // Held outside the try so a failure while building or assigning the list can be logged
            // with whatever was created.
            ParamList parameterList = null;

            try
            {
                parameterList = new ParamList
                        {
                            new PDouble("Bias", 0.0000001, 0.9999999, 0.5),
                            new PDouble("Gain", 0.0000001, 0.9999999, 0.5)
                        };

                this.Parameters = parameterList;

                base.InitializeLayer();
            }
            catch (Exception e)
            {
                e.ConsoleException(this, parameterList);
                throw;
            }
        }

        public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
        {
            float[] result = null;

            try
            {
                // Unlike the data map layers, the heightfield data is passed as is, with no
                // conversion to a jagged array.
                result = new Adjustments().BiasGain(heightfields[0].Data, Float("Bias"), Float("Gain"));

                Commit(context, "Source", heightfields[1], new Heightfield(result), mask, false);

                return true;
            }
            catch (Exception e)
            {
                e.ConsoleException(this, context, heightfields, mask, result);
                throw;
            }
        }
    }
}
