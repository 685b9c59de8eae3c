using System.Buffers;

namespace DalsaTec.Gaea.Engine.Core;

/// <summary>
/// Static class for managing array pools at runtime.
/// </summary>
internal static class SpawningPool
{
    /// <summary>
    /// A flag to determine whether to use the deadpool implementation of array pooling or the .NET implementation of array pooling.
    /// </summary>
    internal static readonly bool UseDeadPool;

    /// <summary>
    /// Cancellation token source for the trimming tasks.
    /// </summary>
    private static CancellationTokenSource cts = null!;
    /// <summary>
    /// The monitoring task.
    /// </summary>
    private static Task monitorTask = null!;
    /// <summary>
    /// The GC monitoring task.
    /// </summary>
    private static Task GCmonitorTask = null!;
    /// <summary>
    /// The time interval between trims.
    /// </summary>
    private static TimeSpan trimInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The list of DeadPools that are registered with the pool managers.
    /// </summary>
    private static List<IDeadPool> deadpools = [];

    /// <summary>
    /// Constructor for initializing the pool managers.
    /// </summary>
    static SpawningPool()
    {
        // This check is in place to allow for an option at launch to switch to the new implementation on the fly for testing purposes.
        const string deadpoolName = "gaeapooly.pool";
        // Paths.Settings is joined by plain concatenation, so it must end with a separator for the
        // marker file to be found.
        UseDeadPool = File.Exists(Paths.Settings + deadpoolName);
        // The flag is fixed for the process lifetime; every SpawningPool<T> reads it once in its
        // own static constructor, so changing the marker file needs a restart.
        if (!UseDeadPool)
            return;

        // Start the trimming and monitoring tasks when deadpool is turned on.
        Trimmer();
        GCMonitor();
    }

    /// <summary>
    /// Property to get the total rented bytes across all registered DeadPools.
    /// </summary>
    internal static ulong RentedBytes
    {
        get
        {
            if (!UseDeadPool)
                return 0;

            var total = 0UL;

            foreach (var pool in deadpools)
            {
                // Sums as ulong; a snapshot taken while pools change may be off, since nothing
                // locks the list or the counters.
                total += pool.RentedBytes;
            }

            return total;
        }
    }

    /// <summary>
    /// Property to get the total pooled bytes across all registered DeadPools.
    /// </summary>
    internal static ulong PooledBytes
    {
        get
        {
            if (!UseDeadPool)
                return 0;

            var total = 0UL;

            foreach (var pool in deadpools)
            {
                total += pool.PooledBytes;
            }

            return total;
        }
    }

    /// <summary>
    /// Property to get the total dead bytes across all registered DeadPools.
    /// </summary>
    internal static ulong DeadBytes
    {
        get
        {
            if (!UseDeadPool)
                return 0;

            var total = 0UL;

            foreach (var pool in deadpools)
            {
                total += pool.DeadBytes;
            }

            return total;
        }
    }

    /// <summary>
    /// Trims the pool to manage memory usage.
    /// </summary>
    /// <param name="trimLevel">The trim level to execute.</param>
    internal static void TrimPool(ArrayPoolTrimLevel trimLevel = ArrayPoolTrimLevel.Green)
    {
        if (!UseDeadPool)
            return;

        foreach (var pool in deadpools)
        {
            pool.Trim(trimLevel);
        }
    }

