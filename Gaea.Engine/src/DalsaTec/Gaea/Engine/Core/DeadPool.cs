using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DalsaTec.Gaea.Engine.Core;

/// <summary>Creates arrays that dead-pool discarded arrays.</summary>
///
/// <remarks>Dead-pooling differs from normal pooling by keeping a <see cref="WeakReference" /> to the arrays so as
/// to stay usable if the memory has to be released.</remarks>
internal class DeadPool<T> : IDeadPool {
	// The power of 2 of the first bucket.
	const int firstBucket = 7;

	readonly Bucket[] buckets;
	readonly int trimIntervalN;
	int nextTrimN, returnedN;

	// Memory in bytes we're tracking.
	ulong rentedNonBucketedBytes;
	/// <summary>
	/// Arrays too large for any bucket are counted in rentedNonBucketedBytes, which goes into
	/// RentedBytes only.
	/// </summary>
	public ulong RentedBytes => rentedNonBucketedBytes + buckets.Aggregate(0ul, (b, _) => b + _.RentedBytes);
	public ulong PooledBytes => buckets.Aggregate(0ul, (b, _) => b + _.PooledBytesProperty);
	public ulong DeadBytes => buckets.Aggregate(0ul, (b, _) => b + _.DeadBytes);

	/// <summary>Creates a <b>pool</b> with the specified number of buckets.</summary>
	/// <param name="poolCapacity">The largest array length to pool.</param>
	/// <param name="ratiableCount">Scales the number of arrays kept when trimming.</param>
	internal DeadPool(int poolCapacity = 268_435_456, double ratiableCount = 1) {
		// Every 256 returns the pool trims at the Green level, unless a rent reset the countdown.
		trimIntervalN = nextTrimN = 256;
		var totalMemoryBytes = (ulong) GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

		ArgumentOutOfRangeException.ThrowIfNegative(poolCapacity);

		// The number of buckets needed to cover the capacity.
		var bucketCount = BucketIndex(poolCapacity) + 1;
		buckets = new Bucket[bucketCount];

		for (var b = 0; b < bucketCount; b++) {
			// Bucket b holds arrays of length 2^(b+7): bucket 0 holds 128 elements, bucket 1 holds
			// 256, and so on.
			buckets[b] = new(1 << b + firstBucket, totalMemoryBytes, ratiableCount);
		}
	}

	~DeadPool() {
	}

	/// <summary>Trim memory used by the pool.</summary>
	void IDeadPool.Trim(ArrayPoolTrimLevel level) => Trim(level);

	/// <summary>Trim memory used by the pool.</summary>
	internal void Trim(ArrayPoolTrimLevel level = ArrayPoolTrimLevel.Green) {
		for (var b = 0; b < buckets.Length; b++) {
			buckets[b].Trim(level);
		}
	}

	/// <summary>Passes time allowing for pooling buckets to be trimmed if the time is up.</summary>
	void IDeadPool.TrimTime() => TrimTime();

	/// <summary>Passes time allowing for pooling buckets to be trimmed if the time is up.</summary>
	void TrimTime() {
		var utcNow = DateTime.UtcNow;

		for (var b = 0; b < buckets.Length; b++) {
			buckets[b].TrimTime(utcNow);
		}
	}

	/// <summary>Rents an array from the pool.</summary>
	/// <param name="lengthN">The minimum number of elements the array must have.</param>
	internal T[] Rent(int lengthN) {
		ArgumentOutOfRangeException.ThrowIfNegative(lengthN);

		var table = BucketIndex(lengthN);
		// Lengths above the largest bucket are allocated directly and never pooled.
		if (table >= buckets.Length || table < 0) {
			rentedNonBucketedBytes += (ulong) (lengthN * Unsafe.SizeOf<T>());

			return GC.AllocateUninitializedArray<T>(lengthN);
		}

		// We wait a while before allowing returned arrays to be trimmed.
		nextTrimN = returnedN + trimIntervalN;

		// The bucket hands back an array of the bucket size, which can be longer than lengthN; for
		// example a request for 200 gets 256.
		return buckets[table].Rent();
	}

	/// <summary>Returns the array to the pool.</summary>
	/// <param name="arr"></param>
	internal void Return(T[] arr) {
		var table = BucketIndex(arr.Length);

		// Only arrays whose length maps to a bucket are handed on; the bucket itself drops any
		// length other than its exact size.
		if (table < buckets.Length && table >= 0) {
			buckets[table].Return(arr);
		}
		else {
			rentedNonBucketedBytes -= (ulong) (arr.Length * Unsafe.SizeOf<T>());
		}

		if (++returnedN >= nextTrimN) {
			Trim();
			nextTrimN = returnedN + trimIntervalN;
		}
	}

	/// <summary>Gets the index of the bucket that holds arrays of the given length.</summary>
	int BucketIndex(int lengthN) => BitOperations.Log2((uint) (lengthN - 1)) - (firstBucket - 1);

	/// <summary>A list of bucket of dead-pool pools, each bucket handling arrays of powers of two times the length.</summary>
	class Bucket {
		// Active arrays.
		readonly Stack<T[]> stack;

		// Dead arrays.
		Stack<WeakReference<T[]>> deadStack;

		// Since rent/return is in a hot path, this is quite faster at higher contention.
		SpinLock spinLock;

		readonly TimeSpan[] trimIntervals;

