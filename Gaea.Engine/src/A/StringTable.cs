/*
 * Loads an embedded resource into a byte table once and decodes length-prefixed UTF-16 strings
 * from it by offset. It uses the same variable-length size prefix as the constant table.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace A;

internal sealed class StringTable
{
    internal static readonly byte[] data;
    /// <summary>
    /// The resource name is a Base64 literal decoded as UTF-8. The stream is passed to OKO.D with
    /// 97 to produce the table.
    /// </summary>
    static StringTable()
    {
        if (data == null)
        {
            string text = "R2FlYS5CdWlsZCQ=";
            byte[] array = Convert.FromBase64String(text);
            text = Encoding.UTF8.GetString(array, 0, array.Length);
            global::System.Reflection.Assembly executingAssembly = global::System.Reflection.Assembly.GetExecutingAssembly();
            Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(text);
            data = OKO.D(97L, manifestResourceStream);
        }
    }

    internal static string Get(int offset)
    {
        int num = 0;
        // If the top bit is clear, the single byte is the length in bytes, from 0 to 127.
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
                // A 10 prefix gives a 14-bit length over two bytes.
                num = (data[offset] & -129) << 8;
                num |= data[offset + 1];
                offset += 2;
            }
            else
            {
                // An 11 prefix gives a 30-bit length over four bytes.
                num = (data[offset] & -193) << 24;
                num |= data[offset + 1] << 16;
                num |= data[offset + 2] << 8;
                num |= data[offset + 3];
                offset += 4;
            }
        }

        bool num4 = num >= 1;
        if (!num4)
        {
            return string.Empty;
        }

        // The length counts bytes, not characters. For example, a prefix of 0x0A covers 10 bytes,
        // which Encoding.Unicode decodes as 5 UTF-16 characters.
        string s = Encoding.Unicode.GetString(data, offset, num);
        return string.Intern(s);
    }
}
