/*
 * Samples a curve given as control points ordered by X, either linearly between the two
 * surrounding points or through A.ZPJ.J, and adds Fill and IndexOf array extensions.
 */
using System;
using System.Linq;
using Gaea.Core.Types;
using A;

namespace Gaea.Processors.Curve {
    public static class CurveProcessor{

        internal static float SampleEvenlySpaced(float x, DefaultControlPoint[] controlPoints) {
            // Start is the last point with X at or below x, and end is the first point with X
            // above it. Past the last point, end is null, delta becomes 0 and the start's Y is
            // returned. Example: points (0, 0) and (0.5, 1) sampled at x 0.25 give t 0.5 and a
            // result of 0.5.
            var startSegment = controlPoints.Reverse().FirstOrDefault(pt => pt.X <= x);
            var endSegment = controlPoints.FirstOrDefault(pt => pt.X > x);
            var start = startSegment.X;
            var delta = (endSegment?.X ?? startSegment.X) - start;
            if (0 == delta)
                return startSegment.Y;
            var startV = startSegment.Y;
            var endV = endSegment.Y;
            var t = (x - start) / delta;
            return (endV - startV)*t + startV;
        }

        internal static float Sample(float x, DefaultControlPoint[] controlPoints, float min = 0f, float max = 1f) {
            // Exact 0 and 1 skip the lookup and return the first and last point's Y.
            if (0f == x)
                return controlPoints.First().Y;
            if (1f == x)
                return controlPoints.Last().Y;
            var startSegment = controlPoints.Reverse().FirstOrDefault(pt => pt.X <= x);
            var endSegment = controlPoints.FirstOrDefault(pt => pt.X > x);
            var start = startSegment.X;
            var delta = (endSegment?.X ?? startSegment.X) - start;
            if (0 == delta)
                return startSegment.Y;
            var t = (x - start) / delta;
            var Xs = controlPoints.Select(pt => pt.Y).ToArray();
            // A.ZPJ.J receives the start index, t and every Y, and its result is clamped into
            // [min, max].
            return Math.Min(Math.Max(A.ZPJ.J(controlPoints.IndexOf(startSegment), t, Xs), min), max);
            
        }

        public static void Fill<T>(this T[] array, T initialValue) {
            for (var i = 0; i < array.Length; i++) {
                array.SetValue(initialValue, i);
            }
        } //extension method

        /// <summary>
        /// Compares with Equals and returns -1 when nothing matches.
        /// </summary>
        public static int IndexOf<T>(this T[] array, T value) {
            for (var i = 0; i < array.Length; i++) {
                if (array[i].Equals(value))
                    return i;
            }

            return -1;
        }
    }
}
