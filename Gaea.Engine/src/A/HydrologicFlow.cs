/*
 * Picks a slot of a direction array as position times length, so 0.5 over 8 slots gives slot 4,
 * and returns its aggregated direction normalized; positions outside the array give a zero vector.
 */
using Gaea.Core;
using ImageMagick;

namespace A
{
    public static class HydrologicFlow
    {
        internal static System.Numerics.Vector3 GetDirection(float position, ref System.Numerics.Vector3[] directions)
        {
            int index = (int)(position * directions.Length);

            if (index < 0 || index >= directions.Length)
            {
                return System.Numerics.Vector3.Zero;
            }

            System.Numerics.Vector3 vector = directions[index].AggregatedDirection();
            vector = System.Numerics.Vector3.Normalize(vector);
            return vector;
        }
    }
}
