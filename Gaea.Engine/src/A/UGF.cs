using System;
using System.Security.Cryptography;
using System.Text;

namespace A
{
    /// <summary>
    /// Hashing and license key validation helpers.
    /// </summary>
    internal sealed class UGF
    {
        /// <summary>
        /// Hashes the UTF-8 bytes of a string.
        /// </summary>
        /// <param name="value">The string.</param>
        /// <param name="flags">The hash algorithm identifier.</param>
        /// <returns>The hash, or null for a null or empty string.</returns>
        internal static byte[] D(string value, uint flags)
        {
            byte[] bytes = default;
            try
            {
                if (OGF.doo(value))
                    return null;
                bytes = Encoding.UTF8.GetBytes(value);
                return D(bytes, flags);
            }
            catch (Exception ex)
            {
                IDU.O(ex, value, flags, bytes);
                throw;
            }
        }

        /// <summary>
        /// Hashes a byte array.
        /// </summary>
        /// <param name="value">The bytes.</param>
        /// <param name="flags">The hash algorithm identifier.</param>
        /// <returns>The hash.</returns>
        internal static byte[] D(byte[] value, uint flags)
        {
            byte[][] values = default, list = default;
            try
            {
                list = new byte[1][];
                list[0] = value;
                values = list;
                return D(values, flags);
            }
            catch (Exception ex)
            {
                IDU.C(ex, value, flags, values, list);
                throw;
            }
        }

        /// <summary>
        /// Hashes a sequence of byte arrays with SHA-1 or with the 16-byte digest.
        /// </summary>
        /// <param name="values">The byte arrays.</param>
        /// <param name="flags">The hash algorithm identifier.</param>
        /// <returns>The hash.</returns>
        internal static byte[] D(byte[][] values, uint flags)
        {
            byte[] result = default;
            HashAlgorithm sha = default;
            byte[] block = default;
            BGF digest = default;
            byte[] part = default;
            byte[][] blocks = default;
            int index = default;
            try
            {
                result = null;
                if (flags == 32772u)
                {
                    sha = SHA1.Create();
                    blocks = values;
                    for (index = 0; index < blocks.Length; index++)
                    {
                        block = blocks[index];
                        sha.TransformBlock(block, 0, block.Length, block, 0);
                    }
                    sha.TransformFinalBlock(values[0], 0, 0);
                    result = sha.Hash;
                }
                else
                {
                    digest = new BGF();
                    result = new byte[16];
                    blocks = values;
                    for (index = 0; index < blocks.Length; index++)
                    {
                        part = blocks[index];
                        digest.D(part, 0, part.Length);
                    }
                    digest.dpc(result, 0);
                }
                return result;
            }
            catch (Exception ex)
            {
                IDU.J(ex, values, flags, result, sha, block, digest, part, blocks, index);
                throw;
            }
        }

        /// <summary>
        /// Decodes and validates the key held by an object.
        /// </summary>
        /// <param name="obj">The object holding the encoded key.</param>
        /// <param name="key">The key block.</param>
        /// <returns>True if the key is valid.</returns>
        internal static bool D(GLF obj, byte[] key)
        {
            int flags = default;
            byte[] data = default;
            char thirdLast = default;
            int thirdLastIndex = default;
            char secondLast = default;
            int secondLastIndex = default;
            System.FormatException error = default;
            int length = default;
            byte[] body = default, signature = default;
            bool return_v = default;
            try
            {
                flags = O(key);
                data = null;
                try
                {
                    if (flags == 64)
                        data = OGF.doq(obj.da);
                    else
                    {
                        if (obj.da.EndsWith(LYU.D(44603)))
                        {
                            thirdLast = obj.da[obj.da.Length - 3];
                            thirdLastIndex = OGF.mo.IndexOf(thirdLast);
                            if ((thirdLastIndex % 16) != 0)
                                throw new System.FormatException();
                        }
                        else if (obj.da.EndsWith(LYU.D(44321)))
                        {
                            secondLast = obj.da[obj.da.Length - 2];
                            secondLastIndex = OGF.mo.IndexOf(secondLast);
                            if ((secondLastIndex % 4) != 0)
                                throw new System.FormatException();
                        }
                        data = Convert.FromBase64String(obj.da);
                    }
                }
                catch (System.FormatException formatError)
                {
                    error = formatError;
                    throw new System.Exception(LYU.D(44608), error);
                }
                length = data.Length - (flags / 8);
                body = new byte[length];
                System.Buffer.BlockCopy(data, 0, body, 0, length);
                signature = new byte[data.Length - length];
                System.Buffer.BlockCopy(data, length, signature, 0, signature.Length);
                return_v = D(body, signature, key);
                if (return_v)
                    obj.HD(body);
                else
                    throw new System.Exception(LYU.D(44822));
                return return_v;
            }
            catch (Exception ex)
            {
                IDU.D(ex, new object[] { obj, key, flags, data, thirdLast, thirdLastIndex, secondLast, secondLastIndex, error,
                    length, body, signature, return_v }
                );
                throw;
            }
        }

