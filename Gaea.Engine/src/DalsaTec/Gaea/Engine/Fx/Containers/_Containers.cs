/*
 * PoolArray<T> wraps an array rented from ArrayPool<T>.Shared and exposes only the requested
 * Length through indexing, enumeration and its ICollection members. It returns the array to the
 * pool on Dispose or finalization, after which Data is null.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace DalsaTec.Gaea.Engine.Fx.Containers
{
	/// <summary>
	/// A simple class to provide the same access patterns as a normal array but
	/// backed by pooled memory where the user is expected to dispose of the instance
	/// when its lifetime in code ends.
	/// </summary>
	public class PoolArray<T> : IDisposable, ICollection<T>
	{
		private bool                _disposed;
		/// <summary>
		/// The rented array; it may be longer than _length, and it is null once disposed.
		/// </summary>
		private T[]                 _data;
		private readonly int        _length;

		public T[] Data => _data;
		public int Length => _length;

		/// <summary>
		/// Indexes the rented array directly, so the runtime checks against Data.Length, not
		/// Length.
		/// </summary>
		public T this[int index]
		{
			get => _data[index];
			set => _data[index] = value;
		}

		public PoolArray(int length)
		{
			_data   = ArrayPool<T>.Shared.Rent(length);
			_length = length;
		}

		~PoolArray()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				// The exchange hands the array to only one caller, so it is returned to the pool
				// at most once.
				var data = Interlocked.Exchange(ref _data, null);
				if (data != null)
				{
					ArrayPool<T>.Shared.Return(data);
				}
				_disposed = true;
			}
		}
		#region Utility

		/// <summary>
		/// Clears only the first Length elements.
		/// </summary>
		public void Clear()
			=> Array.Clear(_data, 0, _length);
		/// <summary>
		/// Fills the whole rented array, including any slack past Length.
		/// </summary>
		public void Clear(T value)
			=> Array.Fill(_data, value);
        public void Dispose()
        {
            // Dispose managed resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region ICollection<T>
		/// <summary>
		/// Length is fixed at construction, so adding and removing are not supported.
		/// </summary>
		void ICollection<T>.Add(T item)
        {
            throw new NotSupportedException();
        }

        bool ICollection<T>.Contains(T item)
		{
			for (int i = 0; i < _length; i++)
			{
				// Linear scan of the first Length items using the default equality comparer.
				if (EqualityComparer<T>.Default.Equals(_data[i], item))
					return true;
			}
			return false;
		}

		void ICollection<T>.CopyTo(T[] array, int arrayIndex)
		{
			// Copies exactly Length items; the target needs that much room from arrayIndex.
			Array.Copy(_data, 0, array, arrayIndex, _length);
		}

		bool ICollection<T>.Remove(T item)
        {
            throw new NotSupportedException();
        }

		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			for (int i = 0; i < _length; i++)
			{
				yield return _data[i];
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<T>)this).GetEnumerator();
        }

        int ICollection<T>.Count => _length;

		/// <summary>
		/// Elements can be set through the indexer even though the size is fixed.
		/// </summary>
		bool ICollection<T>.IsReadOnly => false;

		#endregion
	}
}
