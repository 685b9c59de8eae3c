/* The Vector3.AggregatedDirection that HydrologicFlow calls (under its using Gaea.Core), held in no file: the sum of a set of directions. */
namespace Gaea.Core
{
    internal static class DirectionExtensions
    {
        /// <summary>
        /// The sum of this direction and any others given, not normalised: directions that cancel
        /// give zero.
        /// </summary>
        internal static System.Numerics.Vector3 AggregatedDirection(this System.Numerics.Vector3 direction, params System.Numerics.Vector3[] others)
        {
            var sum = direction;
            foreach (var other in others)
            {
                sum += other;
            }
            return sum;
        }
    }
}
