using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Enums;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;

namespace Gaea.Layers.Utility
{
    /// <summary>
    /// Start of a loop section; it republishes its input so that LooperB can feed values back into
    /// it.
    /// </summary>
    [Serializable]
    public class LooperA : LayerBase
    {
        public LooperA()
        {
            Group = "utility";
            Class = NodeClass.Utility;
            SupportsOpenCl = true;
            SupportsRenderCache = false;
            SupportsBake = true;
        }

        public override void InitializeLayer()
        {
            try
            {
                Params = new ParamList();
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
		        CPL(context, "Layer", null, LFA(((float[]) heightfields[0]).Clone() as float[]), null, GetB(Constants.Blend));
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
