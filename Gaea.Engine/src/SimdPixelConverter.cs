using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;

internal static class SimdPixelConverter
{
	/// <summary>
	///   Converts an array of floats into unsigned bytes. This will destroy negative values and is used to export
	///   masks.
	/// </summary>
	/// <param name="data">source floats</param>
	/// <param name="width">square width or height of array</param>
	/// <param name="channels">number of channels per pixel</param>
	/// <returns></returns>
	internal static byte[] ConvertToBytes(ref float[] data, int width, int channels)
	{
		// Output holds one byte per float, so its length is width * width * channels and the
		// source is taken as square.
		var compressedData = new byte[width * width * channels];
		ConvertToBytes(ref data, ref compressedData, width, channels);
		return compressedData;
	}

	/// <summary>
	/// Always assumes three channels per pixel and a square image; destData must hold width * width
	/// * 3 bytes.
	/// </summary>
	internal static void ConvertInto(float[] data, int width, byte[] destData)
	{
		var scaleVector = new Vector<float>(255f);
		var vectorCount = Vector<float>.Count;
		var stride3 = vectorCount * 2;
		var stride4 = vectorCount * 3;

		// Each iteration handles one row, and rows write disjoint ranges of destData, so they can
		// run in parallel.
		Parallel.For(0, width, ConvertSpan);

		void ConvertSpan(int row)
		{
			var source = new Span<float>(data, row * width * 3, width * 3);
			var dest = new Span<byte>(destData, row * width * 3, width * 3);

			// Each pass consumes four vectors (4 * Count floats) and writes the same count of
			// bytes, so a row length of width * 3 must be a multiple of 4 * Count or the last
			// slice runs past the span.
			for (var o = 0; o < source.Length; o += vectorCount * 4)
			{
				// scale from 0 to 1 to 0 to 255, then to byte.
				var x1 = new Vector<float>(source.Slice(o, vectorCount));
				x1 *= scaleVector;
				// Clamping to 255 keeps values above 1 from wrapping; there is no lower clamp, so
				// negatives go on to the narrowing below.
				x1 = Vector.Min(x1, scaleVector);

				var x2 = new Vector<float>(source.Slice(o + vectorCount, vectorCount));
				x2 *= scaleVector;
				x2 = Vector.Min(x2, scaleVector);

				var x3 = new Vector<float>(source.Slice(o + stride3, vectorCount));
				x3 *= scaleVector;
				x3 = Vector.Min(x3, scaleVector);

				var x4 = Vector.Min(new Vector<float>(source.Slice(o + stride4, vectorCount)) * scaleVector, scaleVector);

				var i1 = Vector.ConvertToInt32(x1);
				var i2 = Vector.ConvertToInt32(x2);
				var i3 = Vector.ConvertToInt32(x3);
				var i4 = Vector.ConvertToInt32(x4);

				var s1 = Vector.Narrow(i1, i2);
				var s2 = Vector.Narrow(i3, i4);
				// Two narrowing steps go int to short to byte; Vector.Narrow truncates rather than
				// saturates, so only values already in 0..255 survive intact.
				var packed = Vector.Narrow(s1, s2);

				packed.CopyTo(dest.Slice(o, vectorCount * 4));
			}
		}
	}

	/// <summary>
	/// Three channels are fixed; work is split into blocks of 16 rows, so rows past the last full
	/// block of 16 are not written.
	/// </summary>
	internal static unsafe byte[] ConvertAvx(float[] data, int width)
	{
		var channels = 3;
		var scale = Vector256.Create(255f);
		var step = 8;
		var outStride = step * 4;
		var compressedData = new byte[width * width * channels];
		var dataHandle = GCHandle.Alloc(compressedData, GCHandleType.Pinned);
		var floatHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
		var outDataPtr = (byte*) dataHandle.AddrOfPinnedObject();
		var dataPtr = (float*) floatHandle.AddrOfPinnedObject();

		// offset is the byte count needed to move the output start up to a 32-byte boundary, e.g.
		// address ending in 0x14 gives 20 and offset 12; stores do not add it, as Avx.Store does
		// not require alignment.
		var offset = (int) outDataPtr % outStride;

		if (offset != 0)
		{
			offset = outStride - offset;
		}

		// The handles stay pinned until Parallel.For returns, because the row workers use raw
		// pointers into both arrays.
		Parallel.For(0, width / 16, ConvertRowsAvx);

		dataHandle.Free();
		floatHandle.Free();

		return compressedData;

		void ConvertRowsAvx(int i)
		{
			var src = dataPtr + width * i * channels * 16;
			var dst = outDataPtr + width * i * channels * 16;

			// scale && cast to int
			for (var c = 0; c < width * channels * 16; c += step * 4)
			{
				var v1 = Avx.LoadVector256(src + c);
				v1 = Avx.Multiply(v1, scale);
				var v2 = Avx.LoadVector256(src + c + 8);
				v2 = Avx.Multiply(v2, scale);
				var v3 = Avx.LoadVector256(src + c + 16);
				v3 = Avx.Multiply(v3, scale);
				var v4 = Avx.Multiply(Avx.LoadVector256(src + c + 24), scale);

				var i1 = Avx.ConvertToVector256Int32WithTruncation(v1);
				var i2 = Avx.ConvertToVector256Int32WithTruncation(v2);
				var i3 = Avx.ConvertToVector256Int32WithTruncation(v3);
				var i4 = Avx.ConvertToVector256Int32WithTruncation(v4);

				// Saturating packs clamp to short then to 0..255, so negative and above-1 inputs
				// end as 0 and 255; AVX2 packs work per 128-bit lane, so the 4-byte groups are
				// permuted back into source order.
				var x1a = Avx2.PackSignedSaturate(i1, i2);
				var x1b = Avx2.PackSignedSaturate(i3, i4);
				var x3 = Avx2.PermuteVar8x32(Avx2.PackUnsignedSaturate(x1a, x1b).AsInt32(), Vector256.Create(0, 4, 1, 5, 2, 6, 3, 7)).AsByte();
				Avx.Store(dst + c, x3);
			}
		}
	}

