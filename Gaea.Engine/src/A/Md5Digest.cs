/*
 * Computes an MD5 digest incrementally. Input bytes collect in a 4-byte word buffer, and each full
 * word is packed little-endian into a 16-word block. Each full block runs four rounds of 16 steps
 * that fold into the running state h1 to h4. BlockUpdate first drains any partial word byte by
 * byte, then reads whole words straight from the input, then buffers the tail. DoFinal pads the
 * input, appends the bit length, writes the state as 16 bytes and resets. All state lives in
 * instance fields, so one instance must be fed by one caller at a time and DoFinal ends each
 * message.
 */
using System;

namespace A
{
    internal class Md5Digest
    {
        /// <summary>
        /// Holds up to three bytes of an unfinished word between calls; wordBufferOffset counts how
        /// many.
        /// </summary>
        private byte[] wordBuffer;
        private int wordBufferOffset;
        /// <summary>
        /// Total bytes fed since the last Reset; Finish converts it to the bit length.
        /// </summary>
        private long byteCount;
        /// <summary>
        /// The four running state words. Every block's result is added into them, and together they
        /// form the digest.
        /// </summary>
        private int h1;
        private int h2;
        private int h3;
        private int h4;
        /// <summary>
        /// Number of words already in block; reaching 16 triggers ProcessBlock.
        /// </summary>
        private int blockOffset;
        private int[] block = new int[16];

        internal Md5Digest()
        {
            wordBuffer = new byte[4];
            Reset();
        }

        /// <summary>
        /// Left-rotate amounts per step: S1x serve round one, S2x round two and so on, each round
        /// cycling through its four values.
        /// </summary>
        private static readonly int S11 = 7;
        private static readonly int S12 = 12;
        private static readonly int S13 = 17;
        private static readonly int S14 = 22;
        private static readonly int S21 = 5;
        private static readonly int S22 = 9;
        private static readonly int S23 = 14;
        private static readonly int S24 = 20;
        private static readonly int S31 = 4;
        private static readonly int S32 = 11;
        private static readonly int S33 = 16;
        private static readonly int S34 = 23;
        private static readonly int S41 = 6;
        private static readonly int S42 = 10;
        private static readonly int S43 = 15;
        private static readonly int S44 = 21;

        internal void Update(byte input)
        {
            // Stores the byte, and once four bytes are buffered passes them to ProcessWord as one
            // word.
            byte[] array = wordBuffer;
            int num = wordBufferOffset;
            wordBufferOffset = num + 1;
            array[num] = input;
            if (wordBufferOffset == wordBuffer.Length)
            {
                ProcessWord(wordBuffer, 0);
                wordBufferOffset = 0;
            }
            byteCount++;
        }

        internal void BlockUpdate(byte[] input, int offset, int length)
        {
            // Finishing a partial word first leaves the word buffer empty, so whole words can be
            // read directly from input in the next loop.
            while (wordBufferOffset != 0 && length > 0)
            {
                Update(input[offset++]);
                length--;
            }
            // Uses > rather than >=, so a final exact word goes through Update instead, with the
            // same result. Example: 10 bytes with an empty buffer give two direct words (8 bytes),
            // then 2 buffered bytes.
            while (length > wordBuffer.Length)
            {
                ProcessWord(input, offset);
                offset += wordBuffer.Length;
                length -= wordBuffer.Length;
                // byteCount is advanced here because these words bypass Update, which does the
                // counting otherwise.
                byteCount += (long)wordBuffer.Length;
            }
            while (length > 0)
            {
                Update(input[offset++]);
                length--;
            }
        }

        /// <summary>
        /// Example for an empty message: bitLength is 0, and the 0x80 byte plus three zeros form
        /// word 0. The length fills words 14 and 15 with 0, and a single block is hashed.
        /// </summary>
        internal void Finish()
        {
            // The length is taken before padding so the padding bytes are not counted.
            long bitLength = byteCount << 3;
            // Appends the 0x80 marker byte, then zero bytes until the current word is complete.
            Update(128);
            while (wordBufferOffset != 0)
            {
                Update(0);
            }
            ProcessLength(bitLength);
            ProcessBlock();
        }

        internal void ProcessWord(byte[] input, int offset)
        {
            int[] array = block;
            int num = blockOffset;
            blockOffset = num + 1;
            // Little-endian packing: bytes 01 02 03 04 become the word 0x04030201.
            array[num] = (((int)input[offset] & 255) | ((int)(input[offset + 1] & byte.MaxValue) << 8) | ((int)(input[offset + 2] & byte.MaxValue) << 16) | ((int)(input[offset + 3] & byte.MaxValue) << 24));
            if (blockOffset == 16)
            {
                ProcessBlock();
            }
        }

