/*
 * Decrypts AES-CBC data in software and serves it as a stream crypto transform. ManagedAes holds
 * the key size, mode and padding settings, and CreateDecryptor passes the key, IV and padding to a
 * new DecryptorTransform; encrypting always throws. The S-box, inverse S-box, round constants and
 * InvMixColumns tables are computed once from GF(2^8) arithmetic, and every transform reads them.
 * Each transform expands its key into round keys and decrypts block by block, XORing with the
 * previous ciphertext block. It keeps that chaining state across calls, so one instance serves one
 * message, fed through TransformBlock and then TransformFinalBlock once.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// Software AES decryptor: AES in CBC mode with 128-, 192- or 256-bit keys, removing the padding from the last block.
/// Encryption is not supported.
/// </summary>
internal sealed class ManagedAes : SymmetricAlgorithm
{
    public ManagedAes()
    {
        // Sizes from 128 to 256 in steps of 64 allow exactly 128-, 192- and 256-bit keys, while
        // the block size is fixed at 128 bits.
        LegalKeySizesValue = [new KeySizes(128, 256, 64)];
        LegalBlockSizesValue = [new KeySizes(128, 128, 0)];
        BlockSizeValue = 128;
        // With this default, GenerateKey produces 32 bytes.
        KeySizeValue = 256;
        ModeValue = CipherMode.CBC;
        PaddingValue = PaddingMode.PKCS7;
        FeedbackSizeValue = 128;
    }

    /// <summary>This class is decrypt-only.</summary>
    public override ICryptoTransform CreateEncryptor(byte[]? rgbKey, byte[]? rgbIV) =>
        throw new NotSupportedException("ManagedAes decrypts only.");

    /// <summary>Creates a CBC decryptor over one 16-byte IV.</summary>
    public override ICryptoTransform CreateDecryptor(byte[]? rgbKey, byte[]? rgbIV)
    {
        // Key length isn't checked here; a length other than 16, 24 or 32 fails in the
        // DecryptorTransform constructor with a CryptographicException.
        if (rgbKey is null)
            throw new ArgumentNullException("key");
        if (rgbIV is null)
            throw new ArgumentNullException("iv");
        // Mode and padding are read when this is called, so changing them later doesn't affect a
        // decryptor already created.
        if (ModeValue != CipherMode.CBC)
            throw new CryptographicException("Only CBC mode is supported.");
        return new DecryptorTransform(rgbKey, rgbIV, PaddingValue);
    }

    /// <summary>Generates a fresh 16-byte IV.</summary>
    public override void GenerateIV() => IVValue = Bytes(16);

    /// <summary>Generates a fresh key of `KeySize` bits.</summary>
    public override void GenerateKey() => KeyValue = Bytes(KeySizeValue / 8);

    private static byte[] Bytes(int count)
    {
        var buf = new byte[count];
        // Fills the buffer from the platform's cryptographic random generator.
        RandomNumberGenerator.Fill(buf);
        return buf;
    }

    // ——————————————————— AES core (decrypt only) ———————————————————
    // Forward S-box, inverse S-box, round constants, and the InvMixColumns multiplication tables, all derived once at startup.
    private static readonly byte[] Sbox = CreateSbox();
    /// <summary>
    /// Static initializers run in textual order, so Sbox is built before InvSbox reads it.
    /// </summary>
    private static readonly byte[] InvSbox = CreateInverseSbox(Sbox);
    private static readonly byte[] Rcon = CreateRcon();
    /// <summary>
    /// The four constants are the InvMixColumns coefficients, so each field multiplication in a
    /// round becomes one table lookup.
    /// </summary>
    private static readonly byte[] Table0 = CreateTable(0x0E);
    private static readonly byte[] Table1 = CreateTable(0x09);
    private static readonly byte[] Table2 = CreateTable(0x0D);
    private static readonly byte[] Table3 = CreateTable(0x0B);

    /// <summary>Builds the inverse S-box by reading it off the forward S-box.</summary>
    private static byte[] CreateInverseSbox(byte[] sbox)
    {
        var inverse = new byte[256];
        for (var i = 0; i < 256; i++)
            inverse[sbox[i]] = (byte)i;
        return inverse;
    }

    /// <summary>Derives the forward S-box: GF(2^8) multiplicative inverse followed by the standard affine transform.</summary>
    private static byte[] CreateSbox()
    {
        var sbox = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            var inverse = Inverse((byte)i);
            byte value = inverse;
            // Each shift pair rotates the byte left within 8 bits, because the byte cast drops the
            // overflow. XORing the inverse with its rotations by 1 to 4 and then with 0x63 gives
            // the affine step. For i = 0 the inverse and all its rotations are 0, so sbox[0] is
            // 0x63.
            value ^= (byte)((inverse << 4) | (inverse >> 4));
            value ^= (byte)((inverse << 1) | (inverse >> 7));
            value ^= (byte)((inverse << 2) | (inverse >> 6));
            value ^= (byte)((inverse << 3) | (inverse >> 5));
            value ^= 0x63;
            sbox[i] = value;
        }
        return sbox;
    }

    /// <summary>Generates the 10 AES round constants.</summary>
    private static byte[] CreateRcon()
    {
        var rcon = new byte[10];
        byte value = 1;
        for (var i = 0; i < rcon.Length; i++)
        {
            rcon[i] = value;
            // Repeated doubling gives 0x01, 0x02 … 0x80, then wraps to 0x1B and 0x36: ten values,
            // enough for the key schedule of every key size here.
            value = Multiply(value, 0x02);
        }
        return rcon;
    }

    /// <summary>Generates one of the four InvMixColumns lookup tables: every byte value multiplied by a fixed constant.</summary>
    private static byte[] CreateTable(byte constant)
    {
        var table = new byte[256];
        for (var i = 0; i < 256; i++)
            table[i] = Multiply((byte)i, constant);
        return table;
    }

    /// <summary>GF(2^8) multiplicative inverse — the nonlinear half of the AES S-box.</summary>
    private static byte Inverse(byte value)
    {
        if (value == 0)
            return 0;
        // Tries each nonzero candidate until the product is 1. Every nonzero field element has an
        // inverse, so the fallback return is reached only for no input.
        for (var b = 1; b < 256; b++)
            if (Multiply(value, (byte)b) == 1)
                return (byte)b;
        return 0;
    }

    /// <summary>GF(2^8) multiplication modulo the AES polynomial.</summary>
    private static byte Multiply(byte a, byte b)
    {
        int value = a;
        int multiplier = b;
        var product = 0;
        // Shift-and-add: each set bit of the multiplier XORs in the current value, which is then
        // doubled.
        while (multiplier != 0)
        {
            if ((multiplier & 1) != 0)
                product ^= value;
            var carry = (value & 0x80) != 0;
            value = (value << 1) & 0xFF;
            // Doubling past 8 bits reduces by the AES polynomial. For example, Multiply(0x80,
            // 0x02) skips bit 0, turns value into 0x1B, then adds it for bit 1, giving 0x1B.
            if (carry)
                value ^= 0x1B;
            multiplier >>= 1;
        }
        return (byte)product;
    }

    /// <summary>CBC decrypting transform; when padding is in use, the last block is held back until the final call.</summary>
    private sealed class DecryptorTransform : ICryptoTransform
    {
        private readonly byte[] roundKeys;
        private readonly int rounds;
        private readonly PaddingMode padding;
        /// <summary>
        /// Set while heldBlock holds a ciphertext block not yet decrypted, kept back because it may
        /// carry padding that only TransformFinalBlock removes.
        /// </summary>
        private bool hasHeldBlock;
        /// <summary>
        /// Starts as the IV and afterwards always holds the last ciphertext block decrypted, which
        /// carries the CBC chain across calls.
        /// </summary>
        private readonly byte[] previous = new byte[16];
        private readonly byte[] cipherBlock = new byte[16];
        private readonly byte[] state = new byte[16];
        private readonly byte[] heldBlock = new byte[16];

        public DecryptorTransform(byte[] key, byte[] iv, PaddingMode padding)
        {
            if (key.Length != 16 && key.Length != 24 && key.Length != 32)
                throw new CryptographicException("Invalid key size.");
            if (iv.Length != 16)
                throw new CryptographicException("Invalid initialization vector size.");
            this.padding = padding;
            // 16-, 24- and 32-byte keys give 10, 12 and 14 rounds.
            rounds = key.Length / 4 + 6;
            roundKeys = ExpandKey(key, rounds);
            Buffer.BlockCopy(iv, 0, previous, 0, 16);
        }

        /// <summary>
        /// Chaining and held-block state belong to one message, so the transform can't restart.
        /// </summary>
        public bool CanReuseTransform => false;

        public bool CanTransformMultipleBlocks => true;

        public int InputBlockSize => 16;

        public int OutputBlockSize => 16;

        public void Dispose()
        {
            // Zeroes the expanded key and chaining block in place.
            Array.Clear(roundKeys, 0, roundKeys.Length);
            Array.Clear(previous, 0, previous.Length);
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (inputCount % 16 != 0)
                throw new CryptographicException("Input length is not a whole number of blocks.");
            if (inputCount == 0)
                return 0;
            if (!RemovesPadding)
                return DecryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);

            // For example, a first call with 48 bytes decrypts 32 bytes, holds the third block and
            // returns 32. A second call with 32 bytes writes the held block, then its first block,
            // and returns 32. Decrypting the held block first keeps the CBC chain in ciphertext
            // order.
            var written = 0;
            if (hasHeldBlock)
            {
                // Output runs one block ahead of input, so a shared buffer is read from a copy.
                if (ReferenceEquals(inputBuffer, outputBuffer))
                {
                    var copy = new byte[inputCount];
                    Buffer.BlockCopy(inputBuffer, inputOffset, copy, 0, inputCount);
                    inputBuffer = copy;
                    inputOffset = 0;
                }
                written += DecryptBlocks(heldBlock, 0, 16, outputBuffer, outputOffset);
            }
            written += DecryptBlocks(inputBuffer, inputOffset, inputCount - 16, outputBuffer, outputOffset + written);
            Buffer.BlockCopy(inputBuffer, inputOffset + inputCount - 16, heldBlock, 0, 16);
            hasHeldBlock = true;
            return written;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            // A held block exists only in padding-removing modes.
            var held = RemovesPadding && hasHeldBlock ? 16 : 0;
            var total = held + inputCount;
            // Empty input with nothing held gives an empty result, without any padding check.
            if (total == 0)
                return new byte[0];

            var output = new byte[total];
            var written = 0;
            if (held != 0)
            {
                written += DecryptBlocks(heldBlock, 0, 16, output, 0);
                hasHeldBlock = false;
            }
            // A count that isn't a whole number of blocks throws inside DecryptBlocks.
            if (inputCount != 0)
                DecryptBlocks(inputBuffer, inputOffset, inputCount, output, written);
            if (!RemovesPadding)
                return output;

            // The last plaintext byte is read as the pad length. A final block ending in 0x04
            // drops four bytes. Only this byte is checked, against 1..16 and the output length.
            int pad = output[output.Length - 1];
            if (pad <= 0 || pad > 16 || pad > output.Length)
                throw new CryptographicException("Invalid padding.");
            var plain = new byte[output.Length - pad];
            Buffer.BlockCopy(output, 0, plain, 0, plain.Length);
            return plain;
        }

        private bool RemovesPadding => padding != PaddingMode.None && padding != PaddingMode.Zeros;

        /// <summary>Decrypts whole blocks in CBC mode, chaining through the previous ciphertext block.</summary>
        private int DecryptBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            if (count % 16 != 0)
                throw new CryptographicException("Input length is not a whole number of blocks.");
            var written = 0;
            for (var position = 0; position < count; position += 16)
            {
                // Copying the ciphertext aside first keeps it for chaining at the end of the loop
                // even when output and input are the same buffer.
                Buffer.BlockCopy(input, inputOffset + position, cipherBlock, 0, 16);
                Buffer.BlockCopy(cipherBlock, 0, state, 0, 16);
                DecryptBlock(state);
                for (var i = 0; i < 16; i++)
                    output[outputOffset + written + i] = (byte)(state[i] ^ previous[i]);
                Buffer.BlockCopy(cipherBlock, 0, previous, 0, 16);
                written += 16;
            }
            return written;
        }

        /// <summary>AES key expansion: word i = word (i-nk) XOR'd with a derived previous word (S-boxed + Rcon when i is at a key-length boundary).</summary>
        private static byte[] ExpandKey(byte[] key, int roundCount)
        {
            var nk = key.Length / 4;
            // Schedule size is 44, 52 or 60 words, one four-word round key per round plus the
            // initial one.
            var totalWords = 4 * (roundCount + 1);
            var words = new byte[totalWords * 4];
            Buffer.BlockCopy(key, 0, words, 0, key.Length);
            var temp = new byte[4];
            for (var i = nk; i < totalWords; i++)
            {
                Buffer.BlockCopy(words, (i - 1) * 4, temp, 0, 4);
                // At each multiple of nk the previous word is rotated, substituted and XORed with
                // a round constant. Its index i / nk - 1 peaks at 9, for AES-128 at i = 40.
                if (i % nk == 0)
                {
                    var rotated = temp[0];
                    temp[0] = Sbox[temp[1]];
                    temp[1] = Sbox[temp[2]];
                    temp[2] = Sbox[temp[3]];
                    temp[3] = Sbox[rotated];
                    temp[0] ^= Rcon[i / nk - 1];
                }
                else if (nk > 6 && i % nk == 4)
                {
                    // Only 256-bit keys (nk = 8) take this extra SubWord at the fourth word of
                    // each group.
                    for (var position = 0; position < 4; position++)
                        temp[position] = Sbox[temp[position]];
                }
                for (var column = 0; column < 4; column++)
                    words[i * 4 + column] = (byte)(words[(i - nk) * 4 + column] ^ temp[column]);
            }
            return words;
        }

        /// <summary>The AES inverse cipher for one block, in place.</summary>
        private void DecryptBlock(byte[] block)
        {
            // Round keys are applied in reverse, last first. The final round, after the loop, has
            // no InverseMixColumns.
            AddRoundKey(block, rounds);
            for (var round = rounds - 1; round >= 1; round--)
            {
                InverseShiftRows(block);
                InverseSubstitute(block);
                AddRoundKey(block, round);
                InverseMixColumns(block);
            }
            InverseShiftRows(block);
            InverseSubstitute(block);
            AddRoundKey(block, 0);
        }

        private void AddRoundKey(byte[] block, int round)
        {
            // Each round key is 16 bytes, so round r starts at r * 16 in the expanded schedule.
            var offset = round * 16;
            for (var i = 0; i < 16; i++)
                block[i] ^= roundKeys[offset + i];
        }

        private static void InverseSubstitute(byte[] block)
        {
            for (var i = 0; i < 16; i++)
                block[i] = InvSbox[block[i]];
        }

        private static void InverseShiftRows(byte[] block)
        {
            // The state is column-major, at index column * 4 + row. Row 1 rotates right by one,
            // row 2 swaps pairs, and row 3 rotates left by one.
            var temp = block[13];
            block[13] = block[9];
            block[9] = block[5];
            block[5] = block[1];
            block[1] = temp;

            temp = block[2];
            block[2] = block[10];
            block[10] = temp;
            temp = block[6];
            block[6] = block[14];
            block[14] = temp;

            temp = block[3];
            block[3] = block[7];
            block[7] = block[11];
            block[11] = block[15];
            block[15] = temp;
        }

        private static void InverseMixColumns(byte[] block)
        {
            for (var column = 0; column < 4; column++)
            {
                var offset = column * 4;
                var a = block[offset];
                var b = block[offset + 1];
                var c = block[offset + 2];
                var d = block[offset + 3];
                // Each output byte mixes all four bytes of its column; row 0 is 0x0E·a ^ 0x0B·b ^
                // 0x0D·c ^ 0x09·d, and the other rows rotate these coefficients.
                block[offset] = (byte)(Table0[a] ^ Table3[b] ^ Table2[c] ^ Table1[d]);
                block[offset + 1] = (byte)(Table1[a] ^ Table0[b] ^ Table3[c] ^ Table2[d]);
                block[offset + 2] = (byte)(Table2[a] ^ Table1[b] ^ Table0[c] ^ Table3[d]);
                block[offset + 3] = (byte)(Table3[a] ^ Table2[b] ^ Table1[c] ^ Table0[d]);
            }
        }
    }
}
