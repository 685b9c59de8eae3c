/*
 * Builds the contour parameter list: a show toggle, a band count, a line thickness, and toggles
 * for numbers and labels, added in that order.
 */
using Gaea.Core.Parameters;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Services.UIData
{
    public class ContoursOptions : ParamList
    {
        public ContoursOptions()
        {
            Add(new PBoolean("Show Contours", true));
            Add(new PInt("Bands", 10, 0, 330));
            Add(new PDouble("Thickness", 2.0, 1.0, 16.0, true));
            Add(new PBoolean("Show Number", false));
            Add(new PBoolean("Show Label", false));
        }
    }
}
