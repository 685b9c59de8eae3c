/*
 * Repeatedly pulls each interior height toward a value interpolated from neighbours that the local
 * slope selects, on either a 2D grid or a flattened square grid. Both RecurveGuts overloads run
 * the same pass. A 1-2-1 weighted 3×3 gradient, normalised against a constant vertical term, sets
 * bilinear weights and picks which adjacent row and column to sample. After each pass the borders
 * are copied inward and progress is raised through NotifyProgress, whose handler chain is swapped
 * with compare-and-swap rather than a lock.
 */
#region

using System;
using System.Threading.Tasks;

#endregion

namespace Gaea.Engine.Engine.Utilities
{
    /// <summary>
    /// Erodes a heightmap by pulling each point towards the height interpolated along its local slope.
    /// </summary>
    public class Recurve
    {
        #region Fields

        /// <summary>
        /// Handler chain behind NotifyProgress; the add and remove accessors replace it whole, and
        /// delegates are immutable, so a copy read once stays usable.
        /// </summary>
        private Erosion.NotifyProgress _notifyProgress;

        #endregion

        #region Constructors

        public Recurve()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs the recurve algorithm directly on the given heightmap
        /// </summary>
        public float[,] RecurveGuts(float[,] heightMap, int duration, double eroPow, double scale, bool b)
        {
            // Results go into a clone, so the caller's array is not written; after the first pass
            // heightMap points at this clone. With duration 0 the original reference is returned.
            var _tempMap = heightMap.Clone() as float[,];
            // These are upper bounds, not lengths: a 5×7 map gives len 4 and lenY 6, so the loops
            // cover 1..3 and 1..5 and every cell read has both neighbours.
            var len = heightMap.GetUpperBound(0);
            var lenY = heightMap.GetUpperBound(1);

            // Acts as the squared vertical part of the normal; scale 1 gives about 8.33, and a
            // larger value shrinks nx and ny.
            var saP = scale * (500f / 60);

            for (var loop = 0; loop < duration; loop++)
            {
                for (var x = 1; x < len; x++)
                {
                    for (var i = 1; i < lenY; i++)
                    {
                        var hDX = heightMap[x + 1, i - 1] - heightMap[x + 1, i + 1];
                        var hDY = heightMap[x, i - 1] - heightMap[x, i + 1];
                        var hDX2 = heightMap[x - 1, i - 1] - heightMap[x - 1, i + 1];
                        var hDY2 = heightMap[x + 1, i - 1] - heightMap[x - 1, i - 1];
                        var hDY3 = heightMap[x + 1, i] - heightMap[x - 1, i];
                        var hDY4 = heightMap[x + 1, i + 1] - heightMap[x - 1, i + 1];

                        var hv = (hDX + 2 * hDY + hDX2) * 0.25f;
                        var vv = -(hDY2 + 2 * hDY3 + hDY4) * 0.25f;

                        // The saP term keeps nx and ny below 1, so opx and opy stay positive.
                        // Example: hv 3, vv 4 and saP 8.33 give h_np_z about 5.77, nx about 0.52
                        // and ny about 0.69.
                        var h_np_z = (float)Math.Sqrt(hv * hv + vv * vv + saP);
                        var nrm_h = hv / h_np_z;
                        var nrm_v = vv / h_np_z;
                        var nx = Math.Abs(nrm_h);
                        var ny = Math.Abs(nrm_v);
                        var opx = 1f - nx;
                        var opy = 1f - ny;

                        int x2, y2;
                        // When b is true the neighbour lies against the sign of the slope,
                        // otherwise along it; a zero component picks the +1 side in both branches.
                        // Here x2 indexes the second dimension and y2 the first.
                        if (b)
                        {
                            x2 = nrm_h > 0.0 ? i - 1 : i + 1;
                            y2 = nrm_v > 0.0 ? x - 1 : x + 1;
                        }
                        else
                        {
                            x2 = nrm_h < 0.0 ? i - 1 : i + 1;
                            y2 = nrm_v < 0.0 ? x - 1 : x + 1;
                        }

                        var h00 = heightMap[x, i];
                        var h10 = heightMap[y2, i];
                        var h01 = heightMap[x, x2];
                        var h11 = heightMap[y2, x2];

                        // interpolation
                        var v = opx * h00 + nx * h01;
                        var v2 = opx * h10 + nx * h11;
                        var v3 = opy * v + ny * v2; // last interpolation
                        // k moves the cell by eroPow of its gap to v3: eroPow 0.5, h00 10 and v3 8
                        // give k 1 and a new height of 9, while eroPow 1 sets the cell to v3.
                        var k = (float)(eroPow * (h00 - v3));

                        _tempMap[x, i] = heightMap[x, i] - k;
                    }
                }

                // Edge columns of rows 1..len-1 copy their inner neighbours, then edge rows do the
                // same; the four corners are never written and keep their cloned values.
                Parallel.For(1, len, a =>
                {
                    _tempMap[a, 0] = _tempMap[a, 1];
                    _tempMap[a, lenY] = _tempMap[a, lenY - 1];
                });
                Parallel.For(1, lenY, a =>
                {
                    _tempMap[0, a] = _tempMap[1, a];
                    _tempMap[len, a] = _tempMap[len - 1, a];
                });
                heightMap = _tempMap;
                // Reports passes started, so duration 4 sends 0, 25, 50 and 75, never 100.
                OnNotifyProgress((double)loop / duration * 100.0);
            }

            return heightMap;
        }

