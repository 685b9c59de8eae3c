/*
 * Stores arrays of plain structs as raw bytes in memory order and loads them back, with no header
 * recording type or length.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Utility class for basic file I/O functionality.
/// </summary>
internal static class RawFileIO
{
	/// <summary>
	/// Writes the source data to the specified filename.
	/// </summary>
	public static void WriteArray<T>(string filename, T[] source)
		where T : struct
	{
		using var stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None);

		// The array is reinterpreted as bytes without copying, so samples land in the machine's
		// byte order.
		ReadOnlySpan<byte> buffer = MemoryMarshal.AsBytes(source.AsSpan());
		stream.Write(buffer);
	}
	
	/// <summary>
	/// Reads the data from the filename into memory.
	/// </summary>
	public static T[] ReadArray<T>(string filename) where T : struct
	{
		byte[] bytes;
		
		try
		{
			bytes = File.ReadAllBytes(filename);
		}
		catch (Exception exc)
		{
			// An unreadable file is logged and returns null instead of throwing.
			Serilog.Log.Error(exc, $"{filename} could not be loaded.");
			return null;
		}
		
		var size = Marshal.SizeOf<T>();
		// A 4,194,304-byte file read as float gives 1,048,576 values; a length that is not a
		// multiple of the type size throws.
		if (bytes.Length % size != 0)
			throw new InvalidDataException($"Cannot read data from file. File length ({bytes.Length}) is not evenly divisible by the requested type {typeof(T).Name} which has a size of {size}. Check the type definition in code.");
		
		var result = new T[bytes.Length / size];
		bytes.AsSpan().CopyTo(MemoryMarshal.AsBytes(result.AsSpan()));
		return result;
	}
}