        internal void ProcessLength(long bitLength)
        {
            // Words 14 and 15 must be free for the length. If the block already holds 15 words, it
            // is hashed first and the length goes into the fresh zeroed block.
            if (blockOffset > 14)
            {
                ProcessBlock();
            }
            // Low 32 bits go into word 14 and high 32 bits into word 15. Example: 3 bytes of input
            // give bitLength 24, so block[14] = 24 and block[15] = 0.
            block[14] = (int)(bitLength & 0xFFFFFFFFL);
            block[15] = (int)((ulong)bitLength >> 32);
        }

        private void UnpackWord(int word, byte[] output, int offset)
        {
            // Writes the word lowest byte first, the reverse of ProcessWord's packing.
            output[offset] = (byte)word;
            output[offset + 1] = (byte)((uint)word >> 8);
            output[offset + 2] = (byte)((uint)word >> 16);
            output[offset + 3] = (byte)((uint)word >> 24);
        }

        internal int DoFinal(byte[] output, int offset)
        {
            // After Finish hashes the last block, h1 to h4 are the digest. Reset then clears
            // everything so the instance can hash a new message.
            Finish();
            UnpackWord(h1, output, offset);
            UnpackWord(h2, output, offset + 4);
            UnpackWord(h3, output, offset + 8);
            UnpackWord(h4, output, offset + 12);
            Reset();
            // Always 16, the number of bytes written; output needs 16 free bytes from offset.
            return 16;
        }

        internal void Reset()
        {
            byteCount = 0L;
            wordBufferOffset = 0;
            Array.Clear(wordBuffer, 0, wordBuffer.Length);
            // Fixed starting values for the four state words; every message begins from them.
            h1 = 1732584193;
            h2 = -271733879;
            h3 = -1732584194;
            h4 = 271733878;
            blockOffset = 0;
            for (int i = 0; i != block.Length; i++)
            {
                block[i] = 0;
            }
        }

        private int RotateLeft(int value, int bits)
        {
            // The unsigned shift keeps sign bits from leaking into the wrapped-around part. Here
            // bits is always between 4 and 23.
            return (value << bits) | (int)((uint)value >> 32 - bits);
        }

        private int F(int u, int v, int w)
        {
            // Round one selector: each set bit of u takes the bit from v, and each clear bit takes
            // it from w.
            return (u & v) | (~u & w);
        }

        private int G(int u, int v, int w)
        {
            // Round two selector: each set bit of w takes the bit from u, and each clear bit takes
            // it from v.
            return (u & w) | (v & ~w);
        }

        private int H(int u, int v, int w)
        {
            // Round three mixes the three words by bitwise parity.
            return u ^ v ^ w;
        }

        private int I(int u, int v, int w)
        {
            return v ^ (u | ~w);
        }

