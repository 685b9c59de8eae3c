/*
 * Computes a 16-byte MD5 digest of a byte stream, as the class summary states, using the standard
 * MD5 initial values and round functions. Bytes enter through Update or BlockUpdate and are packed
 * four at a time into little-endian words by ProcessWord. Every 16 words fill a 64-byte block,
 * which ProcessBlock compresses into the four chaining values. DoFinal must come last: it runs
 * Finish, which adds padding and the bit length, writes the chaining values out, then calls Reset
 * so the same instance can hash another message.
 */
using System.Runtime.CompilerServices;

namespace A
{
    /// <summary> Computes an MD5 message digest. </summary>
    internal class DVA
    {
        private static int sharedCounter;

        /// <summary>
        /// Holds up to four input bytes until they form a whole word; wordBufferOffset is how many
        /// are held, 0 to 3 between calls.
        /// </summary>
        private byte[] wordBuffer;
        private int wordBufferOffset;
        /// <summary>
        /// Total message bytes seen, counted both by Update and by the whole-word path of
        /// BlockUpdate; Finish reads it before padding so padding bytes are not part of the encoded
        /// length.
        /// </summary>
        private long byteCount;

        /// <summary>
        /// The 16 words (64 bytes) of the block being assembled; blockOffset is the next free
        /// index, and ProcessBlock consumes the block and zeroes it again.
        /// </summary>
        private readonly int[] block = new int[16];

        /// <summary>
        /// Chaining values carried from block to block: Reset sets them, each ProcessBlock adds its
        /// result to them, and DoFinal writes them out in A, B, C, D order.
        /// </summary>
        private int stateA;
        private int stateB;
        private int stateC;
        private int stateD;
        private int blockOffset;

        internal DVA()
        {
            wordBuffer = new byte[4];
            Reset();
        }

