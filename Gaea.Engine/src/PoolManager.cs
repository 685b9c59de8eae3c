/*
 * Keeps a process-wide list of pools and trims them from two background loops started by the
 * static constructor, so the first access to any member starts both loops. One loop calls TrimTime
 * on every registered pool each second; the other waits for the runtime's signal that a full
 * collection is near and then trims every pool aggressively. Every read or change of the pool
 * list, the byte totals included, happens under a lock on that list, so pools can register while
 * the loops run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

internal static class PoolManager
{
    /// <summary>
    /// Set to true once in the static constructor, so every check on it below takes the pooled
    /// path.
    /// </summary>
    internal static readonly bool IsEnabled;
    private static CancellationTokenSource _cancelMonitor;
    private static Task _monitorTask;
    private static Task _gcMonitor;
    private static TimeSpan _timeSpan = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Also serves as the lock object; the monitor loops hold it while trimming, so Register and
    /// the totals wait for a trim pass to finish.
    /// </summary>
    private static System.Collections.Generic.List<IManagedPool> _pools = new();

    static PoolManager()
    {
        IsEnabled = true;

        if (IsEnabled)
        {
            MonitorPools();
            MonitorGarbageCollector();
        }
    }

    /// <summary>
    /// Sums each registered pool's RentedBytes under the list lock; with no pools registered the
    /// sum is zero.
    /// </summary>
    internal static ulong TotalRentedBytes
    {
        get
        {
            if (IsEnabled)
            {
                ulong bytes = 0;
                lock (_pools)
                {
                    foreach (var p in _pools)
                    {
                        bytes += p.RentedBytes;
                    }
                }
                return bytes;

            }

            return 0;
        }
    }

    internal static ulong TotalPooledBytes
    {
        get
        {
            if (IsEnabled)
            {
                ulong bytes = 0;
                lock (_pools)
                {
                    foreach (var p in _pools)
                    {
                        bytes += p.PooledBytes;
                    }
                }

                return bytes;

            }

            return 0;
        }
    }

    internal static ulong TotalDeadBytes
    {
        get
        {
            if (IsEnabled)
            {
                ulong bytes = 0;
                lock (_pools)
                {
                    foreach (var p in _pools)
                    {
                        bytes += p.DeadBytes;
                    }
                }

                return bytes;

            }

            return 0;
        }
    }

    internal static void Trim(MemoryPressure s = MemoryPressure.Normal)
    {
        if (IsEnabled)
        {
            lock (_pools)
            {
                foreach (var p in _pools)
                {
                    p.Trim(s);
                }
            }
        }
    }

    private static void MonitorPools()
    {
        var ct = new CancellationTokenSource();
        var cc = ct.Token;

        _cancelMonitor = ct;

        // The delay comes before each pass, so pools are first checked one second after startup,
        // and cancellation is only seen between passes.
        _monitorTask = Task.Run(async () =>
        {
            while (cc.IsCancellationRequested == false)
            {
                await Task.Delay(_timeSpan).ConfigureAwait(false);
                lock (_pools)
                {
                    foreach (var p in _pools)
                    {
                        p.TrimTime();
                    }
                }
            }
        }, cc);
    }

    private static void MonitorGarbageCollector()
    {
        var ct = new CancellationTokenSource();
        var cc = ct.Token;

        _cancelMonitor = ct;

        // Registration is needed before WaitForFullGCApproach can report an approaching full
        // collection; both thresholds are 50, inside the runtime's 1 to 99 range.
        GC.RegisterForFullGCNotification(50, 50);
        _gcMonitor = Task.Run(async () =>
        {
            while (cc.IsCancellationRequested == false)
            {
                // Blocks this thread until a full collection nears: Succeeded trims every pool
                // aggressively and then pauses 500 ms, Canceled ends the loop, and Timeout retries
                // at once.
                var gcStatus = GC.WaitForFullGCApproach();
                if (gcStatus == GCNotificationStatus.Succeeded)
                {
                    lock (_pools)
                    {
                        foreach (var p in _pools)
                        {
                            p.Trim(MemoryPressure.Aggressive);
                        }
                    }
                }
                else if (gcStatus == GCNotificationStatus.Canceled)
                {
                    break;
                }
                else if (gcStatus == GCNotificationStatus.Timeout)
                {
                    continue;
                }

                await Task.Delay(500).ConfigureAwait(false);
            }
        }, cc);
    }

    private static void StopMonitors()
    {
        _cancelMonitor.Cancel();
        _monitorTask.Wait();
        _gcMonitor.Wait();
    }

    /// <summary>
    /// The shown code has no way to remove a pool, so a registered pool stays referenced and
    /// trimmed for the life of the process.
    /// </summary>
    internal static void Register(IManagedPool p)
    {
        lock (_pools)
        {
            _pools.Add(p);
        }
    }
}
