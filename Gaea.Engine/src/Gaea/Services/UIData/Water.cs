/*
 * Builds the river parameters: a non-trackable River title, a River toggle with the same name, and
 * Fix Ridges, which uses the Normal display type and help text looked up under "Water Fix Ridges".
 */
using Gaea.Core.Parameters;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Services.UIData
{
    public class Water : ParamList
    {
        public Water()
        {
            PTitle ptitle = new PTitle("River", false);
            ParameterStyleManager.SetTrackable(ptitle, false);
            Add(ptitle);
            Add(new PBoolean("River", false));
            PInt pint = new PInt("Fix Ridges", 20, 0, 128);
            ParameterStyleManager.SetParameterDisplayType(pint, ParameterDisplayType.Normal);
            ParameterStyleManager.SetInfo(pint, FindServices.GetInfo("Water Fix Ridges"));
            Add(pint);
        }
    }
}
