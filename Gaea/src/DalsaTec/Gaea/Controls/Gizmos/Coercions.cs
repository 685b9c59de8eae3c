/*
 * Coercion callbacks for float dependency properties: four clamp a boxed float into a fixed range
 * and one wraps an angle into 0 to 360; each expects the value to be a boxed float, or the cast
 * throws.
 */
using System;
using System.Windows;

namespace DalsaTec.Gaea.Controls.Gizmos
{
    internal static class Coercions
    {
        internal static object Coerce01( DependencyObject d, object v ) => Math.Clamp( (float)v, 0f, 1f );
        internal static object CoerceMinus11( DependencyObject d, object v ) => Math.Clamp( (float)v, -1f, 1f );
        internal static object CoerceMin001( DependencyObject d, object v ) => Math.Max( (float)v, 0.01f );
        internal static object CoerceZ02( DependencyObject d, object v ) => Math.Clamp( (float)v, 0f, 2f );
        internal static object CoerceAngle( DependencyObject d, object v )
        {
            // The remainder keeps the sign of the input, so negatives are shifted up: -30 stays
            // -30 after the remainder and becomes 330, while 725 becomes 5.
            float a = (float)v % 360f;
            if ( a < 0f )
                a += 360f;
            return a;
        }
    }
}