        /// <summary>
        /// Rotation amounts, four per round; the 16 steps of each round cycle through its four
        /// amounts.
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
        internal void Update(
            byte input)
        {
            wordBuffer[wordBufferOffset++] = input;
            // Four bytes make one word, so the word is handed on and the buffer restarts at zero.
            if (wordBufferOffset == wordBuffer.Length)
            {
                ProcessWord(wordBuffer, 0);
                wordBufferOffset = 0;
            }

            // This also counts the padding bytes that Finish pushes through Update, which is why
            // Finish captures the length first.
            byteCount++;
        }
        /** Update the digest with the specified bytes.
 * @param input   the input buffer containing the data.
 * @param inputOffset   the offset into the input buffer where the data starts.
 * @param length   the length of the data.
 */
        internal void BlockUpdate(
            byte[] input,
            int inputOffset,
            int length)
        {
            // fill the current word
            while ((wordBufferOffset != 0) && (length > 0))
            {
                // Feeds bytes one at a time until any partial word is complete, so that the direct
                // word reads below start on a word boundary; input must hold length bytes from
                // inputOffset.
                Update(input[inputOffset]);
                inputOffset++;
                length--;
            }

            // process whole words.
            while (length > wordBuffer.Length)
            {
                // Reads four bytes straight from input and bumps byteCount here because Update is
                // bypassed; the strict > leaves an exact last word to the byte loop, which still
                // processes it. Example: length 10 with an empty buffer reads two words (10 > 4,
                // then 6 > 4) and leaves 2 bytes for Update.
                ProcessWord(input, inputOffset);
                inputOffset += wordBuffer.Length;
                length -= wordBuffer.Length;
                byteCount += wordBuffer.Length;
            }

            // load in the remainder.
            while (length > 0)
            {
                Update(input[inputOffset]);
                inputOffset++;
                length--;
            }
        }
        /** Pad the message, append its length and process the last block.
 */
        internal void Finish()
        {
            // append the 0x80 padding byte, then zeros up to a word boundary
            long bitLength = byteCount << 3;
            // bitLength was taken before this byte is counted; shifting left by 3 multiplies by 8,
            // so a 3-byte message gives 24.
            Update((byte)128);

            // Zero bytes complete the current word; if the 0x80 byte itself completed it, the loop
            // does not run.
            while (wordBufferOffset != 0)
            {
                Update((byte)0);
            }

            // add the length in bits
            ProcessLength(bitLength);

            // Words between the last data word and word 14 are already zero, because Reset and
            // ProcessBlock leave the block cleared, so they serve as the zero padding.
            ProcessBlock();
        }
        /** Process a single array of 4 little-endian bytes to produce an integer value
         * for placement in the intermediate hash buffer.
         */
        internal void ProcessWord(
            byte[] input,
            int inputOffset)
        {
            // Little-endian packing puts the first byte lowest, so bytes 01 02 03 04 become
            // 0x04030201.
            block[blockOffset++] = input[inputOffset] & 255 | (input[inputOffset + 1] & 255) << 8 | (input[inputOffset + 2] & 255) << 16 | (input[inputOffset + 3] & 255) << 24;

            // A full 16-word block is compressed at once, which also resets blockOffset to 0.
            if (blockOffset == 16)
            {
                ProcessBlock();
            }
        }
        /** adds a 64 bit length value to the hash input.
         */
        internal void ProcessLength(
            long bitLength)
        {
            // With 15 words used, word 14 is taken, so the block is compressed with word 15 still
            // zero and the length goes into a fresh block. Example: a 56-byte message fills 14
            // words, the 0x80 word makes 15, and the length lands in a second block.
            if (blockOffset > 14)
            {
                ProcessBlock();
            }

            // Low 32 bits go into word 14 and high 32 bits into word 15, keeping the little-endian
            // order used for the words.
            block[14] = (int)(uint)bitLength;
            block[15] = (int)(bitLength >> 32);
        }
        /** Write an integer as 4 little-endian bytes.
 */
        private void UnpackWord(
            int word,
            byte[] output,
            int outputOffset)
        {
            // Lowest byte first; each cast keeps only the low 8 bits of the shifted value.
            output[outputOffset] = (byte)word;
            output[outputOffset + 1] = (byte)(word >> 8);
            output[outputOffset + 2] = (byte)(word >> 16);
            output[outputOffset + 3] = (byte)(word >> 24);
        }
        /** Produce the final digest value.
         * @param output the array the digest is to be copied into.
         * @param outputOffset the offset into the output array the digest is to start at.
         */
        internal int DoFinal(
            byte[] output,
            int outputOffset)
        {
            // Finish compresses the final block, so the state fields hold the finished digest
            // before they are written.
            Finish();

            UnpackWord(stateA, output, outputOffset);
            UnpackWord(stateB, output, outputOffset + 4);
            UnpackWord(stateC, output, outputOffset + 8);
            UnpackWord(stateD, output, outputOffset + 12);

            // output needs 16 bytes starting at outputOffset; the Reset leaves the instance ready
            // for a new message.
            Reset();

            return 16;
        }
        /** start the digest off again. */
        internal void Reset()
        {
            byteCount = 0;
            wordBufferOffset = 0;
            System.Array.Clear(wordBuffer, 0, wordBuffer.Length);

            // Standard MD5 starting chaining values, written as signed ints.
            stateA = 1732584193;
            stateB = -271733879;
            stateC = -1732584194;
            stateD = 271733878;
            blockOffset = 0;

            // Clearing the block matters because Finish depends on unused words being zero.
            for (int i = 0; i != block.Length; i++)
            {
                block[i] = 0;
            }
        }
        private int RotateLeft(
            int x,
            int n)
        {
            // Casting to uint makes the right shift logical, so the sign bit is not copied in; for
            // example 0x80000001 rotated by 1 gives 3.
            return (x << n) | (int)((uint)x >> (32 - n));
        }
        private int F(
            int u,
            int v,
            int w)
        {
            // Bitwise choice: each bit comes from v where u is 1 and from w where u is 0.
            return u & v |
                ~u & w;
        }
        private int G(
            int u,
            int v,
            int w)
        {
            // Bitwise choice: each bit comes from u where w is 1 and from v where w is 0.
            return u & w |
                v & ~w;
        }
        private int H(
            int u,
            int v,
            int w)
        {
            // Each result bit is the parity of the three input bits.
            return u ^ v ^ w;
        }
        private int K(
            int u,
            int v,
            int w)
        {
            // Each result bit is v XOR (u OR NOT w).
            return v ^ (u | ~w);
        }
        internal void ProcessBlock()
        {
            // Work on copies so the chaining values change only once all 64 steps are done.
            int a = stateA;
            int b = stateB;
            int c = stateC;
            int d = stateD;
            // Each step adds a round function, one message word and a fixed constant, rotates the
            // sum, then adds the following variable; the updated variable cycles a, d, c, b.
            // Additions rely on 32-bit wraparound. Round 1 takes words 0 to 15 in order.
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

            // Round 2 uses G and takes words starting at 1 and stepping by 5 modulo 16: 1, 6, 11,
            // 0, 5 and so on.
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

            // Round 3 uses H and takes words starting at 5 and stepping by 3 modulo 16: 5, 8, 11,
            // 14, 1 and so on.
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

            // Round 4 uses K and takes words starting at 0 and stepping by 7 modulo 16: 0, 7, 14,
            // 5, 12 and so on.
            a = RotateLeft(a + K(b, c, d) + block[0] + -198630844, S41) + b;
            d = RotateLeft(d + K(a, b, c) + block[7] + 1126891415, S42) + a;
            c = RotateLeft(c + K(d, a, b) + block[14] + -1416354905, S43) + d;
            b = RotateLeft(b + K(c, d, a) + block[5] + -57434055, S44) + c;

            a = RotateLeft(a + K(b, c, d) + block[12] + 1700485571, S41) + b;
            d = RotateLeft(d + K(a, b, c) + block[3] + -1894986606, S42) + a;
            c = RotateLeft(c + K(d, a, b) + block[10] + -1051523, S43) + d;
            b = RotateLeft(b + K(c, d, a) + block[1] + -2054922799, S44) + c;

            a = RotateLeft(a + K(b, c, d) + block[8] + 1873313359, S41) + b;
            d = RotateLeft(d + K(a, b, c) + block[15] + -30611744, S42) + a;
            c = RotateLeft(c + K(d, a, b) + block[6] + -1560198380, S43) + d;
            b = RotateLeft(b + K(c, d, a) + block[13] + 1309151649, S44) + c;

            a = RotateLeft(a + K(b, c, d) + block[4] + -145523070, S41) + b;
            d = RotateLeft(d + K(a, b, c) + block[11] + -1120210379, S42) + a;
            c = RotateLeft(c + K(d, a, b) + block[2] + 718787259, S43) + d;
            b = RotateLeft(b + K(c, d, a) + block[9] + -343485551, S44) + c;

            // Feed-forward: the round results are added to the previous chaining values rather
            // than replacing them.
            stateA += a;
            stateB += b;
            stateC += c;
            stateD += d;

            // Clearing the block lets the next block start empty and gives Finish the zero words
            // its padding relies on.
            blockOffset = 0;
            for (int i = 0; i != block.Length; i++)
            {
                block[i] = 0;
            }
        }
    }
}
