using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace A
{
    /// <summary>
    /// Contains general-purpose utility methods.
    /// </summary>
    internal sealed class OGF
    {
        internal static string mg;
        internal static char mh;
        internal static string mi;
        internal static char mj;
        internal static char mk;
        internal static string ml;
        internal static string mn;
        internal static readonly string mo = LYU.D(44398);
        internal static string mp = LYU.D(44530);
        internal static string mq = LYU.D(44595);
        internal static string mr = LYU.D(44598);

        /// <summary>
        /// Separates the path into directory and file name components.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="divider">The divider.</param>
        /// <param name="part1">The part1.</param>
        /// <param name="part2">The part2.</param>
        /// <param name="determinant">The default value indicates the path goes to the first part when no divider is found; anything else puts it in the second part.</param>
        internal static void D(string path, char divider, out string part1, out string part2, DGF determinant)
        {
            int index = default;
            part1 = null;
            part2 = null;
            try
            {
                if (determinant == default(DGF))
                {
                    part1 = path;
                    part2 = null;
                }
                else
                {
                    part1 = null;
                    part2 = path;
                }
                if (path == null)
                    return;
                index = path.IndexOf(divider);
                if (index >= 0)
                {
                    part1 = path.Substring(0, index);
                    part2 = path.Substring(index + 1);
                }
            }
            catch (Exception ex)
            {
                IDU.M(ex, path, divider, part1, part2, determinant, index);
                throw;
            }
        }
        /// <summary>
        /// Reads an embedded bitmap file.
        /// </summary>
        /// <param name="name">The logical name of the file. If this file is embedded in an assembly the name of the resource should include the namespace prefix.</param>
        /// <returns>The new bitmap.</returns>
        internal static Bitmap D(string name)
        {
            Stream stream = default;
            Bitmap result = default;
            try
            {
                stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                using (stream)
                    result = new Bitmap(stream);
                return result;
            }
            catch (Exception ex)
            {
                IDU.O(ex, name, stream, result);
                throw;
            }
        }
        /// <summary>
        /// Returns a regex representing an escaped wildcard glob string.
        /// </summary>
        /// <param name="wildcard">An unescaped wildcard string that uses * and ? only</param>
        /// <returns>The escaped regular expression.</returns>
        internal static string don(string wildcard)
        {
            int i = default;
            StringBuilder sb = default;
            char c = default;
            char current = default;
            try
            {
                sb = new StringBuilder(wildcard.Length + 8);
                sb.Append(LYU.D(44295));
                for (i = 0; i < wildcard.Length; i++)
                {
                    c = wildcard[i];
                    current = c;
                    switch (current)
                    {
                        case '*':
                            sb.Append(LYU.D(44298));
                            break;
                        case '?':
                            sb.Append(LYU.D(1546));
                            break;
                        case '\\':
                            if (i < wildcard.Length - 1)
                            {
                                current = wildcard[++i];
                                sb.Append(Regex.Escape(current.ToString()));
                            }
                            break;
                        default:
                            current = wildcard[i];
                            sb.Append(Regex.Escape(current.ToString()));
                            break;
                    }
                }
                sb.Append(LYU.D(44303));
                return sb.ToString();
            }
            catch (Exception ex)
            {
                IDU.U(ex, wildcard, sb, i, c, current);
                throw;
            }
        }
        /// <summary>
        /// Determines if a string is null or empty.
        /// </summary>
        /// <param name="value">The string to be tested.</param>
        /// <returns>True if the string is null or empty; otherwise, false.</returns>
        internal static bool doo(string value)
        {
            try
            {
                return value == null || value.Length == 0 ? true : false;
            }
            catch (Exception ex)
            {
                IDU.D(ex, value);
                throw;
            }
        }
        /// <summary>
        /// This function will duplicate a byte array.
        /// </summary>
        /// <param name="source">The source array.</param>
        /// <returns>A duplicate of the source array.</returns>
        internal static byte[] O(byte[] source)
        {
            byte[] ret = default;
            try
            {
                if (source == null)
                    return null;
                ret = new byte[source.Length];
                source.CopyTo(ret, 0);
                return ret;
            }
            catch (Exception ex)
            {
                IDU.J(ex, source, ret);
                throw;
            }
        }
        /// <summary>
        /// Returns true if a byte array is null or all zero bytes.
        /// </summary>
        /// <param name="value">The byte array.</param>
        /// <returns>True or false.</returns>
        internal static bool D(byte[] value)
        {
            byte unit = default;
            bool result = default;
            byte[] items = default;
            int index = default;
            try
            {
                if (value == null)
                    return true;
                items = value;
                for (index = 0; index < items.Length; index++)
                {
                    unit = items[index];
                    if (unit != 0)
                    {
                        result = false;
                        return result;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                IDU.U(ex, value, unit, result, items, index);
                throw;
            }
        }
        /// <summary>
        /// Trim trailing zeroes from the array.
        /// </summary>
        /// <param name="value">The array to trim.</param>
        /// <returns>The trimmed array.</returns>
        internal static byte[] U(byte[] value)
        {
            int index = default;
            byte[] return_v = default;
            try
            {
                if (value == null)
                    return null;
                for (index = value.Length - 1; index >= 0; index--)
                    if (value[index] != 0)
                        break;
                if (index == -1)
                    return null;
                return_v = new byte[index + 1];
                for (index = 0; index < return_v.Length; index++)
                    return_v[index] = value[index];
                return return_v;
            }
            catch (Exception ex)
            {
                IDU.O(ex, value, index, return_v);
                throw;
            }
        }
        /// <summary>
        /// Combine object flags from block.
        /// </summary>
        /// <param name="bytes">The object block.</param>
        /// <returns>The flags.</returns>
        internal static HLF dot(byte[] bytes)
        {
            uint result = default;
            int index = default;
            try
            {
                result = 0u;
                for (index = 0; index < 4 && index < bytes.Length; index++)
                    result |= (uint)bytes[index] << (8 * index);
                result &= 0x7FFFFFFFu;
                return (HLF)(int)result;
            }
            catch (Exception ex)
            {
                IDU.O(ex, bytes, result, index);
                throw;
            }
        }
        /// <summary>
        /// Opens a URL from its string representation, using the default browser.
        /// </summary>
        /// <param name="url">The URL string representation.</param>
        internal static void dop(string url)
        {
            ProcessStartInfo startup = default;
            try
            {
                startup = new ProcessStartInfo(url, string.Empty);
                startup.UseShellExecute = true;
                startup.Verb = LYU.D(44306);
                startup.WindowStyle = ProcessWindowStyle.Maximized;
                Process.Start(startup);
            }
            catch (Exception ex)
            {
                IDU.J(ex, url, startup);
                throw;
            }
        }
        /// <summary>
        /// Determines if an array is null or zero-length.
        /// </summary>
        /// <param name="value">The array to be tested.</param>
        /// <returns>True if the array is null or zero-length; otherwise, false.</returns>
        internal static bool D(Array value)
        {
            try
            {
                return value == null || value.Length == 0 ? true : false;
            }
            catch (Exception ex)
            {
                IDU.D(ex, value);
                throw;
            }
        }
        /// <summary>
        /// Creates a unique ID from a string.
        /// </summary>
        /// <param name="value">The string.</param>
        /// <returns>The ID.</returns>
        internal static string N(string value)
        {
            try
            {
                return D(value, false);
            }
            catch (Exception ex)
            {
                IDU.D(ex, value);
                throw;
            }
        }
        /// <summary>
        /// Creates a unique ID from a string.
        /// </summary>
        /// <param name="value">The string.</param>
        /// <param name="reverse">True to reverse the ID bytes; otherwise, false.</param>
        /// <returns>The ID.</returns>
        internal static string D(string value, bool reverse)
        {
            byte[] bytes = default;
            Guid guid = default;
            string text = default;
            string return_v = default;
            int digit = default;
            try
            {
                try
                {
                    if (value == null)
                    {
                        return_v = string.Empty;
                        return return_v;
                    }
                    bytes = UGF.D(value, 32771u);
                    if (D((Array)bytes))
                    {
                        return_v = null;
                        return return_v;
                    }
                    if (reverse)
                        Array.Reverse(bytes);
                    guid = new Guid(bytes);
                    text = guid.ToString(LYU.D(14537));
                    digit = bytes[0] % 9;
                    text = text.Replace(LYU.D(44315), digit.ToString() + LYU.D(44315));
                    return_v = text;
                    return return_v;
                }
                catch
                {
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                IDU.N(ex, value, reverse, bytes, guid, text, return_v, digit);
                throw;
            }
        }
        /// <summary>
        /// Joins file names with the URL-encoded forms of their hashes.
        /// </summary>
        /// <param name="keys">The file name array.</param>
        /// <param name="hashes">The hashes associated with the file names.</param>
        /// <returns>string key</returns>
        internal static string D(string[] keys, string[] hashes)
        {
            string result = default;
            StringBuilder sb = default;
            int index = default;
            try
            {
                result = string.Empty;
                sb = new StringBuilder();
                try
                {
                    for (index = 0; index < keys.Length; index++)
                    {
                        if (doo(keys[index]) == false)
                        {
                            if (sb.Length > 0)
                                sb.Append(LYU.D(44318));
                            sb.Append(keys[index]);
                            sb.Append(LYU.D(44321));
                            sb.Append(C(hashes[index]));
                        }
                    }
                    result = sb.ToString();
                }
                catch
                {
                    result = string.Empty;
                }
                return result;
            }
            catch (Exception ex)
            {
                IDU.U(ex, keys, hashes, result, sb, index);
                throw;
            }
        }
        /// <summary>
        /// Appends an XPath expression to a path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="xpath">The XPath expression.</param>
        /// <returns>The combined path.</returns>
        internal static string O(string path, string xpath)
        {
            string return_v = default;
            try
            {
                return_v = path;
                if (return_v.EndsWith(LYU.D(4461)))
                    return_v += xpath;
                else
                    return_v = return_v + LYU.D(4461) + xpath;
                return return_v;
            }
            catch (Exception ex)
            {
                IDU.O(ex, path, xpath, return_v);
                throw;
            }
        }
        /// <summary>
        /// Removes everything from a string, except those characters that appear in a Base64 string.
        /// </summary>
        /// <param name="value">The string value to de-mung.</param>
        /// <returns>The filtered string.</returns>
        internal static string J(string value)
        {
            StringBuilder ret = default;
            char c = default;
            string text = default;
            int index = default;
            try
            {
                if (value == null || value.Length == 0)
                    return value;
                ret = new StringBuilder(value.Length);
                text = value;
                for (index = 0; index < text.Length; index++)
                {
                    c = text[index];
                    if (OGF.mo.IndexOf(c) != -1)
                        ret.Append(c);
                }
                return ret.ToString();
            }
            catch (Exception ex)
            {
                IDU.U(ex, value, ret, c, text, index);
                throw;
            }
        }
        ///<summary>
        /// Converts a base-32 encoded string to bytes.
        /// </summary>
        internal static byte[] doq(string input)
        {
            uint buffer = default;
            int bits = default;
            byte[] output = default;
            int position = default;
            char c = default;
            int digit = default;
            byte[] return_v = default;
            string text = default;
            int index = default;
            try
            {
                if (input == null || input.Length == 0)
                    return null;
                try
                {
                    input = input.Replace(LYU.D(4411), string.Empty);
                    input = input.Replace(LYU.D(42716), string.Empty);
                    buffer = 0u;
                    bits = 0;
                    output = new byte[input.Length * 5 / 8];
                    position = 0;
                    text = input;
                    index = 0;
                    for (; index < text.Length; index++)
                    {
                        c = text[index];
                        digit = OGF.mp.IndexOf(c);
                        if (digit == -1)
                            throw new ArgumentException(LYU.D(44324));
                        buffer |= (uint)(digit << bits);
                        bits += 5;
                        if (bits >= 8)
                        {
                            bits -= 8;
                            output[position++] = (byte)(buffer & 255u);
                            buffer >>= 8;
                        }
                    }
                    return_v = output;
                    return return_v;
                }
                catch
                {
                }
                return null;
            }
            catch (Exception ex)
            {
                IDU.E(ex, input, buffer, bits, output, position, c, digit,
                return_v, text, index
                );
                throw;
            }
        }
        /// <summary>
        /// Inverts every bit of the bytes in place.
        /// </summary>
        /// <param name="bytes">The source byte array.</param>
        internal static void dou(byte[] bytes)
        {
            int index = default;
            try
            {
                for (index = 0; index < bytes.Length; index++)
                    bytes[index] = (byte)~bytes[index];
            }
            catch (Exception ex)
            {
                IDU.J(ex, bytes, index);
                throw;
            }
        }
        /// <summary>
        /// The familiar version of string splitting...
        /// </summary>
        /// <param name="input">The string to split.</param>
        /// <param name="separator">Strings to use as conditions to split.</param>
        /// <returns>The split strings.</returns>
        [ComVisible(false)]
        internal static string[] U(string input, string[] separator)
        {
            int[] indexes = default, lengths = default;
            int count = default;
            string[] parts = default;
            try
            {
                if (separator == null || separator.Length == 0)
                    return input.Split((char[])null);
                indexes = new int[input.Length];
                lengths = new int[input.Length];
                count = D(input, separator, ref indexes, ref lengths);
                if (count == 0)
                {
                    parts = new string[1];
                    parts[0] = input;
                    return parts;
                }
                return D(input, indexes, lengths, count, int.MaxValue);
            }
            catch (Exception ex)
            {
                IDU.M(ex, input, separator, indexes, lengths, count, parts);
                throw;
            }
        }
        /// <summary>
        /// The reentrant version of string splitting, using an array of strings as the separator.
        /// The indexes array is initialized to the number of characters in the input string.
        /// </summary>
        /// <param name="input">A String to be split.</param>
        /// <param name="strings">A list of strings to be used as array element separators.
        /// An empty array will cause the character at index N to be counted.</param>
        /// <param name="indexes">An array to populate with found string separator indexes.</param>
        /// <param name="lengths">An array to populate with found string lengths.</param>
        /// <returns>The number of string separators found.</returns>
        internal static int D(string input, string[] strings, ref int[] indexes, ref int[] lengths)
        {
            int count = default, end = default, position = default, len = default;
            string separator = default;
            int the_length = default;
            try
            {
                count = 0;
                end = indexes.Length;
                for (position = 0; position < input.Length && count < end; position++)
                {
                    for (len = 0; len < strings.Length; len++)
                    {
                        separator = strings[len];
                        if (doo(separator) == false)
                        {
                            the_length = separator.Length;
                            if (input[position] == separator[0] && the_length <= (input.Length - position))
                            {
                                if (the_length == 1 ||
                                    string.CompareOrdinal(input, position, separator, 0, the_length) == 0)
                                {
                                    indexes[count] = position;
                                    lengths[count] = the_length;
                                    count++;
                                    position += the_length - 1;
                                    break;
                                }
                            }
                        }
                    }
                }
                return count;
            }
            catch (Exception ex)
            {
                IDU.E(ex, input, strings, indexes, lengths, count, end, position, len, separator, the_length);
                throw;
            }
        }
        /// <summary>
        /// A reentrant version of string splitting, given indexes, separator lengths, and
        /// a count.
        /// </summary>
        /// <param name="input">A string to be split.</param>
        /// <param name="indexes">The array of indexes from where the split should occur.</param>
        /// <param name="lengths">The array of separator lengths. Can be null.</param>
        /// <param name="count">The count of separator occurrences.</param>
        /// <param name="limit">The limit of splitting.</param>
        /// <returns>An array of strings.</returns>
        internal static string[] D(string input, int[] indexes, int[] lengths, int count, int limit)
        {
            int iter = default, ret_idx = default, _end = default;
            string[] ret = default;
            int len = default;
            try
            {
                iter = 0;
                ret_idx = 0;
                limit--;
                _end = (count < limit ? count : limit);
                ret = new string[_end + 1];
                len = 0;
                for (; len < _end && iter < input.Length; len++)
                {
                    ret[ret_idx++] = input.Substring(iter, indexes[len] - iter);
                    iter = indexes[len] + (lengths == null ? 1 : (lengths[len]));
                }
                if (iter < input.Length && _end >= 0)
                {
                    ret[ret_idx] = input.Substring(iter);
                    return ret;
                }
                if (ret_idx == _end)
                    ret[ret_idx] = string.Empty;
                return ret;
            }
            catch (Exception ex)
            {
                IDU.E(ex, input, indexes, lengths, count, limit, iter, ret_idx, _end, ret, len);
                throw;
            }
        }
        /// <summary>
        /// Encodes a byte array as a base-32 string.
        /// </summary>
        /// <param name="bytes">The byte array to encode.</param>
        /// <returns>The encoded string.</returns>
        internal static string dor(byte[] bytes)
        {
            string return_v = default;
            uint work_uint = default, tmp = default, idx = default;
            int num_bits = default, count = default;
            try
            {
                if (bytes == null || bytes.Length == 0)
                    return string.Empty;
                return_v = string.Empty;
                work_uint = 0u;
                tmp = 0u;
                idx = 0u;
                num_bits = 0;
                for (count = 0; count < bytes.Length;)
                {
                    work_uint = bytes[count];
                    work_uint >>= num_bits;
                    work_uint &= 31u;
                    tmp = 0u;
                    if ((num_bits - 3) > 0)
                    {
                        tmp = (uint)((count == (bytes.Length - 1)) ? 0 : bytes[count + 1]);
                        tmp &= (1u << (num_bits - 3)) - 1u;
                        tmp <<= (8 - num_bits);
                    }
                    idx = work_uint + tmp;
                    return_v += OGF.mp[(int)idx];
                    num_bits += 5;
                    if (num_bits >= 8)
                    {
                        count++;
                        num_bits -= 8;
                    }
                }
                return return_v;
            }
            catch (Exception ex)
            {
                IDU.N(ex, bytes, return_v, work_uint, tmp, idx, num_bits, count);
                throw;
            }
        }
        /// <summary>
        /// Returns a URL-encoded form of a string.
        /// </summary>
        /// <param name="input">The string.</param>
        /// <returns>The URL-encoded string.</returns>
        internal static string C(string input)
        {
            try
            {
                if (input == null)
                    return null;
                return D(input, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                IDU.D(ex, input);
                throw;
            }
        }
        /// <summary>
        /// Returns a URL-encoded form of a string.
        /// </summary>
        /// <param name="input">The string.</param>
        /// <param name="encoding">The string encoding.</param>
        /// <returns>The URL-encoded string.</returns>
        internal static string D(string input, System.Text.Encoding encoding)
        {
            byte[] bytes = default;
            try
            {
                if (input == null)
                    return null;
                bytes = OGF.dox(input, encoding);
                return System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                IDU.O(ex, input, encoding, bytes);
                throw;
            }
        }
        /// <summary>
        /// Returns the URL-encoded bytes of a string.
        /// </summary>
        /// <param name="input">The string.</param>
        /// <param name="encoding">The encoding.</param>
        /// <returns>The encoded array.</returns>
        internal static byte[] dox(string input, System.Text.Encoding encoding)
        {
            byte[] bytes = default;
            try
            {
                if (input == null)
                    return null;
                bytes = encoding.GetBytes(input);
                return O(bytes, 0, bytes.Length, false);
            }
            catch (Exception ex)
            {
                IDU.O(ex, input, encoding, bytes);
                throw;
            }
        }
        /// <summary>
        /// URL-encodes a range of bytes.
        /// </summary>
        private static byte[] O(byte[] bytes, int offset, int count, bool alwaysCreateReturnValue)
        {
            int unescaped = default, escaped = default, i = default;
            char ch = default;
            byte[] result = default;
            int position = default, j = default;
            byte value = default;
            char current = default;
            try
            {
                unescaped = 0;
                escaped = 0;
                for (i = 0; i < count; i++)
                {
                    ch = (char)bytes[offset + i];
                    if (ch == ' ')
                    {
                        unescaped++;
                        continue;
                    }
                    if (D(ch) == false)
                        escaped++;
                }
                if ((!alwaysCreateReturnValue) && (unescaped == 0) && (escaped == 0))
                    return bytes;
                result = new byte[count + (escaped * 2)];
                position = 0;
                j = 0;
                for (; j < count; j++)
                {
                    value = bytes[offset + j];
                    current = (char)value;
                    if (D(current))
                    {
                        result[position++] = value;
                        continue;
                    }
                    if (current == ' ')
                    {
                        result[position++] = (byte)'+';
                        continue;
                    }
                    result[position++] = (byte)'%';
                    result[position++] = (byte)OGF.D((value >> 4) & 15);
                    result[position++] = (byte)OGF.D(value & 15);
                }
                return result;
            }
            catch (Exception hf)
            {
                IDU.D(hf, new object[] { bytes, offset, count, alwaysCreateReturnValue, unescaped, escaped, i,
                        ch, result, position, j, value, current });
                throw;
            }
        }
        /// <summary>
        /// The lowercase hex digit for a value from 0 to 15.
        /// </summary>
        internal static char D(int value)
        {
            try
            {
                return value <= 9 ? (char)(value + '0') : (char)(value - 10 + 'a');
            }
            catch (Exception ex)
            {
                IDU.D(ex, value);
                throw;
            }
        }
        /// <summary>
        /// Determines if a character can appear in a URL without escaping.
        /// </summary>
        internal static bool D(char ch)
        {
            char current = default;
            try
            {
                if ((ch >= 'a' && ch <= 'z')
                    || (ch >= 'A' && ch <= 'Z')
                    || ((ch >= '0') && (ch <= '9'))
                )
                    return true;
                switch (current = ch)
                {
                    case '!':
                    case '\'':
                    case '(':
                    case ')':
                    case '*':
                    case '-':
                    case '.':
                    case '_':
                        return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                IDU.J(ex, ch, current);
                throw;
            }
        }
        /// <summary>
        /// Converts bytes to a hex string.
        /// </summary>
        /// <param name="bytes">The byte array.</param>
        /// <returns>The hex string.</returns>
        internal static string dov(byte[] bytes)
        {
            StringBuilder sb = default;
            int index = default;
            try
            {
                if (bytes != null)
                {
                    sb = new StringBuilder();
                    for (index = 0; index < bytes.Length; index++)
                        sb.Append(bytes[index].ToString(LYU.D(44393)));
                    return sb.ToString();
                }
                else
                    return string.Empty;
            }
            catch (Exception ex)
            {
                IDU.O(ex, bytes, sb, index);
                throw;
            }
        }
        /// <summary>
        /// Converts a hex string back to bytes.
        /// </summary>
        /// <param name="source">The string.</param>
        /// <returns>The bytes.</returns>
        internal static byte[] dow(string source)
        {
            byte[] bytes = default;
            int index = default;
            try
            {
                bytes = new byte[source.Length / 2];
                for (index = 0; index < bytes.Length; index++)
                    bytes[index] = byte.Parse(source.Substring(index * 2, 2),
                        NumberStyles.HexNumber);
                return bytes;
            }
            catch (Exception ex)
            {
                IDU.O(ex, source, bytes, index);
                throw;
            }
        }
        /// <summary>
        /// Compares two arrays for equivalency
        /// </summary>
        /// <param name="bytes1">The first byte array</param>
        /// <param name="off1">The offset of bytes1 to start the comparison</param>
        /// <param name="bytes2">The second byte array</param>
        /// <param name="off2">The offset of bytes2 to start the comparison</param>
        /// <param name="length">The total number of bytes to compare</param>
        /// <returns>True if the bytes are equivalent; otherwise, false.</returns>
        internal static bool D(byte[] bytes1, int off1, byte[] bytes2, int off2, int length)
        {
            int index = default;
            bool return_v = default;
            try
            {
                try
                {
                    for (index = 0; index < length; index++)
                        if (bytes1[off1 + index] != bytes2[off2 + index])
                        {
                            return_v = false;
                            return return_v;
                        }
                    return_v = true;
                    return return_v;
                }
                catch
                {
                }
                return false;
            }
            catch (Exception ex)
            {
                IDU.N(ex, bytes1, off1, bytes2, off2, length, index, return_v);
                throw;
            }
        }
        /// <summary>
        /// Condenses separate byte arrays into one larger array.
        /// </summary>
        /// <param name="bytes">The arrays.</param>
        /// <returns>The larger array.</returns>
        internal static byte[] D(byte[][] bytes)
        {
            int total = default;
            byte[] part = default, total_array = default;
            int count = default;
            byte[] item = default;
            byte[][] parts = default;
            int index = default;
            try
            {
                total = 0;
                parts = bytes;
                for (index = 0; index < parts.Length; index++)
                {
                    part = parts[index];
                    total += part.Length;
                }
                total_array = new byte[total];
                count = 0;
                parts = bytes;
                for (index = 0; index < parts.Length; index++)
                {
                    item = parts[index];
                    item.CopyTo(total_array, count);
                    count += item.Length;
                }
                return total_array;
            }
            catch (Exception ex)
            {
                IDU.I(ex, bytes, total, part, total_array, count, item, parts, index);
                throw;
            }
        }
        /// <summary>
        /// Takes every other byte of an array, starting with the first.
        /// </summary>
        /// <param name="bytes">The byte array.</param>
        /// <returns>The source.</returns>
        internal static byte[] M(byte[] bytes)
        {
            byte[] ret = default;
            int count = default;
            try
            {
                ret = new byte[bytes.Length / 2];
                for (count = 0; count < ret.Length; count++)
                    ret[count] = bytes[count * 2];
                return ret;
            }
            catch (Exception ex)
            {
                IDU.O(ex, bytes, ret, count);
                throw;
            }
        }
        /// <summary>
        /// Section lines.
        /// </summary>
        /// <param name="source">The source line.</param>
        /// <param name="separator">The separator.</param>
        /// <param name="block_size">Characters per block.</param>
        /// <param name="pad">True to pad the last block with 'Z'.</param>
        /// <returns>The sectioned string.</returns>
        internal static string D(string source, string separator, int block_size, bool pad)
        {
            int i = default;
            string returnval = default;
            string padding = default;
            try
            {
                i = 0;
                returnval = string.Empty;
                for (; i < source.Length; i += block_size)
                    returnval = returnval + source.Substring(i, Math.Min(block_size,
                        (source.Length - i))) + separator;
                if (returnval.EndsWith(separator))
                    returnval = returnval.Substring(0, returnval.Length - separator.Length);
                if (pad && ((source.Length % block_size) > 0))
                {
                    padding = new string('Z', block_size - (source.Length % block_size));
                    returnval += padding;
                }
                return returnval;
            }
            catch (Exception ex)
            {
                IDU.N(ex, source, separator, block_size, pad, i, returnval, padding);
                throw;
            }
        }
        /// <summary>
        /// Splits a byte array in two parts.
        /// </summary>
        /// <param name="source">The source byte array.</param>
        /// <param name="target1">The first part.</param>
        /// <param name="target2">The second part.</param>
        /// <param name="offset">The offset to split the array.</param>
        internal static void D(byte[] source, out byte[] target1, out byte[] target2, int offset)
        {
            target1 = null;
            target2 = null;
            try
            {
                target1 = new byte[offset];
                System.Array.Copy(source, 0, target1, 0, offset);
                target2 = new byte[source.Length - offset];
                System.Array.Copy(source, offset, target2, 0, target2.Length);
            }
            catch (Exception ex)
            {
                IDU.C(ex, source, target1, target2, offset);
                throw;
            }
        }
        internal static string I(string path)
        {
            try
            {
                if (path.IndexOf(OGF.mq) != -1)
                    return path.Replace(OGF.mq, OGF.mr);
                else
                    return path;
            }
            catch (Exception ex)
            {
                IDU.D(ex, path);
                throw;
            }
        }
        internal static string E(string path)
        {
            try
            {
                return path.Replace(OGF.mr, OGF.mq);
            }
            catch (Exception ex)
            {
                IDU.D(ex, path);
                throw;
            }
        }
        /// <summary>
        /// Inverts every bit of the bytes in place.
        /// </summary>
        /// <param name="bytes">The source byte array.</param>
        internal static void dos(byte[] bytes)
        {
            int index = default;
            try
            {
                for (index = 0; index < bytes.Length; index++)
                    bytes[index] = (byte)~bytes[index];
            }
            catch (Exception ex)
            {
                IDU.J(ex, bytes, index);
                throw;
            }
        }
    }
}
