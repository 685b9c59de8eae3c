/*
 * Defines the contour options as a parameter list with one integer, one double and three on/off
 * settings, added in constructor order.
 */
using Gaea.Engine.Core.Parameters;

namespace Gaea.Internals
{
    public class ContoursOptions : ParamList
    {
        public ContoursOptions() : base()
        {
            Add(new PBoolean("Enable", false));
            Add(new PInt("Accuracy", 100,5,500));
            Add(new PDouble("Distance", 0.25, 0.05, .75, false));
            Add(new PBoolean("Cover Ground", false));
            Add(new PBoolean("Draw Edge", false));
        }
    }
}