	private static unsafe void ConvertToBytes(ref float[] data, ref byte[] destData, int width, int channels)
	{
		var stride = Vector<float>.Count;
		var dataHandle = GCHandle.Alloc(destData, GCHandleType.Pinned);
		var floatHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
		var outDataPtr = (byte*) dataHandle.AddrOfPinnedObject();
		var dataPtr = (float*) floatHandle.AddrOfPinnedObject();

		// The loop body is picked by hardware vector width; each unrolls the byte writes for that
		// width.
		switch (stride)
		{
			case 4: // 128 bit SSE
				// Each parallel index covers 16 rows, so height rows beyond a multiple of 16 are
				// left at zero.
				Parallel.For(0, width / 16, PackRows4);
				break;
			case 8: // 256 bit AVX
				Parallel.For(0, width / 16, PackRows8);
				break;
			case 16: // 512 bit AVX-512
				Parallel.For(0, width / 16, PackRows16);
				break;
			default:
				Parallel.For(0, width / 16, PackRowsGeneric);
				break;
		}

		dataHandle.Free();
		floatHandle.Free();

		void PackRows4(int i)
		{
			var dst = outDataPtr + width * i * channels * 16;
			var src = dataPtr + width * i * channels * 16;
			// One scratch buffer per block, since the worker bodies run concurrently.
			var buffer = new float[stride];

			for (var o = 0; o < width * channels * 16; o += stride)
			{
				// scale from 0 to 1 to 0 to 255, then to byte.
				var x1 = Unsafe.Read<Vector<float>>(src + o);
				// Values are clamped to at most 1 before scaling; negatives are not clamped and
				// the float-to-byte cast of them is not a defined 0.
				x1 = Vector.Min(x1, Vector<float>.One) * 255f;
				x1.CopyTo(buffer);

				dst[o] = (byte) buffer[0];
				dst[o + 1] = (byte) buffer[1];
				dst[o + 2] = (byte) buffer[2];
				dst[o + 3] = (byte) buffer[3];
			}
		}

		void PackRows8(int i)
		{
			var dst = outDataPtr + width * i * channels * 16;
			var src = dataPtr + width * i * channels * 16;
			var buffer = new float[stride];

			for (var o = 0; o < width * channels * 16; o += stride)
			{
				// scale from 0 to 1 to 0 to 255, then to byte.
				var x1 = Unsafe.Read<Vector<float>>(src + o);
				x1 = Vector.Min(x1, Vector<float>.One) * 255f;
				x1.CopyTo(buffer);

				dst[o] = (byte) buffer[0];
				dst[o + 1] = (byte) buffer[1];
				dst[o + 2] = (byte) buffer[2];
				dst[o + 3] = (byte) buffer[3];
				dst[o + 4] = (byte) buffer[4];
				dst[o + 5] = (byte) buffer[5];
				dst[o + 6] = (byte) buffer[6];
				dst[o + 7] = (byte) buffer[7];
			}
		}

		void PackRows16(int i)
		{
			var dst = outDataPtr + width * i * channels * 16;
			var src = dataPtr + width * i * channels * 16;
			var buffer = new float[stride];

			for (var o = 0; o < width * channels * 16; o += stride)
			{
				// scale from 0 to 1 to 0 to 255, then to byte.
				var x1 = Unsafe.Read<Vector<float>>(src + o);
				x1 = Vector.Min(x1, Vector<float>.One) * 255f;
				x1.CopyTo(buffer);

				dst[o] = (byte) buffer[0];
				dst[o + 1] = (byte) buffer[1];
				dst[o + 2] = (byte) buffer[2];
				dst[o + 3] = (byte) buffer[3];
				dst[o + 4] = (byte) buffer[4];
				dst[o + 5] = (byte) buffer[5];
				dst[o + 6] = (byte) buffer[6];
				dst[o + 7] = (byte) buffer[7];
				dst[o + 8] = (byte) buffer[8];
				dst[o + 9] = (byte) buffer[9];
				dst[o + 10] = (byte) buffer[10];
				dst[o + 11] = (byte) buffer[11];
				dst[o + 12] = (byte) buffer[12];
				dst[o + 13] = (byte) buffer[13];
				dst[o + 14] = (byte) buffer[14];
				dst[o + 15] = (byte) buffer[15];
			}
		}

		void PackRowsGeneric(int i)
		{
			var dst = outDataPtr + width * i * channels * 16;
			var src = dataPtr + width * i * channels * 16;
			var buffer = new float[stride];

			for (var o = 0; o < width * channels * 16; o += stride)
			{
				// scale from 0 to 1 to 0 to 255, then to byte.
				var x1 = Unsafe.Read<Vector<float>>(src + o);
				x1 = Vector.Min(x1, Vector<float>.One) * 255f;
				x1.CopyTo(buffer);

				for (var t = 0; t < stride; t += 1)
				{
					dst[o + t] = (byte) buffer[t];
				}
			}
		}
	}
}
