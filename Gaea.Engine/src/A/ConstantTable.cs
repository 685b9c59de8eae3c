/*
 * Loads a byte table once from an embedded resource and reads typed values out of it by byte
 * offset. The numeric getters read fixed-width values. CopyTo reads a variable-length size prefix
 * and then copies that many bytes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace A;

internal sealed class ConstantTable
{
    internal static readonly byte[] data;

    internal readonly int reserved;
    /// <summary>
    /// The resource name comes from a Base64 literal decoded as UTF-8. The resource stream and 97
    /// are passed to OKO.D, and its result becomes the table that every getter reads.
    /// </summary>
    static ConstantTable()
    {
        if (data == null)
        {
            string text = "R2FlYS5CdWlsZCU=";
            byte[] array = Convert.FromBase64String(text);
            text = Encoding.UTF8.GetString(array, 0, array.Length);
            global::System.Reflection.Assembly executingAssembly = global::System.Reflection.Assembly.GetExecutingAssembly();
            Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(text);
            data = OKO.D(97L, manifestResourceStream);
        }
    }

    /// <summary>
    /// BitConverter uses the machine's byte order, and the offset must leave at least four bytes
    /// before the end of the table.
    /// </summary>
    internal static int GetInt32(int offset)
    {
        return BitConverter.ToInt32(data, offset);
    }

    internal static long GetInt64(int offset)
    {
        return BitConverter.ToInt64(data, offset);
    }

    internal static float GetSingle(int offset)
    {
        return BitConverter.ToSingle(data, offset);
    }

    internal static double GetDouble(int offset)
    {
        return BitConverter.ToDouble(data, offset);
    }

    /// <summary>
    /// The target must be a primitive-typed array, because Buffer.BlockCopy requires one, and
    /// copying always starts at index 0 of the target.
    /// </summary>
    internal static void CopyTo(Array target, int offset)
    {
        int num = 0;
        // If the top bit is clear, this single byte is the length, from 0 to 127.
        bool num2 = (data[offset] & 128) == 0;
        if (num2)
        {
            num = data[offset];
            offset++;
        }
        else
        {
            bool num3 = (data[offset] & 64) == 0;
            if (num3)
            {
                // A 10 prefix means a 14-bit length in two bytes. For example, 0x81 0x02 gives
                // (0x01 << 8) | 0x02 = 258.
                num = ((data[offset] & -129) << 8);
                num |= data[offset + 1];
                offset += 2;
            }
            else
            {
                // An 11 prefix means a 30-bit length in four bytes, with the two flag bits masked
                // off the first byte.
                num = ((data[offset] & -193) << 24);
                num |= (data[offset + 1] << 16);
                num |= (data[offset + 2] << 8);
                num |= data[offset + 3];
                offset += 4;
            }
        }

        bool num4 = num >= 1;
        // A zero length returns without touching the target.
        if (!num4)
        {
            return;
        }

        Buffer.BlockCopy(data, offset, target, 0, num);
    }
}
