/*
 * Pools arrays in size classes of 64·2^i elements. A request is rounded up to its class and served
 * from that bucket's stack, or allocated without zeroing when the stack is empty or the size falls
 * outside every class. Returned arrays are kept only when their length equals a class size. Two
 * background loops share one cancellation source: one runs every 15 seconds and steps idle buckets
 * down toward empty, and the other trims when the runtime signals an approaching full GC. Return
 * also trims after 64 returns with no pooled Rent between them.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine.Core;

namespace DalsaTec.Gaea.Engine;

internal class EcoArrayPool<T>
{
    private readonly Bucket<T>[] buckets;

    private CancellationTokenSource cts;
    private Task monitorTask;
    private Task GCmonitorTask;

    private const int trimIntervalN = 64;
    private int returnedN;

    /// <summary>
    /// The default maxN of 2^28 gives Log2 = 27 - 5 = 22, so there are 23 buckets from 64 up to
    /// 2^28 elements; the available memory read here fixes every bucket's keep counts once.
    /// </summary>
    internal EcoArrayPool(int maxN = 1024 * 1024 * 256)
    {
        var totalAvailableMemory = (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        ArgumentOutOfRangeException.ThrowIfNegative(maxN);
        var maxPowerOfTwo = Log2(maxN); // index of the last bucket
        buckets = new Bucket<T>[maxPowerOfTwo + 1];
        for (var i = 0; i <= maxPowerOfTwo; i++)
        {
            buckets[i] = new Bucket<T>(1 << (i + 6), totalAvailableMemory);
        }

        StartGenGarbageMonitor();
        StartGCMonitor();
    }

    private TimeSpan trimInterval = TimeSpan.FromSeconds(15);
    private int nextTrimN = trimIntervalN;

    // Finalizer to ensure background loop cleanup
    ~EcoArrayPool()
    {
        StopMonitor();
    }

    private void StartGenGarbageMonitor()
    {
        cts = new CancellationTokenSource();
        var token = cts.Token;

        monitorTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(trimInterval, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                IdleTrimBuckets();
            }
        }, token);
    }
    private void StartGCMonitor()
    {
        // Reuses the source made by StartGenGarbageMonitor, so one Cancel in StopMonitor stops
        // both loops; this holds only because the constructor starts the idle loop first.
        cts ??= new CancellationTokenSource();
        var token = cts.Token;

        // The GC monitor loop depends on this registration. The registration is process-wide, so
        // the loop waits with a timeout and exits once the token is cancelled.
        GC.RegisterForFullGCNotification(10, 10);

        GCmonitorTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var notificationStatus = GC.WaitForFullGCApproach(500);
                // Succeeded trims to the Yellow level, Timeout skips the pause and waits again,
                // Canceled ends the loop, and other statuses pause for 500 ms.
                switch (notificationStatus)
                {
                    case GCNotificationStatus.Succeeded:
                        {
                            TrimBuckets(ArrayPoolTrimLevel.Yellow);
                            break;
                        }
                    case GCNotificationStatus.Canceled:
                        {
                            return;
                        }
                    case GCNotificationStatus.Timeout:
                        {
                            continue;
                        }
                    default:
                        {
                        break;
                        }
                }

                await Task.Delay(500);
            }
        }, token);
    }
    internal void StopMonitor()
    {
        // The GC notification is process-wide and stays registered for other pools; the GC monitor
        // loop sees the cancelled token when its timed WaitForFullGCApproach returns.
        cts.Cancel();
        monitorTask.Wait();
        GCmonitorTask.Wait();
    }

    internal void TrimBuckets(ArrayPoolTrimLevel trimLevel = ArrayPoolTrimLevel.Green)
    {
        for (var i = 0; i < buckets.Length; i += 1)
        {
            buckets[i].Trim(trimLevel);
        }
    }

    private void IdleTrimBuckets()
    {
        var now = DateTime.UtcNow;
        for (var i = 0; i < buckets.Length; i += 1)
        {
            buckets[i].IdleTrim(now);
        }
    }

    internal T[] Rent(int a)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(a);
        // Example: Rent(100) gives Log2(99) - 5 = 1, which is bucket 1 of 128 elements, so callers
        // may get a longer array holding old contents. Sizes 1 to 32 give a negative index and 0
        // maps to index 26, past every bucket; both get an exact-size unpooled array.
        var n = Log2(a);
        if (n >= buckets.Length || n < 0) return GC.AllocateUninitializedArray<T>(a);
        // A pooled Rent pushes the return-count trim 64 returns further away.
        nextTrimN = returnedN + trimIntervalN;
        return buckets[n].Rent();
    }

    internal void Return(T[] a)
    {
        // A length that is not a class size, such as 100 landing in bucket 1 of 128, is dropped by
        // Bucket.Return but still counted below.
        var n = Log2(a.Length);
        if (n < buckets.Length)
        {
            if (n >= 0)
            {
                buckets[n].Return(a);
            }
        }

        returnedN += 1;
        if (returnedN >= nextTrimN)
        {
            TrimBuckets( ArrayPoolTrimLevel.Yellow );
            nextTrimN = returnedN + trimIntervalN;
        }
    }

    private void Update()
    {
    }

    private int Log2(int a)
    {
        // Picks the smallest class 64·2^i that is not below a: 64 gives 0 and 65 gives 1.
        return BitOperations.Log2((uint)(a - 1)) - 5;
    }

    private class Bucket<T1>
    {
        private readonly Stack<T1[]> stack;
        /// <summary>
        /// SpinLock is a mutable struct, so this field must not be readonly; a readonly field would
        /// lock a copy.
        /// </summary>
        private SpinLock spinLock;
        private readonly int size;
        private DateTime nextTrimTime;

        private readonly TimeSpan[] trimIntervals;
        private readonly int[] Ns;
        private int trimTimeIndex;
        private int trimIntervalN;
        private int greenN;
        private int yellowN;


        public Bucket(int size, ulong totalAvailableMemory)
        {
            stack = new Stack<T1[]>(16);
            spinLock = new SpinLock(false);
            trimIntervals = [TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(30), TimeSpan.FromDays(1)];
            this.size = size;
            trimIntervalN = 256;
            // Keep counts are the number of arrays that fill one fifth (greenN) or one half
            // (yellowN) of available memory. Example: with 16 GiB and float buckets, the
            // 2^28-element bucket (1 GiB per array) keeps 3 at Green and 8 at Yellow.
            greenN = (int)(totalAvailableMemory / (ulong)((long)size * Marshal.SizeOf<T1>()) / (ulong)5);
            yellowN = (int)(totalAvailableMemory / (ulong)((long)size * Marshal.SizeOf<T1>()) / (ulong)2);
            // These are the idle schedule's keep counts per step, paired with trimIntervals:
            // yellowN first, then greenN, then none.
            Ns = [yellowN, greenN, 0, 0];
        }

        internal T1[] Rent()
        {
            var lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                if (stack.Count > 0)
                {
                    return stack.Pop();
                }
            }
            finally
            {
                if (lockTaken)
                    spinLock.Exit();
            }

            return GC.AllocateUninitializedArray<T1>(size);
        }

        internal void Return(T1[] a)
        {
            if (a.Length != size)
            {
                return;
            }

            var lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                stack.Push(a);
            }
            finally
            {
                if (lockTaken)
                    spinLock.Exit();
            }

            // Each Return restarts the idle schedule, so idle trimming shrinks a bucket only after
            // 15 seconds without returns.
            trimTimeIndex = 0;
            nextTrimTime = DateTime.UtcNow + trimIntervals[0];
        }

        internal void IdleTrim(DateTime now)
        {
            if (stack.Count == 0)
            {
                return;
            }

            // Idle passes come every 15 seconds, so after the last Return the stack is cut to
            // yellowN about 15 to 30 seconds later, to greenN at least 60 seconds after that, and
            // emptied at least 30 seconds after that; from then on the empty stack returns early.
            if (now > nextTrimTime)
            {
                Trim(Ns[trimTimeIndex]);
                trimTimeIndex += 1;
                nextTrimTime = now + trimIntervals[trimTimeIndex];
            }
        }

        internal void Trim(ArrayPoolTrimLevel trimLevel)
        {
            if (stack.Count == 0)
            {
                return;
            }

            switch (trimLevel)
            {
                case ArrayPoolTrimLevel.Full:
                    Trim(0);
                    break;
                case ArrayPoolTrimLevel.Green:
                    Trim(greenN);
                    break;
                case ArrayPoolTrimLevel.Yellow:
                    Trim(yellowN);
                    break;
            }
        }

        private void Trim(int n)
        {
            var lockTaken = false;
            try
            {
                spinLock.Enter(ref lockTaken);
                var count = Math.Max(stack.Count - n, 0);
                for (var i = 0; i < count; i += 1)
                {
                    stack.Pop();
                }
            }
            finally
            {
                if (lockTaken)
                    spinLock.Exit();
            }
        }
    }
}
