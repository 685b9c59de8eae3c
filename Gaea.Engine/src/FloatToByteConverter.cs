/*
 * Converts normalised float samples into byte pixels by scaling each value by 255, writing one
 * output byte per input float and splitting rows across Parallel.For workers. ToBytes allocates
 * the output and passes it to a private pointer-based routine, which picks a loop unrolled for the
 * hardware Vector<float> width. ConvertInto writes through spans into a buffer the caller owns.
 * ToBytesAvx uses 256-bit AVX/AVX2 intrinsics directly. The pointer paths pin both arrays for the
 * whole parallel run and release them only after every worker has finished.
 */
using System;
using System.Threading.Tasks;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

/// <summary>
/// SIMD (Single Instruction Multiple Data) helper methods for improved performance
/// </summary>
internal static class FloatToByteConverter
{
    /// <summary>
    /// Converts a float array to byte array using SIMD operations
    /// </summary>
    internal static byte[] ToBytes(ref float[] heightmap, int size, int bytesPerPixel)
    {
        // One byte per float, so size*size*bytesPerPixel should match the number of floats the
        // private overload reads, e.g. 512*512*3 = 786432.
        byte[] result = new byte[size * size * bytesPerPixel];
        
        ToBytes(ref heightmap, ref result, size, bytesPerPixel);
        
        return result;
    }

    /// <summary>
    /// Converts a float array to existing byte array using SIMD operations
    /// </summary>
    internal static void ConvertInto(float[] source, int width, byte[] destination)
    {
        // Puts 255 in every lane and serves both as the multiplier and as the upper clamp after
        // multiplying, so an input of 1.2 becomes 306 and is then clamped to 255.
        var scaleVector = new System.Numerics.Vector<float>(255f);
        int laneCount = System.Numerics.Vector<float>.Count;
        // These are the offsets of the third and fourth vectors in a step; each step loads four
        // vectors (laneCount*4 floats) and narrows them into exactly laneCount*4 bytes.
        int secondRowOffset = laneCount * 2;
        int thirdRowOffset = laneCount * 3;

        // Iteration j handles one row of width*3 interleaved floats, so the source must hold
        // width*width*3 values; each worker reads and writes only its own row, and the workers
        // share nothing else besides the read-only scale values.
        Parallel.For(0, width, j =>
        {
            Span<float> indata = new Span<float>(source, j * width * 3, width * 3);
            Span<byte> outdata = new Span<byte>(destination, j * width * 3, width * 3);

            // Slice throws ArgumentOutOfRangeException when fewer than laneCount*4 floats remain,
            // so a row must divide into whole steps; with 8 lanes, width 512 gives 1536 floats,
            // which is 48 steps.
            for (int i = 0; i < indata.Length; i += laneCount * 4)
            {
                ReadOnlySpan<float> i1 = indata.Slice(i, laneCount);
                var v1 = new System.Numerics.Vector<float>(i1);
                v1 *= scaleVector;
                v1 = System.Numerics.Vector.Min(v1, scaleVector);

                ReadOnlySpan<float> i2 = indata.Slice(i + laneCount, laneCount);
                var v2 = new System.Numerics.Vector<float>(i2);
                v2 *= scaleVector;
                v2 = System.Numerics.Vector.Min(v2, scaleVector);

                ReadOnlySpan<float> i3 = indata.Slice(i + secondRowOffset, laneCount);
                var v3 = new System.Numerics.Vector<float>(i3);
                v3 *= scaleVector;
                v3 = System.Numerics.Vector.Min(v3, scaleVector);

                ReadOnlySpan<float> i4 = indata.Slice(i + thirdRowOffset, laneCount);
                var v4 = new System.Numerics.Vector<float>(i4);
                v4 *= scaleVector;
                v4 = System.Numerics.Vector.Min(v4, scaleVector);

                // ConvertToInt32 truncates toward zero, so 0.5*255 = 127.5 becomes 127.
                var opow1 = System.Numerics.Vector.ConvertToInt32(v1);
                var opow2 = System.Numerics.Vector.ConvertToInt32(v2);
                var opow3 = System.Numerics.Vector.ConvertToInt32(v3);
                var opow4 = System.Numerics.Vector.ConvertToInt32(v4);

                // Narrow halves the element width without saturation, joining two int vectors into
                // one short vector with the lanes of the first argument first; after the clamp,
                // values are at most 255 and fit.
                var short1 = System.Numerics.Vector.Narrow(opow1, opow2);
                var short2 = System.Numerics.Vector.Narrow(opow3, opow4);

                // The second narrowing yields laneCount*4 bytes in the same order as the four
                // loaded vectors.
                var sb = System.Numerics.Vector.Narrow(short1, short2);

                Span<byte> final = outdata.Slice(i, laneCount * 4);

                sb.CopyTo(final);
            }
        });
    }