        internal void ProcessBlock()
        {
            // Works on local copies so all 64 steps run from this block's starting state; the
            // results are added back into h1 to h4 at the end.
            int a = h1;
            int b = h2;
            int c = h3;
            int d = h4;

            // Round one takes block words 0 to 15 in order. Each step adds a function of three
            // state words, one block word and a constant, rotates the sum, and then adds the
            // neighbouring state word.
            a = RotateLeft(a + F(b, c, d) + block[0] + -680876936, S11) + b;
            d = RotateLeft(d + F(a, b, c) + block[1] + -389564586, S12) + a;
            c = RotateLeft(c + F(d, a, b) + block[2] + 606105819, S13) + d;
            b = RotateLeft(b + F(c, d, a) + block[3] + -1044525330, S14) + c;
            a = RotateLeft(a + F(b, c, d) + block[4] + -176418897, S11) + b;
            d = RotateLeft(d + F(a, b, c) + block[5] + 1200080426, S12) + a;
            c = RotateLeft(c + F(d, a, b) + block[6] + -1473231341, S13) + d;
            b = RotateLeft(b + F(c, d, a) + block[7] + -45705983, S14) + c;
            a = RotateLeft(a + F(b, c, d) + block[8] + 1770035416, S11) + b;
            d = RotateLeft(d + F(a, b, c) + block[9] + -1958414417, S12) + a;
            c = RotateLeft(c + F(d, a, b) + block[10] + -42063, S13) + d;
            b = RotateLeft(b + F(c, d, a) + block[11] + -1990404162, S14) + c;
            a = RotateLeft(a + F(b, c, d) + block[12] + 1804603682, S11) + b;
            d = RotateLeft(d + F(a, b, c) + block[13] + -40341101, S12) + a;
            c = RotateLeft(c + F(d, a, b) + block[14] + -1502002290, S13) + d;
            b = RotateLeft(b + F(c, d, a) + block[15] + 1236535329, S14) + c;

            // Round two takes block words starting at 1 and stepping by 5 modulo 16: 1, 6, 11, 0,
            // 5 and so on.
            a = RotateLeft(a + G(b, c, d) + block[1] + -165796510, S21) + b;
            d = RotateLeft(d + G(a, b, c) + block[6] + -1069501632, S22) + a;
            c = RotateLeft(c + G(d, a, b) + block[11] + 643717713, S23) + d;
            b = RotateLeft(b + G(c, d, a) + block[0] + -373897302, S24) + c;
            a = RotateLeft(a + G(b, c, d) + block[5] + -701558691, S21) + b;
            d = RotateLeft(d + G(a, b, c) + block[10] + 38016083, S22) + a;
            c = RotateLeft(c + G(d, a, b) + block[15] + -660478335, S23) + d;
            b = RotateLeft(b + G(c, d, a) + block[4] + -405537848, S24) + c;
            a = RotateLeft(a + G(b, c, d) + block[9] + 568446438, S21) + b;
            d = RotateLeft(d + G(a, b, c) + block[14] + -1019803690, S22) + a;
            c = RotateLeft(c + G(d, a, b) + block[3] + -187363961, S23) + d;
            b = RotateLeft(b + G(c, d, a) + block[8] + 1163531501, S24) + c;
            a = RotateLeft(a + G(b, c, d) + block[13] + -1444681467, S21) + b;
            d = RotateLeft(d + G(a, b, c) + block[2] + -51403784, S22) + a;
            c = RotateLeft(c + G(d, a, b) + block[7] + 1735328473, S23) + d;
            b = RotateLeft(b + G(c, d, a) + block[12] + -1926607734, S24) + c;

            // Round three starts at word 5 and steps by 3 modulo 16: 5, 8, 11, 14, 1 and so on.
            a = RotateLeft(a + H(b, c, d) + block[5] + -378558, S31) + b;
            d = RotateLeft(d + H(a, b, c) + block[8] + -2022574463, S32) + a;
            c = RotateLeft(c + H(d, a, b) + block[11] + 1839030562, S33) + d;
            b = RotateLeft(b + H(c, d, a) + block[14] + -35309556, S34) + c;
            a = RotateLeft(a + H(b, c, d) + block[1] + -1530992060, S31) + b;
            d = RotateLeft(d + H(a, b, c) + block[4] + 1272893353, S32) + a;
            c = RotateLeft(c + H(d, a, b) + block[7] + -155497632, S33) + d;
            b = RotateLeft(b + H(c, d, a) + block[10] + -1094730640, S34) + c;
            a = RotateLeft(a + H(b, c, d) + block[13] + 681279174, S31) + b;
            d = RotateLeft(d + H(a, b, c) + block[0] + -358537222, S32) + a;
            c = RotateLeft(c + H(d, a, b) + block[3] + -722521979, S33) + d;
            b = RotateLeft(b + H(c, d, a) + block[6] + 76029189, S34) + c;
            a = RotateLeft(a + H(b, c, d) + block[9] + -640364487, S31) + b;
            d = RotateLeft(d + H(a, b, c) + block[12] + -421815835, S32) + a;
            c = RotateLeft(c + H(d, a, b) + block[15] + 530742520, S33) + d;
            b = RotateLeft(b + H(c, d, a) + block[2] + -995338651, S34) + c;

            // Round four starts at word 0 and steps by 7 modulo 16: 0, 7, 14, 5, 12 and so on.
            a = RotateLeft(a + I(b, c, d) + block[0] + -198630844, S41) + b;
            d = RotateLeft(d + I(a, b, c) + block[7] + 1126891415, S42) + a;
            c = RotateLeft(c + I(d, a, b) + block[14] + -1416354905, S43) + d;
            b = RotateLeft(b + I(c, d, a) + block[5] + -57434055, S44) + c;
            a = RotateLeft(a + I(b, c, d) + block[12] + 1700485571, S41) + b;
            d = RotateLeft(d + I(a, b, c) + block[3] + -1894986606, S42) + a;
            c = RotateLeft(c + I(d, a, b) + block[10] + -1051523, S43) + d;
            b = RotateLeft(b + I(c, d, a) + block[1] + -2054922799, S44) + c;
            a = RotateLeft(a + I(b, c, d) + block[8] + 1873313359, S41) + b;
            d = RotateLeft(d + I(a, b, c) + block[15] + -30611744, S42) + a;
            c = RotateLeft(c + I(d, a, b) + block[6] + -1560198380, S43) + d;
            b = RotateLeft(b + I(c, d, a) + block[13] + 1309151649, S44) + c;
            a = RotateLeft(a + I(b, c, d) + block[4] + -145523070, S41) + b;
            d = RotateLeft(d + I(a, b, c) + block[11] + -1120210379, S42) + a;
            c = RotateLeft(c + I(d, a, b) + block[2] + 718787259, S43) + d;
            b = RotateLeft(b + I(c, d, a) + block[9] + -343485551, S44) + c;

            // Additions wrap in int arithmetic. The block is then zeroed so the next block starts
            // empty, which ProcessLength relies on for words 14 and 15.
            h1 += a;
            h2 += b;
            h3 += c;
            h4 += d;
            blockOffset = 0;
            for (int i = 0; i != block.Length; i++)
            {
                block[i] = 0;
            }
        }
    }
}
