/*
 * Signs and verifies license codes. A code is the payload bytes followed by a signature whose byte
 * length is the key size divided by 8, written as Base64 or, when the key size is 64, in the text
 * form that QBJ.TY decodes and QBJ.IY encodes. Signing and checking both hash the payload with
 * Md5Digest, cut down to a 7-byte hash for keys of at most 128 bits. Leading zero bytes of the
 * hash are replaced by 1, 2, 3 and so on, and the result goes through SBJ.M with the private key
 * or is compared with SBJ.D's output for the public key. VerifyLicenseCode hands the payload to
 * the code object through TP only after the signature matches.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace A
{
    internal class LicenseSignature
    {
        internal static byte[] ComputeHash(string message, uint digest)
        {
            // Returns null without hashing when QBJ.JY accepts the message; otherwise the UTF-8
            // bytes are hashed.
            if (QBJ.JY(message))
            {
                return null;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            return LicenseSignature.ComputeHash(bytes, digest);
        }

        internal static byte[] ComputeHash(byte[] message, uint digest)
        {
            return LicenseSignature.ComputeHash(new byte[][]
            {
                message
            }, digest);
        }

        /// <summary>
        /// Feeds every array in order into one running digest, so hashing {a, b} gives the same
        /// result as hashing a with b appended. Digest 32772 selects SHA-1 (20 bytes); any other
        /// value, including the 32771 passed elsewhere in this class, selects Md5Digest (16 bytes).
        /// </summary>
        internal static byte[] ComputeHash(byte[][] messages, uint digest)
        {
            byte[] array = null;
            if (digest == 32772u)
            {
                HashAlgorithm hashAlgorithm = SHA1.Create();
                foreach (byte[] array2 in messages)
                {
                    hashAlgorithm.TransformBlock(array2, 0, array2.Length, array2, 0);
                }
                // TransformFinalBlock is given zero bytes here only to close the hash; it still
                // indexes messages[0], so at least one message is required.
                hashAlgorithm.TransformFinalBlock(messages[0], 0, 0);
                array = hashAlgorithm.Hash;
            }
            else
            {
                Md5Digest md5 = new Md5Digest();
                array = new byte[16];
                foreach (byte[] array3 in messages)
                {
                    md5.BlockUpdate(array3, 0, array3.Length);
                }
                md5.DoFinal(array, 0);
            }
            return array;
        }

        internal static bool VerifyLicenseCode(XFJ code, byte[] publicKey)
        {
            // Key size in bits, read from the public key blob; it decides both the text decoding
            // and how many trailing bytes are signature.
            int num = LicenseSignature.GetKeySize(publicKey);
            byte[] array = null;
            try
            {
                if (num == 64)
                {
                    array = QBJ.TY(code.S);
                }
                else
                {
                    // Padding is checked before decoding. With "==", the last data character must
                    // have a QBJ.M index divisible by 16. With "=", the index must be divisible by
                    // 4. Codes that fail either check are rejected as malformed.
                    if (code.S.EndsWith("=="))
                    {
                        char c = code.S[code.S.Length - 3];
                        if (QBJ.M.IndexOf(c) % 16 != 0)
                        {
                            throw new FormatException();
                        }
                    }
                    else if (code.S.EndsWith("="))
                    {
                        char c2 = code.S[code.S.Length - 2];
                        if (QBJ.M.IndexOf(c2) % 4 != 0)
                        {
                            throw new FormatException();
                        }
                    }
                    array = Convert.FromBase64String(code.S);
                }
            }
            catch (FormatException inner)
            {
                // A format error from either decoder is rethrown as a plain Exception that carries
                // the original as its inner exception.
                throw new Exception("The license code is malformed - license code in Base64 or Base32(for short license codes) format expected.", inner);
            }
            // The last num/8 bytes are the signature and the rest is payload. Example: a 512-bit
            // key and a 100-byte decoded code give 64 signature bytes and 36 payload bytes.
            int num2 = array.Length - num / 8;
            byte[] array2 = new byte[num2];
            Buffer.BlockCopy(array, 0, array2, 0, num2);
            byte[] array3 = new byte[array.Length - num2];
            Buffer.BlockCopy(array, num2, array3, 0, array3.Length);
            bool flag = LicenseSignature.VerifySignature(array2, array3, publicKey);
            if (flag)
            {
                // Only a verified payload reaches code.TP. A failed check throws, so this method
                // returns true or throws and never returns false.
                code.TP(array2);
            }
            else
            {
                throw new Exception("Cryptographic validation failed - license code is invalid or license code may be generated from a different license project (.licproj).");
            }
            return flag;
        }

        internal static bool VerifySignature(byte[] blocks, byte[] signature, byte[] publicKey)
        {
            // Runs the signature through SBJ.D with the public key. It then rebuilds the hash
            // exactly as Sign does, and QBJ.ZZ checks it against a over the hash's full length.
            byte[] a = SBJ.D(signature, publicKey);
            byte[] array = null;
            if (LicenseSignature.GetKeySize(publicKey) <= 128)
            {
                array = LicenseSignature.ComputeShortHash(blocks);
            }
            else
            {
                array = LicenseSignature.ComputeHash(blocks, 32771u);
            }
            // Leading zero bytes become their position plus one, up to the first nonzero byte.
            // Example: a hash starting 00 00 7F becomes 01 02 7F. Sign applies the same rule, and
            // the two must stay identical for codes to verify.
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] != 0)
                {
                    break;
                }
                array[i] = (byte)(i + 1);
            }
            return QBJ.ZZ(a, 0, array, 0, array.Length);
        }

        internal static byte[] GenerateRandomBytes(int length)
        {
            byte[] array = new byte[length];
            // GetNonZeroBytes fills the whole array, so no returned byte is 0.
            new RNGCryptoServiceProvider().GetNonZeroBytes(array);
            return array;
        }

        internal static int GetKeySize(byte[] publicKey)
        {
            // Reads a 16-bit value at byte offset 1 of the key blob, in machine byte order, and
            // doubles it. Example: a stored 256 gives a key size of 512.
            return BitConverter.ToInt16(publicKey, 1) * 2;
        }

        internal static string EncodeBase64(byte[] blocks, byte[] signature)
        {
            // Same layout that VerifyLicenseCode splits: payload first, signature last.
            byte[] array = new byte[blocks.Length + signature.Length];
            blocks.CopyTo(array, 0);
            signature.CopyTo(array, blocks.Length);
            return Convert.ToBase64String(array);
        }

        internal static string EncodeBase32(byte[] blocks, byte[] signature, int lineLength, bool display)
        {
            byte[] array = new byte[blocks.Length + signature.Length];
            blocks.CopyTo(array, 0);
            signature.CopyTo(array, blocks.Length);
            string text = QBJ.IY(array);
            // QBJ.WZ then breaks the encoded text up with "-", using lineLength and display.
            return QBJ.WZ(text, "-", lineLength, display);
        }

        private static byte[] ComputeShortHash(byte[] blocks)
        {
            // Reduces the 16-byte MD5 result to 7 bytes by taking the even indices 0, 2, ..., 12.
            // The loop bound Length - 2 = 14 stops before index 14, so exactly seven bytes are
            // filled.
            byte[] array = LicenseSignature.ComputeHash(blocks, 32771u);
            byte[] array2 = new byte[7];
            int num = 0;
            for (int i = 0; i < array.Length - 2; i += 2)
            {
                array2[num] = array[i];
                num++;
            }
            return array2;
        }

        internal static byte[] Sign(byte[] privateKey, byte[] blocks)
        {
            byte[] array = null;
            // The private key's size picks the short or full hash. This matches the choice
            // VerifySignature makes for a public key of the same size.
            if (LicenseSignature.GetKeySize(privateKey) <= 128)
            {
                array = LicenseSignature.ComputeShortHash(blocks);
            }
            else
            {
                array = LicenseSignature.ComputeHash(blocks, 32771u);
            }
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] != 0)
                {
                    break;
                }
                array[i] = (byte)(i + 1);
            }
            // SBJ.M applies the private key to the prepared hash. The encoders append the result
            // after the payload as the signature.
            byte[] array2 = SBJ.M(array, privateKey);
            return array2;
        }

        internal static byte[] ConvertKey(byte[] data)
        {
            BBJ key = BBJ.JY(data);
            return key.WY();
        }
    }
}
