/*
 * Provides coercion callbacks that clamp or wrap boxed float values, so each one needs a
 * float-typed property; none of them reads d.
 */
using System;
using System.Linq;
using System.Windows;

namespace DalsaTec.Gaea.UI.Viewport
{
    static internal class Coercions
    {
        internal static object Coerce01(DependencyObject d, object v)
        {
            float raw = (float)v;
            // For example, 1.5 becomes 1 and -0.2 becomes 0.
            return Math.Max(0f, Math.Min(1f, raw));
        }

        internal static object CoerceMinus11(DependencyObject d, object v)
        {
            float raw = (float)v;
            return Math.Max(-1f, Math.Min(1f, raw));
        }

        // NOTE: d is never used.
        internal static object CoerceMin001(DependencyObject d, object v)
        {
            float raw = (float)v;
            // Only a lower bound is applied, which keeps zero and negatives out.
            return Math.Max(0.001f, raw);
        }

        internal static object CoerceZ02(DependencyObject d, object v)
        {
            float raw = (float)v;
            return Math.Max(0f, Math.Min(2f, raw));
        }

        internal static object CoerceAngle(DependencyObject d, object v)
        {
            float angle = (float)v;
            // C# remainder keeps the dividend's sign, so 725 gives 5 while -90 stays -90 and
            // becomes 270 below.
            angle %= 360f; // if it's at exactly 360, make it 0
            if (angle < 0f)
                angle += 360f;
            return angle;
        }
    }
}
