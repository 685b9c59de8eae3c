using System;
using System.Collections.Generic;
using System.Threading;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Generic array for use with the pooling system.
/// </summary>
/// <typeparam name="T">Array type.</typeparam>
public class PoolArray<T> : IDisposable, ICollection<T>, IEnumerable<T>
{
	/// <summary>
	/// Marked as true after the memory has been released
	/// after a call to <see cref="PoolArray{T}.Dispose()"/>.
	/// </summary>
	private bool _disposed;

	/// <summary>
	/// The array buffer.
	/// </summary>
	private T[] _buffer;

	/// <summary>
	/// Datum's count.
	/// </summary>
	private readonly int _count;

	/// <summary>
	/// The buffer.
	/// </summary>
	public T[] Data => _buffer;

	/// <summary>
	/// How many elements are available.
	/// </summary>
	public int Length => _count;

	/// <summary>
	/// Indexer.
	/// </summary>
	public T this[int index]
	{
		get => _buffer[index];
		set => _buffer[index] = value;
	}

	/// <summary>
	/// Create an instance.
	/// </summary>
	/// <param name="length">How big the array should be.</param>
	public PoolArray(int length)
	{
		// A length of zero or less rents nothing; the buffer stays null and clears, copies and
		// span conversions will fail.
		if(length > 0)
		{
			_buffer = SharedArrayPool<T>.Rent(length);
		}
		// Count records the requested length because the rented buffer can be larger.
		_count = length;
	}
	/// <summary>
	/// Destructor.
	/// </summary>
	~PoolArray()
	{
		Dispose(disposing: true);
	}
	/// <summary>
	/// Returns this buffer's memory to the pooling system
	/// and marks it as unusable.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (!_disposed)
		{
			// Exchange makes the return happen once even if Dispose and the finalizer race.
			var datam = Interlocked.Exchange(ref _buffer, null);
			if(datam != null)
			{
				SharedArrayPool<T>.Return(datam);
			}
			_disposed = true;
		}
	}

	/// <summary>
	/// Clears the buffer to hold default values.
	/// </summary>
	public void Clear()
	{
		// Only the first Length elements are cleared.
		Array.Clear(_buffer, 0, _count);
	}
	/// <summary>
	/// Clears the buffer to hold the specified value.
	/// </summary>
	public void Clear(T value)
	{
		// Fills the entire rented buffer, including any slack past Length.
		Array.Fill(_buffer, value);
	}

	/// <summary>
	/// Returns the buffer to the pool.
	/// </summary>
	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	#region collection methods
	/// <summary>
	/// Not supported, dummy method.
	/// </summary>
	void ICollection<T>.Add(T item)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Checks if this instances contains the specified value.
	/// </summary>
	bool ICollection<T>.Contains(T item)
	{
		for(int i = 0; i < _count; i++)
		{
			// Compares via the default equality comparer, so null elements are handled.
			if (EqualityComparer<T>.Default.Equals(_buffer[i], item))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Copies the elements into the given array.
	/// </summary>
	void ICollection<T>.CopyTo(T[] array, int arrayIndex)
	{
		System.Array.Copy(_buffer, 0, array, arrayIndex, _count);
	}

	/// <summary>
	/// Not supported, dummy method.
	/// </summary>
	bool ICollection<T>.Remove(T item)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// How big the array is.
	/// </summary>
	int ICollection<T>.Count
	{
		get { return _count; }
	}
	/// <summary>
	/// Always false.
	/// </summary>
	bool ICollection<T>.IsReadOnly
	{
		get { return false; }
	}

	/// <summary>
	/// Gets enumerator.
	/// </summary>
	System.Collections.Generic.IEnumerator<T> IEnumerable<T>.GetEnumerator()
	{
		for (int i = 0; i < _count; i++)
		{
			yield return _buffer[i];
		}
	}

	/// <summary>
	/// Not supported, dummy method.
	/// </summary>
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		throw new NotSupportedException();
	}
	#endregion

	/// <summary>
	/// Span implicit.
	/// </summary>
	public static implicit operator Span<T>(PoolArray<T> value)
	{
		// Span is limited to Length so pooled slack beyond the requested size is not exposed.
		return value.Data.AsSpan(0, value.Length);
	}
	/// <summary>
	/// ReadOnlySpan implicit.
	/// </summary>
	public static implicit operator ReadOnlySpan<T>(PoolArray<T> value)
	{
		return value.Data.AsSpan(0, value.Length);
	}
}