    /// <summary>
    /// AVX-optimized conversion for systems that support AVX2
    /// </summary>
    internal static unsafe byte[] ToBytesAvx(float[] heightmap, int size)
    {
        int channels = 3;
        Vector256<float> scaleVector256 = Vector256.Create(255f);
        // Each Vector256<float> holds 8 floats; one inner step reads four of them (32 floats) and
        // packs them into one 32-byte Vector256<byte>, so shift is both the floats consumed and
        // the bytes stored per step.
        int stepWidth = 8; // 256 bits / 32 bits per float = 8 floats
        int shift = stepWidth * 4;
        byte[] resultArray = new byte[size * size * channels];

        // Both arrays are pinned so the raw pointers stay valid while the GC might move objects
        // during the parallel loop; the handles are freed only after Parallel.For returns, which
        // waits for all iterations.
        GCHandle resultHandle = GCHandle.Alloc(resultArray, GCHandleType.Pinned);
        GCHandle indataHandle = GCHandle.Alloc(heightmap, GCHandleType.Pinned);
        byte* destPtr = (byte*)resultHandle.AddrOfPinnedObject();
        float* sourcePtr = (float*)indataHandle.AddrOfPinnedObject();

        // alignOffset is the byte distance from destPtr to the next 32-byte boundary: an address
        // 24 bytes past a boundary gives 32-24 = 8. It stays 0 when the address is already
        // aligned; stores are not shifted by it, as Avx.Store does not require alignment.
        int alignOffset = (int)destPtr % shift;
        if(alignOffset != 0)
        {
            alignOffset = shift - alignOffset;
        }

        // Work is split into blocks of 16 rows; block j starts at size*j*3*16, and the same index
        // serves floats and bytes because one byte is written per float.
        Parallel.For(0, size / 16, j =>
        {
            int o = size * j * channels * 16;
            float* i1 = sourcePtr + o;
            byte* i2 = destPtr + o;
            for (int i = 0; i < size * channels * 16; i += stepWidth * 4)
            {
                Vector256<float> v1 = Avx.LoadVector256(i1 + i);
                v1 = Avx.Multiply(v1, scaleVector256);
                Vector256<float> v2 = Avx.LoadVector256(i1 + i + 8);
                v2 = Avx.Multiply(v2, scaleVector256);
                Vector256<float> v3 = Avx.LoadVector256(i1 + i + 16);
                v3 = Avx.Multiply(v3, scaleVector256);
                Vector256<float> v4 = Avx.LoadVector256(i1 + i + 24);
                v4 = Avx.Multiply(v4, scaleVector256);

                // Truncating conversion turns 127.5 into 127. No explicit clamp is applied; the
                // saturating packs below turn anything above 255 into 255 and anything below 0
                // into 0.
                Vector256<int> opow1 = Avx.ConvertToVector256Int32WithTruncation(v1);
                Vector256<int> opow2 = Avx.ConvertToVector256Int32WithTruncation(v2);
                Vector256<int> opow3 = Avx.ConvertToVector256Int32WithTruncation(v3);
                Vector256<int> opow4 = Avx.ConvertToVector256Int32WithTruncation(v4);

                // Packs to 16-bit with signed saturation and then to 8-bit with unsigned
                // saturation, giving 32 bytes per step; the packs work within 128-bit lanes, so the
                // 4-byte groups are permuted back into source order.
                Vector256<short> short1 = Avx2.PackSignedSaturate(opow1, opow2);
                Vector256<short> short2 = Avx2.PackSignedSaturate(opow3, opow4);
                Vector256<byte> eight_byte = Avx2.PermuteVar8x32(Avx2.PackUnsignedSaturate(short1, short2).AsInt32(), Vector256.Create(0, 4, 1, 5, 2, 6, 3, 7)).AsByte();

                // Writes 32 bytes at the same element index as the source read.
                Avx.Store(i2 + i, eight_byte);
            }
        });

        resultHandle.Free();
        indataHandle.Free();

        return resultArray;
    }

