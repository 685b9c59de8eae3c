/*
 * Hashes an object by mixing its runtime type with the values of its marked public instance
 * properties that are readable and take no index parameters, visited in ordinal name order.
 * System.HashCode is seeded randomly per process, so the same object hashes differently across
 * runs, and results are comparable only within one process.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;



namespace DalsaTec.Gaea.Engine.Utilities
{
    /// <summary>
    /// Marks a property as part of the cache key.
    /// Uses [CacheKey] attribute for opt-in property selection
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CacheKeyAttribute : Attribute { }

    /// <summary>
    /// Builds a cache-key hash from properties marked with [CacheKey],
    /// automatically incorporates runtime type,
    /// and rounds floats to four decimal places to prevent regen loops.
    /// </summary>
    public static class CacheKeyBuilder
    {
        /// <summary>
        /// Reflection runs once per type. GetOrAdd may invoke the factory concurrently, but only
        /// one array is stored and returned to every caller.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> Cache = new();

        public static int GetHash(object obj)
        {
            ArgumentNullException.ThrowIfNull(obj);

            var type = obj.GetType();

            // Pre-sort property names once per type (ordinal is stable)
            PropertyInfo[] props = Cache.GetOrAdd(type, static t =>
                t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                 .Where(p => p.CanRead &&
                             p.GetIndexParameters().Length == 0 &&
                             p.IsDefined(typeof(CacheKeyAttribute), inherit: true))
                 .OrderBy(p => p.Name, StringComparer.Ordinal)
                 .ToArray());

            var hash = new HashCode();
            hash.Add(type);

            foreach (var prop in props)
            {
                var val = prop.GetValue(obj);

                // Floats and doubles are rounded to four decimals with midpoint-to-even rounding,
                // so 0.12341 and 0.12344 both hash as 0.1234. All other values, including null, go
                // straight to HashCode.Add.
                if (val is float f)
                    hash.Add(RoundTo(f));
                else if (val is double d)
                    hash.Add(System.Math.Round(d, 4));
                else
                    hash.Add(val);
            }

            return hash.ToHashCode();
        }

        private static float RoundTo(float value, int digits = 4) => MathF.Round(value, digits);
    }
}
