/*
 * Pools arrays in power-of-two size tiers with one bucket per tier, and reports rented, pooled and
 * trimmed-but-reachable bytes to PoolManager through IManagedPool. Rent rounds a request up to its
 * tier and Return files the array back by its length. Requests outside the tiers are allocated
 * directly and tracked only as a byte count. Trimming moves surplus arrays from a bucket's stack
 * into weak references, so the collector may free them while Rent can still reuse any that
 * survive.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;

internal class TieredArrayPool<T> : IManagedPool
{
    private readonly PoolBucket<T>[] _stacks;
    private int _returnCount;
    private ulong _oversized;
    private int _trimInterval;
    /// <summary>
    /// The _returnCount value at which Return trims aggressively; each tiered Rent moves it 32
    /// returns ahead.
    /// </summary>
    private int _nextTrim;

    internal TieredArrayPool(int maxArraySize = 1024 * 1024 * 256, double scaleMultiplier = 1)
    {
        _trimInterval = 32;
        _nextTrim = _trimInterval;

        var memInfo = GC.GetGCMemoryInfo();
        var installedMemory = (ulong)memInfo.TotalAvailableMemoryBytes;

        ArgumentOutOfRangeException.ThrowIfNegative(maxArraySize);

        // With maxArraySize 20480, SizeClass gives 14 - 9 = 5, so six buckets of 1024 up to 32768
        // elements are made; the top tier can exceed maxArraySize.
        var numBuckets = SizeClass(maxArraySize) + 1;
        _stacks = new PoolBucket<T>[numBuckets];

        for (var bucket = 0; bucket < numBuckets; bucket++)
        {
            _stacks[bucket] = new PoolBucket<T>(1 << (bucket + 10), installedMemory, scaleMultiplier);
        }
    }

    public ulong RentedBytes
    {
        get
        {
            // Direct allocations outside the tiers are counted here only, not in PooledBytes.
            var bytes = _oversized;
            var s = _stacks;
            for (var bucket = 0; bucket < s.Length; bucket++)
            {
                var stack = s[bucket];
                bytes += stack.RentedBytes2;
            }

            return bytes;
        }
    }

    public ulong PooledBytes
    {
        get
        {
            ulong bytes = 0;
            var s = _stacks;
            for (var bucket = 0; bucket < s.Length; bucket++)
            {
                var stack = s[bucket];
                bytes += stack.PooledBytes2;
            }

            return bytes;
        }
    }

    public ulong DeadBytes
    {
        get
        {
            ulong bytes = 0;
            var s = _stacks;
            for (var bucket = 0; bucket < s.Length; bucket++)
            {
                var stack = s[bucket];
                bytes += stack.DeadBytes2;
            }

            return bytes;
        }
    }

    void IManagedPool.Trim(MemoryPressure style)
    {
        Trim(style);
    }

    internal void Trim(MemoryPressure style = MemoryPressure.Normal)
    {
        var s = _stacks;
        for (var bucket = 0; bucket < s.Length; bucket++)
        {
            s[bucket].Trim(style);
        }
    }

    void IManagedPool.TrimTime()
    {
        TrimTime();
    }

    private void TrimTime()
    {
        var now = DateTime.UtcNow;
        var s = _stacks;
        for (var bucket = 0; bucket < s.Length; bucket++)
        {
            s[bucket].TrimExpired(now);
        }
    }

    internal T[] Rent(int minimumLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(minimumLength);

        var bucketIndex = SizeClass(minimumLength);

        if (bucketIndex >= _stacks.Length || bucketIndex < 0)
        {
            // Lengths of 512 or fewer, zero included, and lengths above the top tier fall outside
            // the buckets; they are allocated fresh and only add to _oversized.
            _oversized += ((ulong)minimumLength * (ulong)Unsafe.SizeOf<T>());
            return GC.AllocateUninitializedArray<T>(minimumLength);
        }
        // Example: with _returnCount at 100 this sets _nextTrim to 132, so the aggressive trim in
        // Return fires only after 32 returns with no tiered rent between them.
        _nextTrim = _returnCount + _trimInterval;
        return _stacks[bucketIndex].Rent();
    }

    internal void Return(T[] array)
    {
        // A length that is not a tier's exact power of two, such as 1500, maps to bucket 1 of 2048
        // elements, whose Return drops it; it still counts toward the trim threshold.
        var bucketIndex = SizeClass(array.Length);

        if (bucketIndex < _stacks.Length && bucketIndex >= 0)
        {
            _stacks[bucketIndex].Return(array);
        }
        else
        {
            _oversized -= ((ulong)array.Length * (ulong)Unsafe.SizeOf<T>());
        }

        _returnCount++;

        if (_returnCount >= _nextTrim)
        {
            Trim(MemoryPressure.Aggressive);
            _nextTrim = _returnCount + _trimInterval;
        }
    }

    private int SizeClass(int requestSize)
    {
        // For n above 1 this is ceil(log2(n)) - 10: 1024 gives 0, 1025 gives 1 and 20480 gives 5.
        return BitOperations.Log2((uint)(requestSize - 1)) - 9;
    }

    /// <summary>
    /// Stores a stack of rented arrays for a given bucket index.
    /// </summary>
    private class PoolBucket<TPool>
    {
        private readonly Stack<TPool[]> _stack = new Stack<TPool[]>(28);
        /// <summary>
        /// Weak references to trimmed arrays; these no longer count as pooled, and Rent may take
        /// one back if the collector has not freed it.
        /// </summary>
        private Stack<WeakReference<TPool[]>> _residual = new Stack<WeakReference<TPool[]>>(28);
        private SpinLock _residualLock = new SpinLock(false);

        private readonly int _arrayLength;

        private DateTime _trimTime;
        private readonly TimeSpan[] _bucketTrimTimes = new[]
        {
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(60),
            TimeSpan.FromDays(1)
        };

        private int _aggressiveTrimOffset;
        private int _normalTrimOffset;
        private readonly int[] _trimTimes;

        private int _trimLevel;
        private ulong _rentedBytes;
        private ulong _pooledBytes;
        internal ulong RentedBytes2 => _rentedBytes;

        internal ulong PooledBytes2 => _pooledBytes;

        internal ulong DeadBytes2
        {
            get
            {
                ulong dead = 0;
                // Counts only trimmed arrays the collector has not yet freed; dead weak references
                // add nothing.
                foreach (var w in _residual)
                {
                    if (w.TryGetTarget(out var array))
                    {
                        dead += (ulong)array.Length * (ulong)Unsafe.SizeOf<TPool>();
                    }
                }

                return dead;
            }
        }

        public PoolBucket(int arrayLength, ulong memory, double mulitplier = 1.0)
        {
            _arrayLength = arrayLength;
            var memSize = (ulong)Unsafe.SizeOf<TPool>() * (ulong)arrayLength;
            // Example: with 16 GiB available and 4-byte float elements in the 1024-element bucket,
            // memSize is 4096, min(8 MiB, 64 MiB) / 4096 = 2048, and the 1.5 multiplier gives 3072
            // arrays kept on a normal trim.
            _normalTrimOffset = (int)(Math.Min(memory / 2048, 64UL * 1024 * 1024) / memSize * mulitplier);

            // Same example: 8 percent of 16 GiB is more than 512 MiB, so 536870912 / 4096 =
            // 131072, and times 1.5 gives 196608 arrays kept on an aggressive trim.
            _aggressiveTrimOffset = (int)(Math.Min(memory * 4 / 50, 512UL * 1024 * 1024) / memSize * mulitplier);
            _trimTimes = [_aggressiveTrimOffset, _normalTrimOffset, 0, 0];
        }

        internal TPool[] Rent()
        {
            bool gotLock = false;
            try
            {
                _residualLock.Enter(ref gotLock);
                // Rented bytes rise on every path, a fresh allocation included, but pooled bytes
                // fall only when the stack supplies the array, since trimmed arrays were already
                // taken out of the pooled count.
                _rentedBytes += (ulong)_arrayLength * (ulong)Unsafe.SizeOf<TPool>();
                if (_stack.Count > 0)
                {
                    _pooledBytes -= (ulong)_arrayLength * (ulong)Unsafe.SizeOf<TPool>();
                    return _stack.Pop();
                }
                // Only the top weak reference is tried; if its array was collected the entry is
                // discarded and a new array is allocated. Reused arrays keep their old contents.
                if (_residual.Count > 0 && _residual.Pop().TryGetTarget(out var grab))
                {
                    return grab;
                }
            }
            finally
            {
                if (gotLock)
                {
                    _residualLock.Exit();
                }
            }

            return GC.AllocateUninitializedArray<TPool>(_arrayLength);
        }

        internal void Return(TPool[] buffer)
        {
            // Arrays of another length are dropped without touching the counters.
            if (buffer.Length != _arrayLength) return;

            bool gotLock = false;
            try
            {
                _residualLock.Enter(ref gotLock);
                _stack.Push(buffer);
                _rentedBytes -= (ulong)_arrayLength * (ulong)Unsafe.SizeOf<TPool>();
                _pooledBytes += (ulong)_arrayLength * (ulong)Unsafe.SizeOf<TPool>();
            }
            finally
            {
                if (gotLock)
                {
                    _residualLock.Exit();
                }
            }

            // Any return restarts the timed schedule, with the next TrimExpired trim one second
            // away at level 0.
            _trimLevel = 0;
            _trimTime = DateTime.UtcNow + _bucketTrimTimes[0];
        }

        internal void TrimExpired(DateTime now)
        {
            if (_stack.Count == 0) return;

            if (now <= _trimTime) return;
            // After a return at time t, trims come at about t+1s keeping _aggressiveTrimOffset,
            // t+31s keeping _normalTrimOffset and t+91s keeping none, each checked on
            // PoolManager's one-second tick.
            Trim(_trimTimes[_trimLevel]);
            _trimLevel++;
            _trimTime = now + _bucketTrimTimes[_trimLevel];
        }

        internal void Trim(MemoryPressure style)
        {
            if (_stack.Count == 0) return;
            switch (style)
            {
                // None keeps no arrays, moving the whole stack to weak references.
                case MemoryPressure.None:
                    Trim(0);
                    break;
                case MemoryPressure.Normal:
                    Trim(_normalTrimOffset);
                    break;
                case MemoryPressure.Aggressive:
                    Trim(_aggressiveTrimOffset);
                    break;
            }
        }

        private void Trim(int trimCount)
        {
            bool gotLock = false;
            try
            {
                _residualLock.Enter(ref gotLock);

                // trimCount becomes the surplus: 10 stacked arrays with 3 to keep gives 7 moved
                // out, while keeping 3 of 2 gives 0 and changes nothing.
                trimCount = Math.Max(_stack.Count - trimCount, 0);
                if (trimCount > 0)
                {
                    _pooledBytes -= (ulong)trimCount * (ulong)_arrayLength * (ulong)Unsafe.SizeOf<TPool>();
                    // Only the newest weak reference is checked; if it is dead, the whole residual
                    // stack is cleared, entries still alive included.
                    if (_residual.Count > 0 && _residual.Peek().TryGetTarget(out var dead) == false)
                    {
                        // Clear any dead references, no point in holding onto thousnads of these
                        _residual.Clear();
                    }

                    for (var i = 0; i < trimCount; i++)
                    {
                        var item = _stack.Pop();
                        _residual.Push(new WeakReference<TPool[]>(item));
                    }
                }
            }
            finally
            {
                if (gotLock)
                {
                    _residualLock.Exit();
                }
            }
        }
    }
}
