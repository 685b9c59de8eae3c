/*
 * Rotates a square grid stored row by row in a flat float array about a centre point and returns a
 * new array of the same size. Each output cell is mapped back to a source position, which is
 * sampled bilinearly with clamped or mirrored edges.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Gaea.Processors.Utilities
{
    public static class Transform
    {
        public enum EdgeBehaviour
        {
            Edge,
            Mirror
        }

        public static float[] Rotate(float[] data, float angle, EdgeBehaviour edgeBehaviour = EdgeBehaviour.Edge)
        {
            // Assumes a square grid; the side is the truncated square root of the length, and the
            // centre is its midpoint.
            int resolution = (int)System.Math.Sqrt(data.Length);
            return Rotate(data, resolution, angle, resolution * 0.5f, resolution * 0.5f, edgeBehaviour);
        }

        public static float[] Rotate(float[] data, int resolution, float angle, float CenterX, float CenterY, EdgeBehaviour edgeBehaviour = EdgeBehaviour.Edge)
        {
            // Converts degrees to radians with the sign flipped.
            float angleInDegrees = -angle * 0.0174532924F;
            float cosAngle = (float)System.Math.Cos(angleInDegrees);
            float sinAngle = (float)System.Math.Sin(angleInDegrees);
            var result = new float[resolution * resolution];

            // Rows run in parallel; each writes only its own cells of result and reads data.
            Parallel.For(0, resolution, y =>
            {
                for (int x = 0; x < resolution; x++)
                {
                    var dx = x - CenterX;
                    var dy = y - CenterY;
                    var index = (y * resolution) + x;

                    // Pulling each output cell from the source leaves no unfilled cells.
                    result[index] = Interpolate(data, resolution, dx * cosAngle - dy * sinAngle + CenterX, dx * sinAngle + dy * cosAngle + CenterY, edgeBehaviour);
                }
            });

            return result;
        }

        private static float Interpolate(float[] p, int res, float x, float y, EdgeBehaviour edgeType)
        {
            int xFloor = (int)System.Math.Floor(x), yFloor = (int)System.Math.Floor(y), xCeil = xFloor + 1, yCeil = yFloor + 1;
            float dx = x - xFloor, dy = y - yFloor;
            switch (edgeType)
            {
                case EdgeBehaviour.Edge:
                    xFloor = System.Math.Min(System.Math.Max(xFloor, 0), res - 1);
                    yFloor = System.Math.Min(System.Math.Max(yFloor, 0), res - 1);
                    xCeil  = System.Math.Min(System.Math.Max(xCeil,  0), res - 1);
                    yCeil  = System.Math.Min(System.Math.Max(yCeil,  0), res - 1);
                    break;
                default:
                    // Reflects once about each border; with res 4, index -1 becomes 1, 4 becomes 3
                    // and 5 becomes 2.
                    xFloor = xFloor < 0 ? -xFloor : xFloor < res ? xFloor : (res - 1) + res - xFloor;
                    xCeil  = xCeil  < 0 ? -xCeil  : xCeil  < res ? xCeil  : (res - 1) + res - xCeil;
                    yFloor = yFloor < 0 ? -yFloor : yFloor < res ? yFloor : (res - 1) + res - yFloor;
                    yCeil  = yCeil  < 0 ? -yCeil  : yCeil  < res ? yCeil  : (res - 1) + res - yCeil;
                    break;
            }

            // Weights are the fractional offsets; dx 0.25 gives the left sample 0.75 and the right
            // 0.25.
            return ((p[res * yFloor + xFloor] * (1f - dx) + p[res * yFloor + xCeil] * dx) * (1f - dy) + (p[res * yCeil + xFloor] * (1f - dx) + p[res * yCeil + xCeil] * dx) * dy);
        }
    }
}
