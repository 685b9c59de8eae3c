/*
 * Defines the viewport display and water settings as parameter lists. Each constructor adds its
 * parameters in order. Some also get a display type that picks a slider, dial or numeric editor.
 * Lighting uses sliders for brightness and ambient and dials for azimuth and altitude. The skybox
 * switch is added but hidden. Water pairs an on/off switch with a numeric level.
 */
using Gaea.Engine.Core.Parameters;

namespace Gaea.Internals
{
    public class DisplayOptions: ParamList
    {
        public DisplayOptions() : base()
        {
            PDouble brightness = new PDouble("Brightness", .85, .05, 4, false);
            brightness.DisplayType = Gaea.Core.Parameters.ParameterDisplayType.Slider;
            Add(brightness);
            PDouble amb = new PDouble("Ambient", .6,0, 2, false);
            amb.DisplayType = Gaea.Core.Parameters.ParameterDisplayType.Slider;
            Add(amb);
            PInt az = new PInt("Azimuth", 90, 0, 360);
            az.DisplayType = Gaea.Core.Parameters.ParameterDisplayType.Dial;
            Add(az);
            PDouble al = new PDouble("Altitude", 150, 0, 180, false);
            al.DisplayType = Gaea.Core.Parameters.ParameterDisplayType.Dial;
            Add(al);
            Add(new PInt("Aerial Perspective", 1, 1, 2000));
            // Kept in the list so it stays with the other settings, but IsVisible false keeps it
            // out of view.
            var sky =(new PBoolean("Skybox", false));
            sky.IsVisible = false;
            Add(sky);
        }
    }
    public class Water : ParamList
    {
        public Water():base()
        {
            Add(new PBoolean("Water", false));
            // Shown as a plain numeric field, unlike the slider and dial editors used by the
            // display settings.
            var wat = new PDouble("Water Level", 2, 0, 25, false);
            wat.DisplayType = Gaea.Core.Parameters.ParameterDisplayType.Numeric;
            Add(wat);
        }
    }
}
