/*
 * Pools large arrays of T in power-of-two size classes so that large allocations can reuse earlier
 * arrays. Rent maps a length to a bucket through Idx_ceiling, then pops a cached array or
 * allocates one. Return pushes an array back only into the bucket of exactly its length. Two
 * background tasks share one cancellation source: one runs expiry trims every two seconds, and the
 * other hard-trims every bucket when a full GC approaches.
 */
using System.Numerics;
using System.Runtime.InteropServices;

internal class ArrayCache<T>
{
    private readonly ArrayBucket[] pools;
    private CancellationTokenSource? _cts;
    private Task _backgroundTask;
    private Task _gcTask;
    private const int _elementRequestSize = 64;
    private int _elementCount;
    internal ArrayCache(int ceiling = 1024 * 1024 * 256)
    {
        // The GC's available-memory figure goes to every bucket, which derives from it how many
        // arrays it keeps when trimmed.
        var totalMem = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        ArgumentOutOfRangeException.ThrowIfNegative(ceiling, nameof(ceiling));
        //Idx_ceiling + 1 is the total number of pools
        var arrayCount = Idx_ceiling(ceiling) + 1;
        pools = new ArrayBucket[arrayCount];
        for (var i = 0; i < arrayCount; i++)
            pools[i] = new ArrayBucket(1 << (i + 21), (ulong)totalMem);
        // The stale-removal task creates the cancellation source first, and StartGcTask reuses it,
        // so one Cancel in StopTasks stops both loops.
        StartBackgroundTask();
        StartGcTask();
    }

    private TimeSpan _timerShort = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Threshold for _elementCount: Return checks against it, and Rent and forced trims move it 64
    /// returns past the current count.
    /// </summary>
    private int _elementRequests = _elementRequestSize;

    ~ArrayCache()
    {
        StopTasks();
    }

