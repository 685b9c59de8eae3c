/*
 * Turns text into Base64 of a 4-byte length prefix followed by GZip-compressed UTF-8 bytes, and
 * back again. Decompress expects exactly the layout that Compress writes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;


namespace A
{
    static class GZipText
    {
        internal static string Compress(string text)
        {
            byte[] input = Encoding.UTF8.GetBytes(text);
            MemoryStream mem = new MemoryStream();
            // leaveOpen is true, so disposing the GZip stream flushes its last block without
            // closing mem, which is read below.
            using (GZipStream gzip = new GZipStream(mem, CompressionMode.Compress, true))
            {
                gzip.Write(input, 0, input.Length);
            }
            mem.Position = 0;
            var numArray = new byte[mem.Length];
            _= mem.Read(numArray, 0, numArray.Length);
            var numArray2 = new byte[numArray.Length + 4];
            Buffer.BlockCopy(numArray, 0, numArray2, 4, numArray.Length);
            // The prefix is the UTF-8 byte count, not the character count: "héllo" gives 6, not 5.
            Buffer.BlockCopy(BitConverter.GetBytes(input.Length), 0, numArray2, 0, 4);
            return Convert.ToBase64String(numArray2);
        }

        internal static string Decompress(string text)
        {
            byte[] buffer = Convert.FromBase64String(text);
            MemoryStream memIn = new MemoryStream();
            int length = BitConverter.ToInt32(buffer, 0);
            memIn.Write(buffer, 4, buffer.Length - 4);
            var outputBytes = new byte[length];
            memIn.Position = 0;
            GZipStream gZipStream = new GZipStream(memIn, CompressionMode.Decompress);
            int total = 0;
            // Read may return fewer bytes than requested, so this loops until the buffer is full
            // or the stream ends.
            while (total < outputBytes.Length)
            {
                int read = gZipStream.Read(outputBytes, total, outputBytes.Length - total);
                if (read == 0)
                    break;
                total += read;
            }
            gZipStream.Close();
            return Encoding.UTF8.GetString(outputBytes);
        }
    }
}
