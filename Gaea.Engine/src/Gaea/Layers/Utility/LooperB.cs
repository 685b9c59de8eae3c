/*
 * Acts as the closing half of a loop pair. On each Process call it also pushes a copy of its first
 * input to the Layer output of the first LooperA returned by PAL, until that has happened Loops
 * times. It always outputs its own copy of the input on Layer and returns the Blend flag.
 */
using System;
using System.Linq;
using Gaea.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Enums;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Layers.Utility
{
    [Serializable]
    public class LooperB : LayerBase
    {
        /// <summary>
        /// Completed counts pushes to the LooperA and persists across Process calls on this
        /// instance; Loops is refreshed from the parameter on every call.
        /// </summary>
        internal int Completed;
        internal int Loops = 1;
        internal LooperA counterpart;

        public LooperB()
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
                var paramList = new ParamList();
                paramList.Add(new PInt(Constants.Loops, Constants.Parameters.Loops, Constants.ParameterLimit.ZeroX2048, Constants.ParameterLimit.ZeroX2048));
                Params = paramList;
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
		        Loops = GetP(Constants.Loops);
		        // With Loops = 2, the first two calls feed the LooperA and later calls skip it;
		        // with Loops = 0 it is never fed.
		        if (Completed < Loops)
		        {
			        // First throws InvalidOperationException when PAL holds no LooperA.
			        counterpart =
				        PAL().First(v => v is LooperA) as LooperA;
			        counterpart.CPL(context, "Layer", null, LFA(((float[]) heightfields[0]).Clone() as float[]), null, GetB(Constants.Blend));
			        Completed += 1;
		        }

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
