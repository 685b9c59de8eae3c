using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Enums;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Layers.Utility
{
    /// <summary>
    /// Two-input switch: the output always uses input 0 as its base, and UseBase chooses which
    /// input supplies the result.
    /// </summary>
    [Serializable]
    public class Switch : LayerBase
    {
        public Switch()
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
                // Because this is going to be an object that switches, we need an extra input port, and a parameter to
                // control which one is the 'active' input port
                var paramList = new ParamList();
                paramList.Add(PBool(Constants.UseBase, false));
                Params = paramList;
                AddParameters(OA, false);
                // The second input port is given id 2 so that it arrives as heightfields[1] in
                // Process.
                OA.Add(PC(Constants.Switch, 2, PortType.In, false));
                // Automatically generate UI components based on layer parameters
                FillParameterControls();
                // Display formats are set after FillParameterControls so the generated controls do
                // not overwrite them; OA must hold at least five entries by this point.
                OA[2].DF = DisplayFormat.DropDown;
                OA[3].DF = DisplayFormat.DropDown;
                OA[4].DF = DisplayFormat.DropDown;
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
		        CPL(context, "Layer", heightfields[0], heightfields[GetB(Constants.UseBase) ? 0 : 1], mask, GetB(Constants.Blend));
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