        /// <summary>
        /// Runs the recurve algorithm directly on the given flattened heightmap
        /// </summary>
        public float[] RecurveGuts(float[] heightMap, int duration, double eroPow, bool b)
        {
            // Treats the data as square: 16 values give stride 4 and len 3, the last index in a
            // row; a non-square length truncates the root.
            var len = (int)Math.Sqrt(heightMap.Length) - 1;
            var stride = len + 1;
            const float scalerY = 500f;
            const float scale = 1f;
            const double saP = scale * (scalerY / 60);

            var _tempMap = heightMap.Clone() as float[];

            for (var loop = 0; loop < duration; loop++)
            {
                for (var y = 1; y < len; y++)
                {
                    for (var x = 1; x < len; x++)
                    {
                        // normal derivatives
                        var hDX = heightMap[(y + 1) * stride + x - 1] - heightMap[(y + 1) * stride + x + 1];
                        var hDY = heightMap[y * stride + x - 1] - heightMap[y * stride + x + 1];
                        var hDX2 = heightMap[(y - 1) * stride + x - 1] - heightMap[(y - 1) * stride + x + 1];
                        var hDY2 = heightMap[(y + 1) * stride + x - 1] - heightMap[(y - 1) * stride + x - 1];
                        var hDY3 = heightMap[(y + 1) * stride + x] - heightMap[(y - 1) * stride + x];
                        var hDY4 = heightMap[(y + 1) * stride + x + 1] - heightMap[(y - 1) * stride + x + 1];

                        var hv = (hDX + 2f * hDY + hDX2) * 0.25f;
                        var vv = -(hDY2 + 2f * hDY3 + hDY4) * 0.25f;

                        var h_np_z = (float)Math.Sqrt(hv * hv + vv * vv + saP);
                        var nrm_h = hv / h_np_z;
                        var nrm_v = vv / h_np_z;
                        var nx = Math.Abs(nrm_h);
                        var ny = Math.Abs(nrm_v);
                        var opx = 1f - nx;
                        var opy = 1f - ny;

                        int x2;
                        int y2;
                        // Here x2 is a column and y2 a row; a zero slope component picks x+1 or
                        // y+1 in either branch.
                        if (b)
                        {
                            x2 = nrm_h > 0.0 ? x - 1 : x + 1;
                            y2 = nrm_v > 0.0 ? y - 1 : y + 1;
                        }
                        else
                        {
                            x2 = nrm_h < 0.0 ? x - 1 : x + 1;
                            y2 = nrm_v < 0.0 ? y - 1 : y + 1;
                        }

                        // h01 is the column neighbour, h10 the row neighbour and h11 the diagonal,
                        // so nx weights the column step and ny the row step.
                        var h00 = heightMap[y * stride + x];
                        var h10 = heightMap[y2 * stride + x];
                        var h01 = heightMap[y * stride + x2];
                        var h11 = heightMap[y2 * stride + x2];
                        var v = opx * h00 + nx * h01;
                        var v2 = opx * h10 + nx * h11;

                        var v3 = opy * v + ny * v2;
                        var k = (float)(eroPow * (h00 - v3));

                        _tempMap[y * stride + x] = heightMap[y * stride + x] - k;
                    }
                }

                // The start and end of each row are copied, and the first and last rows are
                // copied from their neighbours.
                Parallel.For(1, len, a =>
                {
                    // Indices 0, len, len*stride and len*stride+len are never written here, so the
                    // corners keep their starting values.
                    _tempMap[a * stride] = _tempMap[a * stride + 1];
                    _tempMap[a * stride + len] = _tempMap[a * stride + len - 1];

                    _tempMap[a] = _tempMap[stride + a];
                    _tempMap[len * stride + a] = _tempMap[(len - 1) * stride + a];
                });

                heightMap = _tempMap;
                OnNotifyProgress((double)loop / duration * 100.0);
            }

            return heightMap;
        }

        #endregion

        #region Events

        protected virtual void OnNotifyProgress(double progress)
        {
            // Reading the field once means a handler removed on another thread between the check
            // and the call cannot leave Invoke running on null.
            var x = _notifyProgress;
            x?.Invoke(progress);
        }

        public event Erosion.NotifyProgress NotifyProgress
        {
            add
            {
                Erosion.NotifyProgress _int, comparand;
                _int = _notifyProgress;
                do
                {
                    // Builds a new chain from the snapshot and stores it only if the field still
                    // holds that snapshot. Otherwise CompareExchange returns the newer chain and
                    // the loop retries, so a concurrent subscription is not lost.
                    comparand = _int;
                    _int = System.Threading
                        .Interlocked
                        .CompareExchange(
                            ref _notifyProgress,
                            (Erosion.NotifyProgress)Delegate.Combine(
                                (Delegate)comparand,
                                (Delegate)value),
                            comparand);
                } while (_int != comparand);
            }
            remove
            {
                Erosion.NotifyProgress _int, comparand;
                _int = _notifyProgress;
                do
                {
                    // Same retry as add. Delegate.Remove returns the chain unchanged when value is
                    // absent, and null once the last handler is gone.
                    comparand = _int;
                    _int = System.Threading
                        .Interlocked
                        .CompareExchange(
                            ref _notifyProgress,
                            (Erosion.NotifyProgress)Delegate.Remove(
                                (Delegate)comparand,
                                (Delegate)value),
                            comparand);
                } while (_int != comparand);
            }
        }

        #endregion
    }
}