        /// <summary>
        /// Checks a signature against the hash of a key body.
        /// </summary>
        /// <param name="key">The key body.</param>
        /// <param name="mask">The signature.</param>
        /// <param name="flags">The key block.</param>
        /// <returns>True if the signature matches.</returns>
        internal static bool D(byte[] key, byte[] mask, byte[] flags)
        {
            byte[] decoded = default;
            byte[] expected = default;
            int index = default;
            bool result = default;
            try
            {
                decoded = MGF.O(mask, flags);
                expected = null;
                if (O(flags) <= 128)
                    expected = D(key);
                else
                    expected = D(key, 32771u);
                for (index = 0; index < expected.Length; index++)
                {
                    if (expected[index] != 0)
                        break;
                    expected[index] = (byte)(index + 1);
                }
                result = OGF.D(decoded, 0, expected, 0, expected.Length);
                return result;
            }
            catch (Exception ex)
            {
                IDU.N(ex, key, mask, flags, decoded, expected, index, result);
                throw;
            }
        }

        /// <summary>
        /// Creates an array of random non-zero bytes.
        /// </summary>
        /// <param name="size">The number of bytes.</param>
        /// <returns>The random bytes.</returns>
        internal static byte[] D(int size)
        {
            byte[] result = default;
            RNGCryptoServiceProvider rng = default;
            try
            {
                result = new byte[size];
                rng = new RNGCryptoServiceProvider();
                rng.GetNonZeroBytes(result);
                return result;
            }
            catch (Exception ex)
            {
                IDU.O(ex, size, result, rng);
                throw;
            }
        }

        /// <summary>
        /// Calculates the key size from a key block header.
        /// </summary>
        /// <param name="source">The key block.</param>
        /// <returns>The size.</returns>
        internal static int O(byte[] source)
        {
            try
            {
                return BitConverter.ToInt16(source, 1) * 2;
            }
            catch (Exception ex)
            {
                IDU.D(ex, source);
                throw;
            }
        }

        /// <summary>
        /// Joins two byte arrays into a Base64 string.
        /// </summary>
        /// <param name="value1">The first array.</param>
        /// <param name="value2">The second array.</param>
        /// <returns>The Base64 string.</returns>
        internal static string D(byte[] value1, byte[] value2)
        {
            byte[] combined = default;
            try
            {
                combined = new byte[value1.Length + value2.Length];
                value1.CopyTo(combined, 0);
                value2.CopyTo(combined, value1.Length);
                return Convert.ToBase64String(combined);
            }
            catch(Exception ex)
            {
                IDU.O(ex, value1, value2, combined);
                throw;
            }
        }

        /// <summary>
        /// Joins two byte arrays into a sectioned base-32 string.
        /// </summary>
        /// <param name="value1">The first array.</param>
        /// <param name="value2">The second array.</param>
        /// <param name="block_size">Characters per block.</param>
        /// <param name="pad">True to pad the last block.</param>
        /// <returns>The encoded string.</returns>
        internal static string D(byte[] value1, byte[] value2, int block_size, bool pad)
        {
            byte[] combined = default;
            string text = default;
            try
            {
                combined = new byte[value1.Length + value2.Length];
                value1.CopyTo(combined, 0);
                value2.CopyTo(combined, value1.Length);
                text = OGF.dor(combined);
                text = OGF.D(text, LYU.D(4411), block_size, pad);
                return text;
            }
            catch (Exception ex)
            {
                IDU.M(ex, value1, value2, block_size, pad, combined, text);
                throw;
            }
        }

        /// <summary>
        /// Builds a short identifier from every other byte of a hash.
        /// </summary>
        /// <param name="source">The source bytes.</param>
        /// <returns>The identifier.</returns>
        private static byte[] D(byte[] source)
        {
            byte[] hash = default, result = default;
            int skipped = default, index = default;
            try
            {
                hash = D(source, 32771u);
                result = new byte[7];
                skipped = 0;
                for (index = 0; index < (hash.Length - 2); index += 2)
                {
                    result[skipped] = hash[index];
                    skipped++;
                }
                return result;
            }
            catch (Exception ex)
            {
                IDU.U(ex, source, hash, result, skipped, index);
                throw;
            }
        }

        /// <summary>
        /// Creates the signature for a key body.
        /// </summary>
        /// <param name="value1">The key block.</param>
        /// <param name="value2">The key body.</param>
        /// <returns>The signature.</returns>
        internal static byte[] dpb(byte[] value1, byte[] value2)
        {
            byte[] digest = default;
            int index = default;
            byte[] result = default;
            try
            {
                digest = null;
                if (O(value1) <= 128)
                    digest = D(value2);
                else
                    digest = D(value2, 32771u);
                for (index = 0; index < digest.Length; index++)
                {
                    if (digest[index] != 0)
                        break;
                    digest[index] = (byte)(index + 1);
                }
                result = MGF.D(digest, value1);
                return result;
            }
            catch (Exception ex)
            {
                IDU.U(ex, value1, value2, digest, index, result);
                throw;
            }
        }

        /// <summary>
        /// Reads a key block and returns its bytes.
        /// </summary>
        /// <param name="value">The source bytes.</param>
        /// <returns>The key block bytes.</returns>
        internal static byte[] dpa(byte[] value)
        {
            PGF block = default;
            try
            {
                block = PGF.D(value);
                return block.O();
            }
            catch (Exception ex)
            {
                IDU.J(ex, value, block);
                throw;
            }
        }
    }
}
