/*
 * Converts square float images (resolution × resolution × channels, values scaled by 255) into
 * byte buffers. There are three SIMD routes: a managed Vector<float> span loop, an AVX/AVX2
 * pointer loop, and a pointer loop over Vector<float> whose byte writes are unrolled for each
 * vector width. Each route splits the work with Parallel.For, over single rows or over 16-row
 * blocks. Each parallel body reads and writes its own disjoint range of indices. The pointer
 * routes pin both arrays before the loop and unpin them after Parallel.For returns.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Engine.Processing;

internal static class ColorSpace
{
	#region Methods

	#region Internal Methods

	/// <summary>
	/// Allocates the output and fills it through the private pointer overload. For example, a
	/// resolution of 256 with 3 channels gives 196608 bytes.
	/// </summary>
	internal static byte[] ToByte(ref float[] data, int resolution, int channels)
	{
		var result = new byte[resolution * resolution * channels];
		ToByte(ref data, ref result, resolution, channels);
		return result;
	}

	/// <summary>
	/// Writes into a caller-supplied buffer at the same indices as the input floats, assuming three
	/// floats per pixel.
	/// </summary>
	internal static void ToByte(float[] data, int resolution, byte[] result)
	{
		var _255 = new Vector<float>(255.0f);
		var vectorSize = Vector<float>.Count;
		var vectorSize2 = vectorSize*2;
		var vectorSize3 = vectorSize*3;
		// Body i owns the range that starts at i*resolution*3 and is resolution*3 long, so
		// parallel bodies never touch the same bytes.
		Parallel.For(0, resolution, i =>
		{
			var dataSpan = new Span<float>(data, i*resolution*3, resolution*3);
			var resultSpan = new Span<byte>(result, i*resolution*3, resolution*3);
			var j = 0;
			// Each pass consumes 4*vectorSize floats, so the row length must be a multiple of that
			// or Slice throws. With vectorSize 8 and resolution 512, a pass takes 32 floats and a
			// row of 1536 floats needs 48 passes.
			while (j < dataSpan.Length)
			{
				// The slices named r, g, b and a are four consecutive chunks of the row, not
				// separate channels. After scaling, only the upper bound is limited, by
				// Vector.Min.
				var slice = dataSpan.Slice(j, vectorSize);
				var r = new Vector<float>(slice);
				r *= _255;
				r = Vector.Min(r,_255);
				var slice2 = dataSpan.Slice(j + vectorSize, vectorSize);
				var g = new Vector<float>(slice2);
				g *= _255;
				g = Vector.Min(g, _255);
				var slice3 = dataSpan.Slice(j + vectorSize2, vectorSize);
				var b = new Vector<float>(slice3);
				b *= _255;
				b = Vector.Min(b, _255);
				var slice4 = dataSpan.Slice(j + vectorSize3, vectorSize);
				var a = new Vector<float>(slice4);
				a *= _255;
				a = Vector.Min(a, _255);
				// The conversion truncates toward zero, so 0.999 scales to 254.745 and becomes
				// 254.
				var intRTop = Vector.ConvertToInt32(r);
				var intGTop = Vector.ConvertToInt32(g);
				var intBTop = Vector.ConvertToInt32(b);
				var intATop = Vector.ConvertToInt32(a);
				// Narrow places the first argument's elements before the second's at each step, so
				// the final bytes keep the input float order.
				var interimResultA = Vector.Narrow(intRTop, intGTop);
				var interimResultB = Vector.Narrow(intBTop, intATop);
				var intResult = Vector.Narrow(interimResultA, interimResultB);
				var writeSlice = resultSpan.Slice(j, vectorSize*4);
				intResult.CopyTo(writeSlice);
				j += vectorSize*4;
			}
		});
	}

	/// <summary>
	/// This AVX route always treats the data as three channels and allocates its own output.
	/// </summary>
	internal static unsafe byte[] ToByte(float[] data, int resolution)
	{
		var channels = 3;

		var v255 = Vector256.Create(255.0f);
		var vectorSize = Vector256<float>.Count;
		var alignOn = vectorSize*4;
		var laneOrder = Vector256.Create(0, 4, 1, 5, 2, 6, 3, 7);

		var result = new byte[resolution * resolution * channels];
		// Pinning keeps the arrays fixed while the raw pointers are used inside the parallel
		// bodies. Parallel.For blocks until every body finishes, so freeing afterwards is ordered
		// correctly.
		var resultHandle = GCHandle.Alloc(result, GCHandleType.Pinned);
		var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
		var pResult = (byte*)resultHandle.AddrOfPinnedObject();
		var pData = (float*)dataHandle.AddrOfPinnedObject();
		var alignmentOffset = (int)pResult%alignOn;
		if (alignmentOffset!=0)
		{
			alignmentOffset = alignOn - alignmentOffset;
		}
		// Each iteration converts a block of 16 rows. If resolution is not a multiple of 16, the
		// trailing rows stay zero from allocation. With 512, there are 32 blocks of 24576 floats,
		// at 32 floats per pass, giving 768 passes.
		Parallel.For(0, resolution / 16, i =>
		{
			var row = (resolution * i * channels * 16) + pData;
			// Writes use the same offsets as the reads; Avx.Store does not require alignment.
			var rowTwo = resolution * i * channels * 16 + pResult;
			for (var j = 0; j < resolution * channels * 16; j += vectorSize * 4)
			{
				// The four loads of 8 floats cover 32 consecutive floats; the bottom, top and G
				// names do not mark channels.
				var bottomColor = Avx.LoadVector256((row + j))*v255;
				var topColor = Avx.LoadVector256((row + j + (vectorSize)))*v255;
				var bottomColorG = Avx.LoadVector256((row + j + (vectorSize * 2)))*v255;
				var topColorG = Avx.LoadVector256((row + j + (vectorSize * 3)))*v255;

				// Truncation drops fractions, so 127.9 becomes 127. Out-of-range values are
				// clamped later by the saturating packs, with negatives becoming 0.
				var intRBottom = Avx.ConvertToVector256Int32WithTruncation(bottomColor);
				var intRTop = Avx.ConvertToVector256Int32WithTruncation(topColor);
				var intGBottom = Avx.ConvertToVector256Int32WithTruncation(bottomColorG);
				var intGTop = Avx.ConvertToVector256Int32WithTruncation(topColorG);
				// The signed 16-bit pack followed by the unsigned 8-bit pack clamps values to
				// 0–255; AVX2 packs work within 128-bit lanes, so the 4-byte groups are permuted
				// back into input order before the store.
				var valuesLowBits = Avx2.PackSignedSaturate(intRBottom, intRTop);
				var valuesHighBits = Avx2.PackSignedSaturate(intGBottom, intGTop);
				// Call the four loads a to d. After both packs, the dword groups hold a0-3, b0-3,
				// c0-3, d0-3, a4-7, b4-7, c4-7, d4-7. laneOrder picks dwords 0,4,1,5,2,6,3,7,
				// which yields a0-7, b0-7, c0-7, d0-7.
				var bytes = Avx2.PermuteVar8x32(Avx2.PackUnsignedSaturate(valuesLowBits, valuesHighBits).AsInt32(), laneOrder).AsByte();
				Avx.Store((rowTwo + j), bytes);
			}

		});

		resultHandle.Free();
		dataHandle.Free();
		return result;
	}

	#endregion

	#region Private Methods

	/// <summary>
	/// Generic pointer route. Min with One before multiplying by 255 caps values above 1 at 255,
	/// and the byte cast truncates, so 0.5 becomes 127.
	/// </summary>
	private static unsafe void ToByte(ref float[] data, ref byte[] result, int resolution, int channels)
	{
        var vectorSize = Vector<float>.Count;
        var resultHandle = GCHandle.Alloc(result, GCHandleType.Pinned);
        var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
        var pResult = (byte*)resultHandle.AddrOfPinnedObject();
        var pData = (float*)dataHandle.AddrOfPinnedObject();
        // Cases 4, 8 and 16 do the same work as default; only the per-element byte writes are
        // written out by hand for that width.
        switch (vectorSize)
        {
            case 4:
                Parallel.For(0, resolution / 16, i =>
                {
                    var row = (resolution * i * channels * 16) + pResult;
                    var rowTwo = (resolution * i * channels * 16) + pData;
                    // The scratch array is created inside the lambda, so concurrent bodies never
                    // share it.
                    var asdf = new float[vectorSize];
                    // Each pass reads vectorSize floats through rowTwo and writes the same count
                    // of bytes through row at the same offset, so output and input indices match.
                    for (var j = 0; j < resolution * channels * 16; j += vectorSize)
                    {
                        var vector = Unsafe.Read<Vector<float>>(rowTwo + j);
                        vector = Vector.Min(vector, Vector<float>.One) * 255;
                        vector.CopyTo(asdf);
                        *(row + j) = (byte)asdf[0];
                        *(row + j + 1) = (byte)asdf[1];
                        *(row + j + 2) = (byte)asdf[2];
                        *(row + j + 3) = (byte)asdf[3];
                    }
                });

                break;

            case 8:
                Parallel.For(0, resolution / 16, i =>
                {
                    var row = (resolution * i * channels * 16) + pResult;
                    var rowTwo = (resolution * i * channels * 16) + pData;
                    var asdf = new float[vectorSize];
                    for (var j = 0; j < resolution * channels * 16; j += vectorSize)
                    {
                        var vector = Unsafe.Read<Vector<float>>(rowTwo + j);
                        vector = Vector.Min(vector, Vector<float>.One) * 255;


                        vector.CopyTo(asdf);
                        *(row + j) = (byte)asdf[0];
                        *(row + j + 1) = (byte)asdf[1];
                        *(row + j + 2) = (byte)asdf[2];
                        *(row + j + 3) = (byte)asdf[3];
                        *(row + j + 4) = (byte)asdf[4];
                        *(row + j + 5) = (byte)asdf[5];
                        *(row + j + 6) = (byte)asdf[6];
                        *(row + j + 7) = (byte)asdf[7];
                    }
                });

                break;


            case 16:
                Parallel.For(0, resolution / 16, i =>
                {
                    var row = (resolution * i * channels * 16) + pResult;
                    var rowTwo = (resolution * i * channels * 16) + pData;
                    var asdf = new float[vectorSize];
                    for (var j = 0; j < resolution * channels * 16; j += vectorSize)
                    {
                        var vector = Unsafe.Read<Vector<float>>(rowTwo + j);
                        vector = Vector.Min(vector, Vector<float>.One) * 255;
                        vector.CopyTo(asdf);
                        *(row + j) = (byte)asdf[0];
                        *(row + j + 1) = (byte)asdf[1];
                        *(row + j + 2) = (byte)asdf[2];
                        *(row + j + 3) = (byte)asdf[3];
                        *(row + j + 4) = (byte)asdf[4];
                        *(row + j + 5) = (byte)asdf[5];
                        *(row + j + 6) = (byte)asdf[6];
                        *(row + j + 7) = (byte)asdf[7];
                        *(row + j + 8) = (byte)asdf[8];
                        *(row + j + 9) = (byte)asdf[9];
                        *(row + j + 10) = (byte)asdf[10];
                        *(row + j + 11) = (byte)asdf[11];
                        *(row + j + 12) = (byte)asdf[12];
                        *(row + j + 13) = (byte)asdf[13];
                        *(row + j + 14) = (byte)asdf[14];
                        *(row + j + 15) = (byte)asdf[15];
                    }
                });

                break;

            default:
                Parallel.For(0, resolution / 16, i =>
                {
                    var row = (resolution * i * channels * 16) + pResult;
                    var rowTwo = (resolution * i * channels * 16) + pData;
                    var asdf = new float[vectorSize];
                    for (var j = 0; j < resolution * channels * 16; j += vectorSize)
                    {
                        var vector = Unsafe.Read<Vector<float>>(rowTwo + j);
                        vector = Vector.Min(vector, Vector<float>.One) * 255;
                        vector.CopyTo(asdf);
                        for (var k = 0; k < vectorSize; k++)
                        {
                            *(row + j + k) = (byte)asdf[k];
                        }
                    }
                });

                break;
        }

        // Unpinned only after the switch, once whichever Parallel.For ran has finished every
        // block.
        resultHandle.Free();
        dataHandle.Free();
	}

	#endregion

	#endregion
}