    private void StartBackgroundTask()
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _backgroundTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // The delay takes no token, so after cancellation this loop ends only once the
                // current two-second wait finishes.
                await Task.Delay(_timerShort);
                ExecuteStaleArrayRemoval();
            }
        }, token);
    }
    private void StartGcTask()
    {
        _cts ??= new CancellationTokenSource();
        var token = _cts.Token;
        // Both thresholds are 10, so the approach notification fires early. The registration is
        // process-wide, so the wait times out every 500 ms and the loop exits once the token is
        // cancelled.
        GC.RegisterForFullGCNotification(10, 10);
        _gcTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var result = GC.WaitForFullGCApproach(500);
                switch (result)
                {
                    case GCNotificationStatus.Succeeded:
                        Trim(MemoryPressure.TrimHard);
                        break;
                    case GCNotificationStatus.Canceled:
                        return;
                    case GCNotificationStatus.Timeout:
                        continue;
                }
                // A successful trim, or any status other than Canceled and Timeout such as
                // NotApplicable, pauses the loop for seven seconds.
                await Task.Delay(1000 * 7);
            }
        }, token);
    }

    internal void StopTasks()
    {
        _cts!.Cancel();
        _backgroundTask.Wait();
        _gcTask.Wait();
    }

    internal void Trim(MemoryPressure state = MemoryPressure.TrimSoft)
    {
        for (var i = 0; i < pools.Length; i++)
        {
            pools[i].Trim(state);
        }
    }

    private void ExecuteStaleArrayRemoval()
    {
        var currentTime = DateTime.UtcNow;
        for (var i = 0; i < pools.Length; i++)
        {
            pools[i].TrimExpired(currentTime);
        }
    }

    /// <summary>
    /// Example: Rent(3,000,000) gives Log2(2,999,999) = 21 and index 1, so it returns a
    /// 4,194,304-element array, longer than asked for. Lengths up to 2^20, and lengths past the
    /// last bucket, get a fresh array of the exact size.
    /// </summary>
    internal T[] Rent(int size)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(size, nameof(size));
        var index = Idx_ceiling(size);
        if (index >= pools.Length || index < 0)
            return GC.AllocateUninitializedArray<T>(size);
        _elementRequests = _elementCount + _elementRequestSize;
        return pools[index].Rent();
    }

    internal void Return(T[] val)
    {
        // An array outside the pooled range is dropped, and an in-range array of the wrong length
        // is dropped by the bucket; either way the count still rises.
        var index = Idx_ceiling(val.Length);
        if (index < pools.Length)
            if (index >= 0)
                pools[index].Return(val);
        _elementCount++;
        if (_elementCount < _elementRequests)
            return;
        // This runs after 64 returns with no pooled Rent between them: every bucket drops to its
        // hard-trim count and the window restarts.
        Trim(MemoryPressure.TrimHard);
        _elementRequests = _elementCount + _elementRequestSize;
    }

    //ceiling Log2
    private int Idx_ceiling(int size)
    {
        // Log2 of size - 1 rounds up to a power of two, and subtracting 20 puts length 2^21 at
        // index 0. For example, 2,097,152 gives 0, while 2,097,153 gives 21 - 20 = 1.
        return BitOperations.Log2((uint)(size - 1)) - 20;
    }

    private class ArrayBucket(int size, ulong ram)
    {
        private readonly Stack<T[]> _stack = new();

        private SpinLock _spinLock = new(false);
        private readonly int _stackPoolSize = size;
        private DateTime expiryTime;

        /// <summary>
        /// These are counts of arrays whose combined bytes make a twentieth and a half of ram.
        /// Example: 16 GiB, 2^21-element arrays and a 4-byte T give 2^34 / 2^21 / 4 = 2048, so the
        /// counts are 102 and 1024.
        /// </summary>
        private readonly int _elementLongCount = (int)(ram / (ulong)size / (ulong)Marshal.SizeOf<T>() / 20);
        private readonly int _elementHugeCount = (int)(ram / (ulong)size / (ulong)Marshal.SizeOf<T>() / 2);

        /// <summary>
        /// Wait before each next expiry, indexed by _scale: 2 s after a return, then 30 s, 60 s and
        /// 999 days.
        /// </summary>
        private readonly TimeSpan[] timers =
        [
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60), TimeSpan.FromDays(999)
        ];

        /// <summary>
        /// Indexed by _scale: first expiry keeps the /2 count, and every later expiry keeps the /20
        /// count.
        /// </summary>
        private readonly int[] sizes =
            [((int)(ram / (ulong)size / (ulong)Marshal.SizeOf<T>() / 2)), ((int)(ram / (ulong)size / (ulong)Marshal.SizeOf<T>() / 20))];

        private int _scale = 0;

        internal T[] Rent()
        {
            var lockTaken = false;
            try
            {
                _spinLock.Enter(ref lockTaken);
                if (_stack.Count > 0)
                {
                    return _stack.Pop();
                }
            }
            finally
            {
                if (lockTaken) _spinLock.Exit();
            }

            // An empty stack means a new array of the full bucket length, allocated outside the
            // lock with uninitialized contents.
            return GC.AllocateUninitializedArray<T>(_stackPoolSize);
        }
        internal void Return(T[] val)
        {
            if (val.Length != _stackPoolSize)
                return;

            var lockTaken = false;
            try
            {
                _spinLock.Enter(ref lockTaken);
                _stack.Push(val);
            }
            finally
            {
                if (lockTaken) _spinLock.Exit();
            }

            _scale = 0;
            expiryTime = DateTime.UtcNow + timers[_scale];
        }
        internal void TrimExpired(DateTime currentTime)
        {
            if (_stack.Count == 0) return;
            if (currentTime > expiryTime)
            {
                // After a last return, about 2 s later the stack drops to the half-of-memory
                // count, 30 s after that to the twentieth count, and 60 s later to that count
                // again.
                TrimArray(sizes[Math.Min(_scale, sizes.Length - 1)]);
                _scale++;
                expiryTime = currentTime + timers[_scale];
            }
        }

        internal void Trim(MemoryPressure state)
        {
            if (_stack.Count == 0) return;
            switch (state)
            {
                // TrimIdle empties the stack, TrimSoft keeps the smaller twentieth count, and
                // TrimHard keeps the larger half count.
                case MemoryPressure.TrimIdle:
                    TrimArray(0);
                    break;
                case MemoryPressure.TrimSoft:
                    TrimArray(_elementLongCount);
                    break;
                case MemoryPressure.TrimHard:
                    TrimArray(_elementHugeCount);
                    break;
                default:
                    return;
            }
        }

        private void TrimArray(int size)
        {
            var lockTaken = false;
            try
            {
                _spinLock.Enter(ref lockTaken);
                // Pops until at most size arrays remain; the count clamps at 0, so a smaller stack
                // is left unchanged.
                for (int i = 0, count = Math.Max(_stack.Count - size, 0); i < count; i++)
                {
                    _stack.Pop();
                }
            }
            finally
            {
                if (lockTaken) _spinLock.Exit();
            }
        }
    }
}
