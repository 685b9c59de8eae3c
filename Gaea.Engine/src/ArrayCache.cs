/*
 * Pools arrays of one element type in power-of-two tiers. Each tier's ArrayBucket keeps returned
 * arrays on a strong stack and later demotes the surplus to weak references that the garbage
 * collector may reclaim. Rent and Return route an array to a tier by its length, and lengths
 * outside every tier are allocated directly and only counted. Every Return advances a counter that
 * can set off a Soft trim, a timer calls TrimTime to walk each bucket through a purge schedule,
 * and TrimToLevel trims on demand.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

internal class ArrayCache<T> : ITrimmable
{
	private readonly ArrayBucket<T>[] _tiers;
	private int _callCount;
	private int _callCheckRandomness = 100;
	private int _collectCheckFrequency = 100;

	/// <summary>
	/// Bytes of arrays rented outside every tier; raised in Rent, lowered in Return, and added into
	/// RentedBytes only.
	/// </summary>
	private ulong _maumBytes;

	internal ArrayCache(int capacity = 1 << 28, double bloatFactor = 1)
	{
		_collectCheckFrequency = _callCheckRandomness;
		ulong totalMemory = (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
		ArgumentOutOfRangeException.ThrowIfNegative(capacity);
		int tierCount = GetTierIndex(capacity) + 1;
		_tiers = new ArrayBucket<T>[tierCount];
		for (int i = 0; i < tierCount; i++)
		{
			_tiers[i] = new ArrayBucket<T>(1 << (i + NumericConstants.gnd(24)), totalMemory, bloatFactor);
		}
	}

	~ArrayCache()
	{
	}

	public ulong RentedBytes
	{
		get
		{
			ulong mem = _maumBytes;
			foreach (var tier in _tiers)
			{
				mem += tier.RentedBytes2;
			}

			return mem;
		}
	}

	public ulong PooledBytes
	{
		get
		{
			ulong mem = 0;
			foreach (var tier in _tiers)
			{
				mem += tier.PooledBytes2;
			}

			return mem;
		}
	}

	public ulong DeadBytes
	{
		get
		{
			ulong mem = 0;
			foreach (var tier in _tiers)
			{
				mem += tier.DeadBytes2;
			}

			return mem;
		}
	}

	void ITrimmable.Trim(TrimLevel level)
	{
		TrimToLevel(level);
	}

	internal void TrimToLevel(TrimLevel level = TrimLevel.Light)
	{
		foreach (var tier in _tiers)
			tier.Trim(level);
	}

	void ITrimmable.TrimTime()
	{
		Trim();
	}

	private void Trim()
	{
		var now = DateTime.UtcNow;
		foreach (var tier in _tiers)
		{
			tier.TrimExpired(now);
		}
	}

	internal T[] Rent(int minLen)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(minLen);
		int idx = GetTierIndex(minLen);

		// too small or big make a new one
		if (idx >= _tiers.Length || idx < 0)
		{
			_maumBytes += (ulong)(minLen * Unsafe.SizeOf<T>());
			return GC.AllocateUninitializedArray<T>(minLen);
		}

		// Each tiered Rent moves the Soft-trim threshold to 100 Returns past the current count, so
		// a trim fires only after 100 Returns with no tiered Rent between them.
		_collectCheckFrequency = _callCount + _callCheckRandomness;
		return _tiers[idx].Rent();
	}

	internal void Return(T[] arr)
	{
		int idx = GetTierIndex(arr.Length);

		if (idx < _tiers.Length && idx >= 0)
		{
			_tiers[idx].Return(arr);
		}
		else
		{
			_maumBytes -= (ulong)(arr.Length * Unsafe.SizeOf<T>());
		}

		_callCount++;
		// Example: with _callCount at 40 after the last tiered Rent the threshold is 140, so the
		// 100th Return after it trims every tier to Soft and moves the threshold 100 further.
		if (_callCount >= _collectCheckFrequency)
		{
			TrimToLevel(TrimLevel.Soft);
			_collectCheckFrequency = _callCount + _callCheckRandomness;
		}
	}

	private int GetTierIndex(int x)
	{
		// Log2 of x - 1 is floor(log2(x - 1)), so every length in (2^(k-1), 2^k] shares an index:
		// 513 and 1024 both give 9 before the offset is subtracted, and a result outside the tier
		// array means direct allocation.
		return System.Numerics.BitOperations.Log2((uint)(x - 1)) - NumericConstants.gnd(19);
	}

	private class ArrayBucket<TItem>
	{
		private readonly Stack<TItem[]> _stalestGear = new(NumericConstants.gnd(27));
		/// <summary>
		/// Weak stack of arrays demoted by Trim; a Rent that pops a collected entry allocates a new
		/// array instead.
		/// </summary>
		private Stack<WeakReference<TItem[]>> _staleGear = new(NumericConstants.gnd(27));
		private SpinLock _mafiaContainment = new(false);
		
		private readonly int _tierSize;
		private DateTime _lastEvent;
		private int _maxStaleCount;
		private int _maxDeadCount;
		private TimeSpan[] _waitPeriods = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(NumericConstants.gnd(22)), TimeSpan.FromMinutes(8), TimeSpan.FromDays(30)];
		private int[] _purgeCounts;
		/// <summary>
		/// Indexes both _waitPeriods and _purgeCounts: after a Return the first step waits 1 second
		/// and trims to _maxDeadCount, the next trims to _maxStaleCount, and the step after 8
		/// minutes trims to 0.
		/// </summary>
		private int _purgeIndex;
		
		private ulong _tierRentedBytes;
		private ulong _tierPooledBytes;

		internal ulong RentedBytes2 => _tierRentedBytes;

		internal ulong PooledBytes2 => _tierPooledBytes;

		internal ulong DeadBytes2
		{
			get
			{
				var mem = (ulong)0;

				foreach (var weak in _staleGear)
				{
					if (!weak.TryGetTarget(out var arr)) continue;

					mem += (ulong)(arr.Length * Unsafe.SizeOf<TItem>());
				}
				
				return mem;
			}
		}

		public ArrayBucket(int tierSize, ulong capacity, double bloatFactor = 1)
		{
			_tierSize = tierSize;
			// Allows 5% of capacity, capped at int.MaxValue / 2 bytes, divided by bytes per array,
			// with the integer division done before bloatFactor; example: 16 GiB gives 858,993,459
			// bytes, so 4 MiB arrays give 204, or 6528 with bloatFactor 32.
			_maxStaleCount = (int)(Math.Min(capacity / 20, int.MaxValue / 2) / ((ulong)tierSize * (ulong)Unsafe.SizeOf<TItem>()) * bloatFactor);
			_maxDeadCount = (int)(Math.Min(capacity * 4 / (ulong)NumericConstants.gnd(26), int.MaxValue / 3) / ((ulong)tierSize * (ulong)Unsafe.SizeOf<TItem>()) * bloatFactor);
			_purgeCounts = [_maxDeadCount, _maxStaleCount, 0, 0];
		}

		internal TItem[] Rent()
		{
			bool lockTaken = false;

			try
			{
				_mafiaContainment.Enter(ref lockTaken);
				_tierRentedBytes += (ulong)(_tierSize * Unsafe.SizeOf<TItem>());
				// Prefer gear that was returned last, its most likely to be in cache
				if (_stalestGear.Count > 0)
				{
					_tierPooledBytes -= (ulong)(_tierSize * Unsafe.SizeOf<TItem>());
					return _stalestGear.Pop();
				}
				
				// One weak entry is popped per Rent even when its target is gone, and pooled bytes
				// are not touched because demotion already removed them.
				if (_staleGear.Count > 0 && _staleGear.Pop().TryGetTarget(out var arr))
				{
					return arr;
				}
			}
			finally
			{
				if (lockTaken)
				{
					_mafiaContainment.Exit();
				}
			}

			return GC.AllocateUninitializedArray<TItem>(_tierSize);
		}

		internal void Return(TItem[] arr)
		{
			if (arr.Length != _tierSize) return;
			
			bool lockTaken = false;
			try
			{
				_mafiaContainment.Enter(ref lockTaken);
				// Prefer recent gear to stay near cache
				_stalestGear.Push(arr);
				_tierRentedBytes -= (ulong)(_tierSize * Unsafe.SizeOf<TItem>());
				
				_tierPooledBytes += (ulong)(_tierSize * Unsafe.SizeOf<TItem>());

				// Any Return restarts the purge schedule from its first step.
				_purgeIndex = 0;
				_lastEvent = DateTime.UtcNow + _waitPeriods[_purgeIndex];
			}
			finally
			{
				if (lockTaken)
				{
					_mafiaContainment.Exit();
				}
			}
		}

		internal void TrimExpired(DateTime now)
		{
			int purgeCount;
			bool lockTaken = false;
			try
			{
				_mafiaContainment.Enter(ref lockTaken);
				if (_stalestGear.Count == 0) return;
				if (now <= _lastEvent) return;

				// The step that trims to 0 empties the strong stack, so later calls stop at the
				// early return until a Return resets the index.
				purgeCount = _purgeCounts[_purgeIndex];
				_purgeIndex++;
				_lastEvent = now + _waitPeriods[_purgeIndex];
			}
			finally
			{
				if (lockTaken)
				{
					_mafiaContainment.Exit();
				}
			}

			Trim(purgeCount);
		}

		internal void Trim(TrimLevel level)
		{
			if (_stalestGear.Count == 0) return;
			switch (level)
			{
				case TrimLevel.Zeroed: Trim(0); break;
				case TrimLevel.Light: Trim(_maxStaleCount); break;
				case TrimLevel.Soft: Trim(_maxDeadCount); break;
			}
		}

		private void Trim(int leftOver)
		{
			bool lockTaken = false;
			try
			{
				_mafiaContainment.Enter(ref lockTaken);
				int numberToPurge = Math.Max(_stalestGear.Count - leftOver, 0);
				if (numberToPurge <= 0) return;

				_tierPooledBytes -= (ulong)(numberToPurge * _tierSize * Unsafe.SizeOf<TItem>());
				
				// If the newest weak entry is already collected, the whole weak stack is cleared
				// before new entries are pushed.
				if (_staleGear.Count > 0)
				{
					if (!_staleGear.Peek().TryGetTarget(out _))
					{
						_staleGear.Clear();
					}
				}
				
				// Pops from the top, so the most recently returned arrays are demoted first.
				for (int i = 0; i < numberToPurge; i++)
				{
					var arr = _stalestGear.Pop();
					_staleGear.Push(new WeakReference<TItem[]>(arr));
				}
			}
			finally
			{
				if (lockTaken)
				{
					_mafiaContainment.Exit();
				}
			}
		}
	}
}
