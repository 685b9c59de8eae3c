/*
 * Writes and reads arrays of value types as raw bytes in memory layout, with no header, so the
 * reader must already know the element type. ReadArray logs the error and returns null when the
 * file cannot be read. It throws when the length is not a whole number of elements.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Serilog;

static class RawFileIO
{
    public static void WriteArray<T>(string file, T[] data) where T : struct
    {
#pragma warning disable IDE0063
        using var fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None);
        // Reinterprets the array's memory as bytes without copying it.
        ReadOnlySpan<byte> span = MemoryMarshal.Cast<T, byte>(data.AsSpan());
        fs.Write(span);
#pragma warning restore IDE0063
    }

    public static T[] ReadArray<T>(string file) where T : struct
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(file);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error reading file: " + file);
            return null;
        }

        int typeSize = Marshal.SizeOf<T>();

        if (bytes.Length % typeSize != 0)
        {
            var msg = "File size doesn't match the size of the type T - size of file: " + bytes.Length + " size of type: "
                + typeof(T).Name + " - size: "+ typeSize;
            throw new InvalidDataException(msg);
        }

        var floats = new T[bytes.Length / typeSize];
        Buffer.BlockCopy(bytes, 0, floats, 0, bytes.Length);

        return floats;
    }
}
