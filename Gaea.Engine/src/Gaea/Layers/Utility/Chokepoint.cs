using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Enums;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Layers.Utility
{
    /// <summary>
    /// Pass-through node: the first input is published unchanged on the "Layer" port with no base
    /// heightfield and no mask.
    /// </summary>
    [Serializable]
    public class Chokepoint : LayerBase
    {
        public Chokepoint()
        {
            Group = "utility";
            Class = NodeClass.Utility;
            SupportsRenderCache = false;
            SupportsBake = false;
            CanHaveThumbnail = Constants.Obsolete;
            CachePriority = CachePriority.Low;
        }

        public override void InitializeLayer()
        {
            try
            {
                AddParameters(OA, false);
                // Automatically generate UI components based on layer parameters
                FillParameterControls();
            }
            catch (Exception exception)
            {
                Logit.LogException(exception, this);
                throw;
            }
        }

        public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
        {
	        try
	        {
		        // Do our processing. This is a good place to call out to an external library.
		        CPL(context, "Layer", null, LFA(heightfields[0]), null, GetB(Constants.Blend));
		        // Return true if we want to blend the results
		        return GetB(Constants.Blend);
	        }
	        catch (Exception exception)
	        {
		        Logit.LogException(exception, this, context, heightfields, mask);
		        throw;
	        }
        }
    }
}
