/*
 * Lane-wise polynomial easing curves on SIMD float vectors; each maps 0 to 0 and 1 to 1, with flat
 * ends up to the first, second and third derivative respectively.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea.Engine.Processing
{
    class VectorUtils
    {
        internal static int VectorSize;

        internal static Vector<float> Element;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static Vector<float> Smooth2(Vector<float> x)
        {
            return x * x * (new Vector<float>(3.0f) - x * 2.0f);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static Vector<float> Smooth3(Vector<float> x)
        {
            return x * x * x * (new Vector<float>(10.0f) + x * (new Vector<float>(-15.0f) + x * 6.0f));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static Vector<float> Smooth4(Vector<float> x)
        {
            Vector<float> x2 = x * x;
            // Expands to 35x^4-84x^5+70x^6-20x^7, whose coefficients sum to 1 at x=1.
            return x2 * x2 * (new Vector<float>(35.0f) + x * (new Vector<float>(-84.0f) + x * (new Vector<float>(70.0f) - 20.0f * x)));
        }
    }
}
