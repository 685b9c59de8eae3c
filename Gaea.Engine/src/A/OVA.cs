/*
 * Holds an RSA modulus S and exponent E, and reads and writes numbers as a 2-byte length followed
 * by the bytes. EC reads a public blob from offset 3, past the 3-byte header.
 */
using System;

namespace A
{
	internal class OVA : XVA
	{
		internal readonly KMA S;
		internal readonly KMA E;

		internal OVA(bool isPrivate, KMA modulus, KMA exponent) : base(isPrivate)
		{
			S = modulus;
			E = exponent;
		}

		internal KMA J
		{
			get
			{
				return S;
			}
		}

		internal KMA RC
		{
			get
			{
				return E;
			}
		}

		internal static int CC(byte[] source, byte[] target, int offset)
		{
			// The length is cast to short and written in the machine's byte order, which SC reads
			// back the same way.
			byte[] length = BitConverter.GetBytes((short)source.Length);
			length.CopyTo(target, offset);
			offset = offset + 2;
			source.CopyTo(target, offset);
			offset = offset + source.Length;
			return offset;
		}

		internal static byte[] SC(byte[] source, ref int offset)
		{
			int length = BitConverter.ToInt16(source, offset);
			offset = offset + 2;
			byte[] result = new byte[length];
			System.Array.Copy(source, offset, result, 0, length);
			offset = offset + length;
			return result;
		}

		internal static OVA EC(byte[] blob)
		{
			int offset = 3;
			byte[] modulus = SC(blob, ref offset);
			byte[] exponent = SC(blob, ref offset);
			return new OVA(false, new KMA(1, modulus), new KMA(1, exponent));
		}
	}
}