    /// <summary>
    /// Converts a float array to existing byte array using SIMD
    /// </summary>
    private static unsafe void ToBytes(ref float[] heightmap, ref byte[] result, int size, int channels)
    {
        // Vector<float>.Count depends on the hardware; the switch selects a loop with per-lane
        // byte writes unrolled for 4, 8 or 16 lanes, and a generic inner loop handles any other
        // width.
        int laneCount = System.Numerics.Vector<float>.Count;
        var resultHandle = GCHandle.Alloc(result, GCHandleType.Pinned);
        var heightmapHandle = GCHandle.Alloc(heightmap, GCHandleType.Pinned);
        byte* destPtr = (byte*)resultHandle.AddrOfPinnedObject();
        float* sourcePtr = (float*)heightmapHandle.AddrOfPinnedObject();

        switch (laneCount)
        {
            case 4:
                Parallel.For(0, size / 16, j =>
                {
                    // srcA is the output pointer and srcV the input pointer for block j, which
                    // covers 16 rows of size*channels values; one index e serves both. With size
                    // 1024 and channels 3 there are 64 blocks of 49152 floats each, and 4 lanes
                    // make 12288 steps per block.
                    byte* srcA = destPtr + size * j * channels * 16;
                    float* srcV = sourcePtr + size * j * channels * 16;
                    // Scratch array for lane values, allocated inside the lambda so concurrent
                    // iterations never share it.
                    float[] decL = new float[laneCount];

                    for (int e = 0; e < size * channels * 16; e += laneCount)
                    {
                        // Unsafe.Read loads laneCount floats from a possibly unaligned address
                        // without bounds checks, so srcV + e must stay inside the pinned source.
                        var decV = System.Runtime.CompilerServices.Unsafe.Read<System.Numerics.Vector<float>>(srcV + e);
                        // Clamping to at most 1 before scaling keeps results at or below 255; the
                        // byte casts below then truncate, so 0.75*255 = 191.25 becomes 191.
                        decV = System.Numerics.Vector.Min(decV, System.Numerics.Vector<float>.One) * 255f;

                        decV.CopyTo(decL);

                        srcA[e] = (byte)decL[0];
                        srcA[e + 1] = (byte)decL[1];
                        srcA[e + 2] = (byte)decL[2];
                        srcA[e + 3] = (byte)decL[3];
                    }
                });
                break;
            case 8:
                // Same block layout as the 4-lane case; only the number of unrolled byte writes
                // differs.
                Parallel.For(0, size / 16, j =>
                {
                    byte* srcA = destPtr + size * j * channels * 16;
                    float* srcV = sourcePtr + size * j * channels * 16;
                    float[] decL = new float[laneCount];

                    for (int e = 0; e < size * channels * 16; e += laneCount)
                    {
                        var decV = System.Runtime.CompilerServices.Unsafe.Read<System.Numerics.Vector<float>>(srcV + e);
                        decV = System.Numerics.Vector.Min(decV, System.Numerics.Vector<float>.One) * 255f;

                        decV.CopyTo(decL);

                        srcA[e] = (byte)decL[0];
                        srcA[e + 1] = (byte)decL[1];
                        srcA[e + 2] = (byte)decL[2];
                        srcA[e + 3] = (byte)decL[3];
                        srcA[e + 4] = (byte)decL[4];
                        srcA[e + 5] = (byte)decL[5];
                        srcA[e + 6] = (byte)decL[6];
                        srcA[e + 7] = (byte)decL[7];
                    }
                });
                break;
            case 16:
                Parallel.For(0, size / 16, j =>
                {
                    byte* srcA = destPtr + size * j * channels * 16;
                    float* srcV = sourcePtr + size * j * channels * 16;
                    float[] decL = new float[laneCount];

                    for (int e = 0; e < size * channels * 16; e += laneCount)
                    {
                        var decV = System.Runtime.CompilerServices.Unsafe.Read<System.Numerics.Vector<float>>(srcV + e);
                        decV = System.Numerics.Vector.Min(decV, System.Numerics.Vector<float>.One) * 255f;

                        decV.CopyTo(decL);

                        srcA[e] = (byte)decL[0];
                        srcA[e + 1] = (byte)decL[1];
                        srcA[e + 2] = (byte)decL[2];
                        srcA[e + 3] = (byte)decL[3];
                        srcA[e + 4] = (byte)decL[4];
                        srcA[e + 5] = (byte)decL[5];
                        srcA[e + 6] = (byte)decL[6];
                        srcA[e + 7] = (byte)decL[7];
                        srcA[e + 8] = (byte)decL[8];
                        srcA[e + 9] = (byte)decL[9];
                        srcA[e + 10] = (byte)decL[10];
                        srcA[e + 11] = (byte)decL[11];
                        srcA[e + 12] = (byte)decL[12];
                        srcA[e + 13] = (byte)decL[13];
                        srcA[e + 14] = (byte)decL[14];
                        srcA[e + 15] = (byte)decL[15];
                    }
                });
                break;
            default:
                Parallel.For(0, size / 16, j =>
                {
                    byte* srcA = destPtr + size * j * channels * 16;
                    float* srcV = sourcePtr + size * j * channels * 16;
                    float[] decL = new float[laneCount];

                    for (int e = 0; e < size * channels * 16; e += laneCount)
                    {
                        var decV = System.Runtime.CompilerServices.Unsafe.Read<System.Numerics.Vector<float>>(srcV + e);
                        decV = System.Numerics.Vector.Min(decV, System.Numerics.Vector<float>.One) * 255f;

                        decV.CopyTo(decL);

                        // Fallback for any other lane count, writing one lane per loop pass.
                        for (int k = 0; k < laneCount; k += 1)
                        {
                            srcA[e + k] = (byte)decL[k];
                        }
                    }
                });
                break;
        }

        // Released only after all blocks finish, because Parallel.For blocks until every iteration
        // completes.
        resultHandle.Free();
        heightmapHandle.Free();
    }
}
