/*
 * Forwards Rent and Return for one element type to a single shared pool, which the static
 * constructor picks once by CacheMonitor.Disabled: either an ArrayCache registered with
 * CacheMonitor, or a .NET ArrayPool.
 */
using System.Buffers;

internal static class SharedArrayPool<T>
{
    private static ArrayPool<T>? _netPool;
    private static ArrayCache<T>? _gaeaPool;

    static SharedArrayPool()
    {
        if (CacheMonitor.Disabled)
        {
			// Allow floats some extra bonus room to bloat in memory. They have the most times a 
			// node would have enough time to need the memory of, so we can prefer to leave them
			// in memory than allocate.
	        _gaeaPool = new ArrayCache<T>(bloatFactor: (typeof(T) == typeof(float)) ? 32.0 : 1);
			CacheMonitor.Register(_gaeaPool);
        }
        else
        {
            // Holds arrays of up to 1 << 28 elements, keeping at most 100 per size bucket.
            _netPool = ArrayPool<T>.Create(1 << 28, 100);
        }
    }

    internal static T[] Rent(int minLen)
    {
	    // Disabled is readonly, so this branch always matches the pool the static constructor
	    // built.
	    if (CacheMonitor.Disabled)
	    {
		    return _gaeaPool!.Rent(minLen);
	    }
	    
	    return _netPool!.Rent(minLen);
    }
    
    internal static void Return(T[] arr)
    {
	    if (CacheMonitor.Disabled)
	    {
		    _gaeaPool!.Return(arr);
		    return;
	    }

	    _netPool!.Return(arr);
    }
}
