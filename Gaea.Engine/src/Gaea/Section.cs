/*
 * Turns a short list of control values into a denser sampled curve using cubic Hermite
 * interpolation. Divide walks each adjacent pair of points and asks Interpolation for Div evenly
 * spaced samples between them. Interpolation picks four neighbouring points with clamped indices,
 * derives tangents from them and passes the result to GetHermitePos. All members are static and
 * share no state.
 */
using System;
using System.Collections.Generic;

namespace Gaea
{
    /// <summary>
    /// Interpolation spline class
    /// 
    /// </summary>
    class Section
    {
        /// <summary>
        /// Split the entire section into specified parts 
        /// </summary>
        /// <param name="Div">Number of divisions</param>
        /// <param name="Segments">Original segment</param>
        public static float[] Divide(int Div, float[] Segments, float min_v, float max_v)
        {
            // A zero Div would make the step size infinite. A negative Div skips the inner loop,
            // so only segment end points are emitted.
            if (Div == 0) { throw new System.InvalidProgramException("nSectionDivision is Zero."); }

            float dAvr = 1f / Div;
            var splines = new List<float>();
            // Each segment yields Div samples plus its end point, so N points give (N-1)*(Div+1)
            // values; for example, 3 points with Div 4 give 10. Fewer than two points give an
            // empty array.
            for (int i = 0; i < Segments.Length - 1; i++)
            {
                for (int h = 0; h < Div; h++)
                {
                    float t = h * dAvr;
                    // The Hermite curve can overshoot its control points, so each sample is forced
                    // into the range min_v to max_v.
                    splines.Add(Math.Min(Math.Max(Interpolation(i, t, Segments), min_v), max_v));
                }
                // The next segment's t=0 sample returns this same point, so every interior control
                // point appears twice in the output.
                splines.Add(Math.Min(Math.Max(Segments[i + 1], min_v), max_v));
            }
            return splines.ToArray();
        }

        public static float[] Divide(int Div, float[] Segments)
        {
            if (Div == 0) { throw new System.InvalidProgramException("nSectionDivision is Zero."); }

            float dAvr = 1f / Div;
            var splines = new List<float>();
            for (int i = 0; i < Segments.Length - 1; i++)
            {
                for (int h = 0; h < Div; h++)
                {
                    float t = h * dAvr;
                    splines.Add(Interpolation(i, t, Segments));
                }
                splines.Add(Segments[i + 1]);
            }
            return splines.ToArray();
        }

        /// <summary>
        /// Calculating the interpolation
        /// </summary>
        /// <param name="index">Current index</param>
        /// <param name="t">time</param>
        /// <param name="Points">All points</param>
        /// <returns>Interpolating</returns>
        public static float Interpolation(int index, float t, float[] Points)
        {
            // Clamping repeats the edge point at either end. For Points {0,2,4}, index 0 and
            // t=0.5, this gives p0=p1=0, p2=2, p3=4, v0=1 and v1=2, and the sample is 0.875.
            float p0 = Points[IndexClamp(index - 1, 0, Points.Length - 1)];
            float p1 = Points[IndexClamp(index, 0, Points.Length - 1)];
            float p2 = Points[IndexClamp(index + 1, 0, Points.Length - 1)];
            float p3 = Points[IndexClamp(index + 2, 0, Points.Length - 1)];
            float v0 = (p2 - p0) * 0.5f;
            float v1 = (p3 - p1) * 0.5f;

            return GetHermitePos(p1, p2, v0, v1, t);
        }
        //--------------------------------------------------------------
        // Vector or Float
        //--------------------------------------------------------------
        /// <summary>
        /// Calculating the interpolation
        /// </summary>
        /// <param name="index">Current index</param>
        /// <param name="t">time</param>
        /// <param name="Points">All points</param>
        /// <returns>Interpolating</returns>
        public static System.Windows.Point Interpolation(int index, float t, System.Windows.Vector[] Points)
        {
            // Uses the same neighbour and tangent scheme, interpolating X and Y separately.
            var p0 = Points[IndexClamp(index - 1, 0, Points.Length - 1)];
            var p1 = Points[IndexClamp(index, 0, Points.Length - 1)];
            var p2 = Points[IndexClamp(index + 1, 0, Points.Length - 1)];
            var p3 = Points[IndexClamp(index + 2, 0, Points.Length - 1)];
            var v0 = (p2 - p0) * 0.5f;
            var v1 = (p3 - p1) * 0.5f;
            float fX = GetHermitePos((float)p1.X, (float)p2.X, (float)v0.X, (float)v1.X, t);
            float fY = GetHermitePos((float)p1.Y, (float)p2.Y, (float)v0.Y, (float)v1.Y, t);
            return new System.Windows.Point(fX, fY);
        }
        /// <summary>
        /// Clamping index
        /// </summary>
        private static int IndexClamp(int index, int min, int max)
        {
            // Pins out-of-range neighbour indices to the first or last valid element.
            return Math.Max(Math.Min(index, max), min);
        }
        /// <summary>
        /// Cubic Hermite interpolation between two points with their tangents
        /// </summary>
        private static float GetHermitePos(float point1, float point2, float speed1, float speed2, float time)
        {
            // The result is point1 at time 0 and point2 at time 1, with speed1 and speed2 as the
            // slopes at those two ends.
            float ts = time * time;
            float h1 = 2.0f * point1 - 2.0f * point2 + speed1 + speed2;
            float h2 = -3.0f * point1 + 3.0f * point2 - 2.0f * speed1 - speed2;
            return h1 * ts * time + h2 * ts + speed1 * time + point1;
        }
    }

}
