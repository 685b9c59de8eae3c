/*
 * Easing curves for animation, with Linear at 0 as the default.
 */
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Engine.Fx.Animation;

public enum Easing
{
    Linear,
    EaseIn,
    EaseOut,
    EaseInOut,
    QuarticInOut
}
