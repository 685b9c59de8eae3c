using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace DalsaTec.Gaea.Engine.Utilities;

/// <summary>
/// An attribute for a property that should be included in a <see cref="CacheKeyBuilder"/>
/// </summary>
/// <remarks>
/// This attribute only applies to properties.
/// </remarks>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CacheKeyAttribute : Attribute;

/// <summary>
/// A float-aware utility for generating <see cref="int">int</see> safe hash codes from GaeaObjects instead of PropertyChanged events.
/// </summary>
public static class CacheKeyBuilder
{
    /// <summary>
    /// Property lists are reflected once per type and shared across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> CachedTypes = new ConcurrentDictionary<Type, PropertyInfo[]>();

    public static int GetHash(object obj)
    {
        ArgumentNullException.ThrowIfNull(obj, nameof(obj));

        var type = obj.GetType();
        // Sorting by name fixes the hashing order regardless of reflection order. Inherited
        // CacheKey attributes count.
        var properties = CachedTypes.GetOrAdd(type, t =>
                                                        t.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                                            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.IsDefined(typeof(CacheKeyAttribute), true))
                                                            .OrderBy(p => p.Name, StringComparer.Ordinal)
                                                            .ToArray());

        var hash = new HashCode();
        // Including the type keeps objects of different types with equal values from sharing a
        // hash.
        hash.Add(type);

        foreach (var prop in properties)
        {
            var value = prop.GetValue(obj);

            // Floats and doubles are rounded to 4 decimals, so 0.10001 and 0.1 hash the same.
            if (value is float f)
                hash.Add(Round(f));
            else if (value is double d)
                hash.Add(Math.Round(d, 4));
            else
                hash.Add(value);
            // ints, bools, and enums (and anything else) are already stable
        }

        // HashCode is seeded per process, so the result must not be persisted or compared across
        // runs.
        return hash.ToHashCode();
    }
    private static float Round(float v, int d = 4) => MathF.Round(v, d);
}
