/*
 * Builds the display parameter list. Brightness, contrast, quality and tilt angle are set to the
 * Normal display type, tilt direction keeps the default style, and Original Preview is added but
 * hidden.
 */
using Gaea.Core.Parameters;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Services.UIData
{
    public class DisplayOptions : ParamList
    {
        public DisplayOptions()
        {
            PDouble pdouble1 = new PDouble("Brightness", 0.0, -1.0, 1.0, false);
            ParameterStyleManager.SetParameterDisplayType(pdouble1, ParameterDisplayType.Normal);
            Add(pdouble1);
            PDouble pdouble2 = new PDouble("Contrast", 0.0, -1.0, 1.0, false);
            ParameterStyleManager.SetParameterDisplayType(pdouble2, ParameterDisplayType.Normal);
            Add(pdouble2);
            PInt pint = new PInt("Quality", 256, 64, 256);
            ParameterStyleManager.SetParameterDisplayType(pint, ParameterDisplayType.Normal);
            Add(pint);
            PDouble pdouble3 = new PDouble("Tilt Angle", 0.0, -90.0, 90.0, false);
            ParameterStyleManager.SetParameterDisplayType(pdouble3, ParameterDisplayType.Normal);
            Add(pdouble3);
            Add(new PInt("Tilt Direction", 0, 0, 360));
            PBoolean pboolean = new PBoolean("Original Preview", false);
            // Although hidden, the parameter is still added, so it stays in the list where code
            // can read or set it.
            ParameterStyleManager.SetVisible(pboolean, false);
            Add(pboolean);
        }
    }
}