		/// <summary>The length of the arrays in this bucket.</summary>
		readonly int size;

		// When the next timed trim is due.
		DateTime nextTrimTime;

		/// <summary>The number of arrays to keep at the green and yellow trim levels.</summary>
		int greenN, yellowN;

		// The number of arrays to keep at each timed trim step.
		int[] Ns;

		// Used to determine the trim interval index.
		int trimTimeIndex;
		ulong rentedBytes, pooledBytes;

		internal ulong RentedBytes => rentedBytes;

		internal ulong PooledBytesProperty => pooledBytes;

		internal ulong DeadBytes {
			get {
				var deadBytes = 0ul;

				foreach (var weakReference in deadStack) {
					if (!weakReference.TryGetTarget(out var value)) continue;
					deadBytes += (ulong) (value.Length * Unsafe.SizeOf<T>());
				}

				return deadBytes;
			}
		}

		public Bucket(int sizeX, ulong totalMemoryBytes, double ratiableCount = 1) {
			stack = new(512);
			deadStack = new(512);
			spinLock = new(false);

			// prime is the total available memory divided by 12 KiB, capped at int.MaxValue.
			var prime = (int) Math.Min(totalMemoryBytes / 1024 / 12, int.MaxValue);

			trimIntervals = [
				TimeSpan.FromSeconds(11),
				TimeSpan.FromSeconds(36),
				TimeSpan.FromSeconds(3),
				TimeSpan.FromDays(4)
			];

			size = sizeX;
			// greenN and yellowN are the byte budgets divided by the size of one array in bytes,
			// giving an array count that is then scaled by ratiableCount.
			greenN = (int) Math.Min(totalMemoryBytes / (1024 * 1024) * (ulong) prime, int.MaxValue) / (sizeX * Unsafe.SizeOf<T>()) * (int) ratiableCount;
			yellowN = (int) Math.Min((ulong) prime * 2 / 3, int.MaxValue) / (sizeX * Unsafe.SizeOf<T>()) * (int) ratiableCount;
			// The timed trims keep yellowN arrays, then greenN, then none from the third step on.
			Ns = [yellowN, greenN, 0, 0];
		}

		/// <summary>Creates a rental array.</summary>
		internal T[] Rent() {
			var lockTaken = false;
			try {
				spinLock.Enter(ref lockTaken);
				// The rented count is raised under the lock and whatever the array's source,
				// including a fresh allocation.
				rentedBytes += (ulong) (size * Unsafe.SizeOf<T>());

				if (stack.Count > 0) {
					pooledBytes -= (ulong) (size * Unsafe.SizeOf<T>());

					return stack.Pop();
				}

				// A dead array is reused only if the collector has not reclaimed it yet; a
				// collected reference is just discarded.
				if (deadStack.Count > 0 && deadStack.Pop().TryGetTarget(out var resurrected)) {
					return resurrected;
				}
			}
			finally {
				if (lockTaken) {
					spinLock.Exit();
				}
			}

			return GC.AllocateUninitializedArray<T>(size);
		}

		/// <summary>Returns the array to the bucket.</summary>
		/// <param name="arr"></param>
		internal void Return(T[] arr) {
			// Arrays of another length are dropped without updating any counter.
			if (arr.Length != size) {
				return;
			}

			var lockTaken = false;

			try {
				spinLock.Enter(ref lockTaken);

				stack.Push(arr);
				rentedBytes -= (ulong) (size * Unsafe.SizeOf<T>());
				pooledBytes += (ulong) (size * Unsafe.SizeOf<T>());
			}
			finally {
				if (lockTaken) {
					spinLock.Exit();
				}
			}

			// Any return restarts the timed trim sequence from its first interval.
			trimTimeIndex = 0;
			nextTrimTime = DateTime.UtcNow + trimIntervals[0];
		}

		/// <summary>Passes time allowing for pooling buckets to be trimmed if the time is up.</summary>
		/// <param name="now"></param>
		internal void TrimTime(DateTime now) {
			// Timed trims only run while live arrays are pooled.
			if (stack.Count == 0) {
				return;
			}

			if (now <= nextTrimTime) {
				return;
			}

			Trim(Ns[trimTimeIndex]);

			// The index stops at the last step, so later timed trims keep nothing and repeat at
			// the last interval.
			if (trimTimeIndex < Ns.Length - 1) {
				trimTimeIndex += 1;
			}

			nextTrimTime = now + trimIntervals[trimTimeIndex];
		}

		/// <summary>Trim memory used by the pool.</summary>
		internal void Trim(ArrayPoolTrimLevel level) {
			if (stack.Count == 0) {
				return;
			}

			switch (level) {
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

		void Trim(int N) {
			var lockTaken = false;

			try {
				spinLock.Enter(ref lockTaken);
				// to is the number of live arrays above the keep count N; these move to the dead
				// stack as weak references.
				var to = Math.Max(stack.Count - N, 0);

				if (to > 0) {
					pooledBytes -= (ulong) (to * size * Unsafe.SizeOf<T>());

					// Get rid of previous dead once the latest of them was collected.
					if (deadStack.Count > 0 && !deadStack.Peek().TryGetTarget(out var _)) {
						deadStack.Clear();
					}

					for (var _ = 0; _ < to; _++) {
						deadStack.Push(new(stack.Pop()));
					}
				}
			}
			finally {
				if (lockTaken) {
					spinLock.Exit();
				}
			}
		}
	}
}
