/*
 * Gives each element type one shared pool, chosen once in the static constructor. While
 * PoolManager is enabled it is a TieredArrayPool for up to 20480 elements, registered for
 * background trimming, scaled 1.5 for float and 0.125 otherwise. If PoolManager is disabled it is
 * a standard ArrayPool.
 */
using System.Buffers;

internal static class SharedArrayPool<T>
{
    private static ArrayPool<T> _pool;
    private static TieredArrayPool<T> _factory;

    static SharedArrayPool()
    {
        if (PoolManager.IsEnabled)
        {
            _factory = new TieredArrayPool<T>(1024 * 20, typeof(T) == typeof(float) ? 1.5 : 0.125);
            PoolManager.Register(_factory);
        }
        else
        {
            _pool = ArrayPool<T>.Create(1024 * 20, 32);
        }
    }

    internal static T[] Rent(int length)
    {
        if (PoolManager.IsEnabled)
        {
            return _factory.Rent(length);
        }

        return _pool.Rent(length);
    }

    internal static void Return(T[] arr)
    {
        if (PoolManager.IsEnabled)
        {
            _factory.Return(arr);
        }
        else
        {
            _pool.Return(arr, false);
        }
    }
}