    /// <summary>
    /// Sets up the monitoring task.
    /// </summary>
    private static void Trimmer()
    {
        cts = new();
        var token = cts.Token;
        monitorTask = Task.Run(async () =>
        {
            // The token is checked only between passes, so a cancel waits out up to one
            // trimInterval (10 seconds) delay.
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(trimInterval);

                // The deadpools list is locked here and during registration, since List enumeration
                // rejects changes.
                lock (deadpools)
                {
                    foreach (var pool in deadpools)
                    {
                        pool.TrimTime();
                    }
                }
            }
        }, token);
    }

    /// <summary>
    /// Sets up the GC monitoring task.
    /// </summary>
    private static void GCMonitor()
    {
        // This replaces the source created in Trimmer, so only the GC monitor holds the live
        // token; cancelling here leaves the trim loop without a cancelled token.
        cts = new();
        var token = cts.Token;

        // Both thresholds are 10 (range 1-99); notification fires when that much of generation 2
        // or the large object heap allowance remains. A later call replaces these thresholds
        // process-wide.
        GC.RegisterForFullGCNotification(10, 10);

        GCmonitorTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var mode = GC.WaitForFullGCApproach();

                switch (mode)
                {
                    case GCNotificationStatus.Succeeded:
                    {
                        lock (deadpools)
                        {
                            foreach (var pool in deadpools)
                            {
                                pool.Trim(ArrayPoolTrimLevel.Yellow);
                            }
                        }

                        break;
                    }
                    case GCNotificationStatus.Canceled:
                        // A cancelled approach wait ends this loop for good; nothing here
                        // re-registers, so no more Yellow trims follow.
                        return;
                    case GCNotificationStatus.Timeout:
                        // Timeout skips the delay below and waits again at once, since the wait
                        // itself already blocked.
                        continue;
                }

                // Don't spin too hard.
                await Task.Delay(100);
            }
        }, token);
    }

    /// <summary>
    /// Signals the monitoring task to exit and waits for it to do so, then does the same to the GC monitoring task.
    /// </summary>
    private static void ExitMonitors()
    {
        cts.Cancel();
        monitorTask.Wait();
        GCmonitorTask.Wait();
    }

    /// <summary>
    /// Registers a DeadPool with the pool manager.
    /// </summary>
    /// <param name="pool">The instance of DeadPool to register.</param>
    internal static void RegisterForTrimming(IDeadPool pool)
    {
        lock (deadpools)
            deadpools.Add(pool);
    }
}

/// <summary>
/// This class exists to cache the array pool for use with many different inferred types.
/// </summary>
/// <typeparam name="T">The type of the array to be pooled.</typeparam>
internal static class SpawningPool<T>
{
    /// <summary>
    /// The instance of ArrayPool&lt;T>.
    /// </summary>
    private static ArrayPool<T> pool = null!;
    /// <summary>
    /// The instance of DeadPool&lt;T>.
    /// </summary>
    private static DeadPool<T> deadpool = null!;

    /// <summary>
    /// Constructor for initializing the array pool.
    /// </summary>
    static SpawningPool()
    {
        if (SpawningPool.UseDeadPool)
        {
            // Float arrays get a limit of 10 against 35 for other types, with 1024 as the first
            // argument in both.
            deadpool = new(1024, typeof(T) == typeof(float) ? 10 : 35);
            SpawningPool.RegisterForTrimming(deadpool);
        }
        else
        {
            // Created once per element type; Create(1024, 20) keeps at most 20 arrays per size
            // bucket, with requests over 1024 elements allocated fresh each time.
            pool = ArrayPool<T>.Create(1024, 20);
        }
    }

    /// <summary>
    /// Rents an array of type T from the pool.
    /// </summary>
    /// <param name="count">The required size of the array.</param>
    /// <returns>The array.</returns>
    internal static T[] Rent(int count)
    {
        // Rented arrays may be longer than count, so callers must use count, not Length, as the
        // working size.
        return SpawningPool.UseDeadPool ? deadpool.Rent(count) : pool.Rent(count);
    }

    /// <summary>
    /// Returns an array to the pool.
    /// </summary>
    /// <param name="array">The array to return.</param>
    internal static void Return(T[] array)
    {
        if (SpawningPool.UseDeadPool)
        {
            deadpool.Return(array);
            return;
        }

        // false skips clearing, so the next renter may see stale values and must overwrite before
        // reading.
        pool.Return(array, false);
    }
}

/// <summary>
/// The trim levels supported by DeadPool.
/// </summary>
internal enum ArrayPoolTrimLevel
{
    /// <summary>
    /// Dumps the whole pool immediately.
    /// </summary>
    Full,

    /// <summary>
    /// Uses a status threshold to determine whether to discard an array.
    /// </summary>
    Green,

    /// <summary>
    /// Increases the status threshold to determine whether to discard an array.
    /// </summary>
    Yellow,
    High,
    Normal,
}

/// <summary>
/// A pool that can be trimmed and reports its memory usage.
/// </summary>
internal interface IDeadPool
{
    /// <summary>
    /// Trims based on status.
    /// </summary>
    /// <param name="trimLevel">The trim level to execute.</param>
    internal void Trim(ArrayPoolTrimLevel trimLevel = ArrayPoolTrimLevel.Green);

    /// <summary>
    /// Trims based on time.
    /// </summary>
    internal void TrimTime();

    /// <summary>
    /// The total rented bytes in this pool.
    /// </summary>
    internal ulong RentedBytes { get; }

    /// <summary>
    /// The total pooled bytes in this pool.
    /// </summary>
    internal ulong PooledBytes { get; }

    /// <summary>
    /// The total dead bytes in this pool.
    /// </summary>
    internal ulong DeadBytes { get; }
}
