/*
 * Reuses arrays of power-of-two lengths by keeping one spin-locked stack per length, from 32
 * elements up to the largest length allowed at construction. Rent maps a requested length to the
 * smallest fitting partition and either pops a stored array or allocates one. Return pushes arrays
 * of exactly that length back and counts returns. The constructor starts two background tasks: one
 * walks every bucket through a staged trim schedule every two seconds, and each return restarts
 * that schedule; the other trims all buckets when the runtime signals that a full collection is
 * near. Trim targets come from the memory the GC reports as available at construction.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Buffers;
using System.Threading.Tasks;
using System.Threading;
using System.Numerics;

using System.Runtime;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// An array pool implementation with a bias towards smaller arrays: it keeps arrays in
/// power-of-two partitions and trims them away in stages when they are not returned to.
///
/// Edge cases:
/// - when a full GC approaches, the pool trims every partition (full GCs are the heavy ones with big pauses)
/// </summary>
/// <typeparam name="T">The type of the objects that are in the resource pool.</typeparam>
internal class GcAwareArrayPool<T>
{
    /// <summary>The array of partitions that make up this pool.</summary>
    private readonly PoolBucket<T>[] _partitions;

    /// <summary>The <see cref="CancellationTokenSource"/> used to cancel the trim monitor thread.</summary>
    private CancellationTokenSource _trimCancellation;
    /// <summary>The task for the background thread monitoring utilization and trimming the arrays.</summary>
    private Task _backgroundTrimTask;
    /// <summary>The Gen2 GC callback used for monitoring memory pressure.</summary>
    private Task _gen2Task;

    /// <summary>
    /// Counts every Return call, whether or not the array was pooled.
    /// </summary>
    private int _rentedCount;

    /// <summary>
    /// Initializes a new instance of the <see cref="GcAwareArrayPool{T}"/> class.
    /// </summary>
    /// <param name="maxArrayLength">
    /// The maximum length of array instances that may be stored in the pool.
    /// The default value is 256 MiB elements.
    /// </param>
    internal GcAwareArrayPool(int maxArrayLength = 256 * 1024 * 1024)
    {
        _trimRate = TimeSpan.FromSeconds(2);
        _trimMilliseconds = 10000;

        // Read once here; each bucket sizes its fixed trim targets from this figure.
        ulong availableMemoryBytes = (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        ArgumentOutOfRangeException.ThrowIfNegative(maxArrayLength, nameof(maxArrayLength));
        // With the default 2^28 elements, Log2(2^28 - 1) is 27, so the index is 23. The increment
        // below then gives 24 partitions, and the last one holds arrays of exactly 2^28 elements.
        int index = SelectPartitionIndex(maxArrayLength);

        // We allocate pow2() amounts so that it's exact & have no edge weirdness from clamping the minimum or max values.
        index++;
        _partitions = new PoolBucket<T>[index];
        for (int i = 0; i < _partitions.Length; i++)
        {
            _partitions[i] = new PoolBucket<T>(1 << (i + 5), availableMemoryBytes /* totalAvailableMemoryBytes */);
        }

        CreateBackgroundTrimTask();
        CreateGen2GCCallback();
    }

    private TimeSpan _trimRate;

    /// <summary>
    /// Not a time: it is a threshold on _rentedCount that Return checks. Every pooled Rent pushes
    /// it to 10000 above the current count.
    /// </summary>
    private int _trimMilliseconds;

    /// <summary>Finalizes an instance of the <see cref="GcAwareArrayPool{T}"/> class.</summary>
    ~GcAwareArrayPool()
    {
        // Kill the trim thread when the pool is finalized.
        Stop();
    }
    /// <summary>Starts the background thread responsible for trimming excess arrays from the pool.</summary>
    private void CreateBackgroundTrimTask()
    {
        _trimCancellation = new CancellationTokenSource();
        var cancellationToken = _trimCancellation.Token;
        var weakPool = new WeakReference<GcAwareArrayPool<T>>(this);
        TimeSpan trimRate = _trimRate;

        _backgroundTrimTask = Task.Run(async () =>
        {
            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                await Task.Delay(trimRate);
                if (!TrimIfAlive(weakPool, false))
                {
                    break;
                }
            }
        });
    }
    /// <summary>Starts the GC callback responsible for trimming excess arrays from the pool.</summary>
    private void CreateGen2GCCallback()
    {
        _trimCancellation ??= new CancellationTokenSource();
        var cancellationToken = _trimCancellation.Token;
        var weakPool = new WeakReference<GcAwareArrayPool<T>>(this);
        // Both thresholds are 10 on the runtime's 1 to 99 scale, one for generation 2 and one for
        // the large object heap.
        try
        {
            GC.RegisterForFullGCNotification(10, 10);
        }
        catch (InvalidOperationException)
        {
            _gen2Task = Task.CompletedTask;
            return;
        }

        _gen2Task = Task.Run(async () =>
        {
            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                // The registration is process-wide and stays for other pools, so the wait times out
                // after half a second and the loop then sees a cancelled token.
                GCNotificationStatus notificationStatus = GC.WaitForFullGCApproach(500);
                if (notificationStatus == GCNotificationStatus.Succeeded)
                {
                    if (!TrimIfAlive(weakPool, true))
                    {
                        break;
                    }
                }
                else if (notificationStatus == GCNotificationStatus.Canceled)
                {
                    break;
                }
                else if (notificationStatus == GCNotificationStatus.Timeout)
                {
                    // Timeout goes straight back to waiting, while a trim or a Failed or
                    // NotApplicable status is followed by a one-second pause.
                    continue;
                }

                await Task.Delay(1000);
            }
        });
    }
    internal void Stop()
    {
        _trimCancellation.Cancel();
        // The loops end on the token; the tasks start without it, so a task that had not begun
        // yet still runs to its end and the waits below do not throw.
        _backgroundTrimTask.Wait();
        _gen2Task.Wait();
    }
    private static bool TrimIfAlive(WeakReference<GcAwareArrayPool<T>> weakPool, bool fullGCApproaching)
    {
        if (!weakPool.TryGetTarget(out GcAwareArrayPool<T> pool))
        {
            return false;
        }
        if (fullGCApproaching)
        {
            pool.Trim(Level.High);
        }
        else
        {
            pool.TrimHighTrafficPartitions();
        }
        return true;
    }
    /// <summary>
    /// With the default Low every bucket keeps at most its _quarterCount; High keeps at most
    /// _halfCount.
    /// </summary>
    internal void Trim(Level level = Level.Low)
    {
        PoolBucket<T>[] partitions = _partitions;
        for (int i = 0; i < partitions.Length; i++)
        {
            partitions[i].TrimTo(level);
        }
    }
    private void TrimHighTrafficPartitions()
    {
        DateTime now = DateTime.UtcNow;
        PoolBucket<T>[] partitions = _partitions;
        foreach (PoolBucket<T> partition in partitions)
        {
            partition.TrimExpired(now);
        }
    }
    /// <summary>
    /// Retrieves a buffer that is at least the requested length.
    /// </summary>
    /// <param name="minimumLength">The minimum length of the array needed.</param>
    /// <remarks>
    /// If the requested buffer is bigger than the biggest <see cref="GcAwareArrayPool{T}"/> partition, a new 
    /// array is allocated directly and this method is equivalent to <code>new byte[minimumLength];</code>.
    /// </remarks>
    /// <returns>
    /// An <see cref="T:T[]" /> that is at least <paramref name="minimumLength" /> in length.
    /// </returns>
    internal T[] Rent(int minimumLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(minimumLength, nameof(minimumLength));
        // Example: 100 gives Log2(99) = 6, so index 2 and a 128-element array; 129 gives Log2(128)
        // = 7, so index 3 and 256 elements.
        int partitionIndex = SelectPartitionIndex(minimumLength);
        // Lengths up to 32 give an index below 1, and lengths over the largest partition give an
        // index past the end. Both are allocated at their exact length, and Return does not pool
        // them.
        if (partitionIndex >= _partitions.Length || partitionIndex < 1)
        {
            return GC.AllocateUninitializedArray<T>(minimumLength); // if we don't have a good sized buffer pool, create the buffer as needed
        }
        
        // if there's a quiet period, we don't want any trimming yet, because moving into a new state generally means rebalancing partitions
        _trimMilliseconds = _rentedCount + 10000;
        // The array may be longer than requested. If it came off the stack, it still holds its
        // last user's contents.
        return _partitions[partitionIndex].Rent();
    }
    /// <summary>
    /// Returns to the pool an array that is no longer needed.
    /// </summary>
    /// <param name="array">A buffer to return to the pool that was previously obtained using <see cref="Rent(int)" />.</param>
    internal void Return(T[] array)
    {
        // A length that is not a power of two still maps to a partition, e.g. 100 maps to index 2,
        // but that 128-element bucket ignores it.
        int partitionIndex = SelectPartitionIndex(array.Length);
        if (partitionIndex < _partitions.Length && partitionIndex >= 1)
        {
            _partitions[partitionIndex].Return(array);
        }
        _rentedCount++;
        if (_rentedCount >= _trimMilliseconds)
        {
            // Cuts every bucket to at most _halfCount and schedules the next forced trim 10000
            // returns later.
            Trim(Level.High);
            _trimMilliseconds = _rentedCount + 10000;
        }
    }
    /// <summary>
    /// Selects the partition index for the buffer pool for a buffer of at least the given length.
    /// </summary>
    /// <remarks>
    /// The returned index is the base 2 log of (minimumLength - 1), less 4.
    /// </remarks>
    private int SelectPartitionIndex(int minimumLength)
    {
        // Subtracting 1 maps each power of two to its own partition: 64 gives Log2(63) = 5, index
        // 1. A length of 0 wraps to uint.MaxValue, giving index 27.
        return BitOperations.Log2((uint)(minimumLength - 1)) - 4;
    }

    /// <summary>A stack of arrays of one length, trimmed in stages while no array is returned to it.</summary>
    /// <typeparam name="TElement">The element type of the arrays.</typeparam>
    private class PoolBucket<TElement>
    {
        private readonly Stack<TElement[]> _arrays;
        private SpinLock _lock;
        private readonly int _arrayLength;
        private DateTime _nextTrimTime;
        private int _quarterCount;
        private int _halfCount;
        private TimeSpan[] _trimDelays;
        private int[] _trimTargets;
        private int _trimStage;

        public PoolBucket(int arrayLength, ulong totalAvailableMemoryBytes)
        {
            _arrays = new Stack<TElement[]>(16);
            _lock = new SpinLock(false);
            // Delays per stage: after the last return, arrays are cut to _halfCount about 2 s
            // later, to _quarterCount 30 s after that, and to none 600 s after that. Each step can
            // lag by up to one background pass.
            _trimDelays = new[]
            {
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(600),
                TimeSpan.FromDays(365)
            };
            _arrayLength = arrayLength;
            // The long cast keeps the byte size from overflowing int, since 2^28 eight-byte
            // elements make 2^31 bytes. Example: 16 GiB available and 1024 four-byte elements
            // (4096 bytes each) give 4,194,304 arrays, so _halfCount is 2,097,152 and
            // _quarterCount is 1,048,576.
            ulong arraysInMemory = totalAvailableMemoryBytes / (ulong)((long)arrayLength * Marshal.SizeOf<TElement>());
            _quarterCount = (int)(arraysInMemory / 4);
            _halfCount = (int)(arraysInMemory / 2);
            _trimTargets = new[] { _halfCount, _quarterCount, 0, 0 };
        }

        internal TElement[] Rent()
        {
            bool lockTaken = false;
            try
            {
                _lock.Enter(ref lockTaken);
                if (_arrays.Count > 0)
                {
                    return _arrays.Pop();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    _lock.Exit();
                }
            }
            // Allocated outside the lock when the stack is empty; the bucket tracks the array only
            // once it is returned.
            return GC.AllocateUninitializedArray<TElement>(_arrayLength);
        }

        internal void Return(TElement[] array)
        {
            // Dropping arrays of any other length keeps every stacked array exactly _arrayLength
            // long.
            if (array.Length != _arrayLength)
            {
                return;
            }
            bool lockTaken = false;
            try
            {
                _lock.Enter(ref lockTaken);
                _arrays.Push(array);
                // Each return restarts the schedule at stage 0, so a bucket that gets arrays back more
                // often than every two seconds is never trimmed by TrimExpired.
                _trimStage = 0;
                _nextTrimTime = DateTime.UtcNow + _trimDelays[0];
            }
            finally
            {
                if (lockTaken)
                {
                    _lock.Exit();
                }
            }
        }

        internal void TrimExpired(DateTime now)
        {
            if (_arrays.Count == 0)
            {
                return;
            }
            int keep;
            bool lockTaken = false;
            try
            {
                _lock.Enter(ref lockTaken);
                if (now <= _nextTrimTime)
                {
                    return;
                }
                keep = _trimTargets[_trimStage];
                _trimStage++;
                _nextTrimTime = now + _trimDelays[_trimStage];
            }
            finally
            {
                if (lockTaken)
                {
                    _lock.Exit();
                }
            }
            KeepAtMost(keep);
        }

        /// <summary>
        /// None empties the bucket, Low keeps at most _quarterCount, and High keeps at most
        /// _halfCount; other values change nothing.
        /// </summary>
        internal void TrimTo(Level level)
        {
            if (_arrays.Count == 0)
            {
                return;
            }
            switch (level)
            {
                case Level.None:
                    KeepAtMost(0);
                    return;
                case Level.Low:
                    KeepAtMost(_quarterCount);
                    return;
                case Level.High:
                    KeepAtMost(_halfCount);
                    return;
            }
        }

        private void KeepAtMost(int count)
        {
            bool lockTaken = false;
            try
            {
                _lock.Enter(ref lockTaken);
                // Example: 10 arrays kept to 4 pops 6, and kept to 20 pops none. Pops take the
                // most recently returned arrays first.
                int toRemove = Math.Max(_arrays.Count - count, 0);
                for (int i = 0; i < toRemove; i++)
                {
                    _arrays.Pop();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    _lock.Exit();
                }
            }
        }
    }
}
