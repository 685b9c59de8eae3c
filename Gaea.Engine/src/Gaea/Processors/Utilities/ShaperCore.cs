/*
 * Performs element-wise math on square heightfields stored row-major as flat float arrays of
 * resolution×resolution values. Add and Subtract return new arrays, while ShaperExp and Level
 * rewrite the array in place. Each method splits the grid by rows across Parallel.For, and all but
 * ShaperExp walk each row in SIMD chunks of Vector<float>.Count. ShaperExp calls Measure to find
 * the value range and then reshapes values inside it, while Level takes a range from its caller,
 * such as one Measure returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace Gaea.Processors.Utilities
{
    public class ShaperCore
    {
        public ShaperCore ( )
        {

        }

        /// <summary>
        /// Returns a new array of data1 minus data2, element by element. Each row is read in chunks
        /// of Vector&lt;float&gt;.Count, so resolution must be a multiple of that count or the
        /// Vector constructor throws near the end of the last row.
        /// </summary>
        public float[] Subtract ( float[] data1, float[] data2, int resolution )
        {
            float[] data3 = new float[data1.Length];

            int step = Vector<float>.Count;
            Parallel.For ( 0, resolution, ( t ) =>
            {
                for ( int s = 0; s < resolution; s += step )
                {
                    Vector<float> v1 = new Vector<float> ( data1, t * resolution + s );
                    Vector<float> v2 = new Vector<float> ( data2, t * resolution + s );
                    Vector<float> v3 = v1 - v2;
                    v3.CopyTo ( data3, t * resolution + s );
                }
            } );

            return data3;
        }

        /// <summary>
        /// Same row and chunk walk as Subtract, summing instead, with the same multiple-of-Count
        /// precondition on resolution.
        /// </summary>
        public float[] Add ( float[] data1, float[] data2, int resolution )
        {
            float[] data3 = new float[data1.Length];

            int step = Vector<float>.Count;
            Parallel.For ( 0, resolution, ( t ) =>
            {
                for ( int s = 0; s < resolution; s += step )
                {
                    Vector<float> v1 = new Vector<float> ( data1, t * resolution + s );
                    Vector<float> v2 = new Vector<float> ( data2, t * resolution + s );
                    Vector<float> v3 = v1 + v2;
                    v3.CopyTo ( data3, t * resolution + s );
                }
            } );

            return data3;
        }


        /// <summary>
        /// Bends values with an exponential curve inside their own measured range, so the minimum
        /// and maximum stay fixed and values in between move. For example, with min 0, max 10 and
        /// shape 1, a value of 5 normalises to 0.5, becomes (e^0.5−1)/(e−1) ≈ 0.378, and returns as
        /// about 3.78.
        /// </summary>
        public void ShaperExp ( float[] data, float shape, int resolution )
        {
            float min, max;
            Measure ( data, resolution, out max, out min );

            // b rescales the curve so a normalised 1 maps back to exactly 1.
            float b = 1.0f / ( (float)Math.Exp ( shape ) - 1.0f );
            float divmin = min;
            float divisor = max - divmin;
            float multiplier = 1.0f / divisor;

            Parallel.For ( 0, resolution, ( t ) =>
            {
                int tRes = t * resolution;
                for ( int s = 0; s < resolution; s++ )
                {
                    float kVal = data[tRes + s];
                    kVal -= divmin;
                    kVal *= multiplier;
                    kVal = ( (float)Math.Exp ( kVal * shape ) - 1.0f ) * b;
                    kVal *= divisor;
                    data[tRes + s] = kVal + divmin;
                }
            } );
        }

        /// <summary>
        /// Finds the global range in three passes: lane-wise max and min per row in parallel, then
        /// a merge of the per-row vectors, then a reduction across the lanes of the merged vector.
        /// </summary>
        public void Measure ( float[] data, int resolution, out float max, out float min )
        {
            int step = Vector<float>.Count;
            min = float.MaxValue;
            max = float.MinValue;

            // One slot per row, so parallel rows never write the same element.
            Vector<float>[] maxs = new Vector<float>[resolution];
            Vector<float>[] mins = new Vector<float>[resolution];

            // Find the max and min range of each line
            Parallel.For ( 0, resolution, ( r ) =>
            {
                Vector<float> dataMax = new Vector<float> ( float.MinValue );
                Vector<float> dataMin = new Vector<float> ( float.MaxValue );

                for ( int i = 0; i < resolution; i += step )
                {
                    Vector<float> dataValue = new Vector<float> ( data, r * resolution + i );
                    dataMax = Vector.Max ( dataMax, dataValue );
                    dataMin = Vector.Min ( dataMin, dataValue );
                }

                maxs[r] = dataMax;
                mins[r] = dataMin;
            } );

            // Find the global max and min
            Vector<float> globalDataMax = new Vector<float> ( float.MinValue );
            Vector<float> globalDataMin = new Vector<float> ( float.MaxValue );

            for ( int i = 0; i < resolution; i++ )
            {
                globalDataMax = Vector.Max ( globalDataMax, maxs[i] );
                globalDataMin = Vector.Min ( globalDataMin, mins[i] );
            }

            // Check each value of vector
            float[] tempMaxs = new float[step];
            float[] tempMins = new float[step];
            globalDataMax.CopyTo ( tempMaxs );
            globalDataMin.CopyTo ( tempMins );
            // Each lane holds the extreme of a different column offset, so the lanes are reduced
            // here to give single scalar values.
            for ( int i = 0; i < step; i++ )
            {
                max = Math.Max ( max, tempMaxs[i] );
                min = Math.Min ( min, tempMins[i] );
            }
        }

        /// <summary>
        /// Linearly maps [min, max] onto [minNew, maxNew] in place. For example, with min 2, max 10
        /// and the default target 0 to 1, mult is 0.125 and a value of 6 becomes (6−2)·0.125 = 0.5.
        /// </summary>
        public void Level ( float[] data, int resolution, float max, float min, float maxNew = 1f, float minNew = 0f )
        {
            int step = Vector<float>.Count;
            float mult = ( maxNew - minNew ) / ( max - min );
            // The range start is stored negated so the loop can subtract it with a vector
            // addition.
            Vector<float> vMin = new Vector<float> ( -min );
            Vector<float> vMinNew = new Vector<float> ( minNew );

            Parallel.For ( 0, resolution, ( r ) =>
            {
                int tStart = r * resolution;
                for ( int s = 0; s < resolution; s += step )
                {
                    Vector<float> vVal = new Vector<float> ( data, tStart + s );

                    vVal = ( vVal + vMin ) * mult + vMinNew;
                    vVal.CopyTo ( data, tStart + s );
                }
            } );
        }
    }
}
