/*
 * Holds an RSA private key together with its primes p and q and the values dP, dQ and qInv, which
 * BVA.N reads through the properties for its two-prime path. AC and TC write the key as a private
 * or public blob: a flag byte, a two-byte field, then length-prefixed numbers. EC reads the
 * private form back in the same order. VC instead builds a key from a little-endian blob whose
 * header must match the PRIVATEKEYBLOB and RSA2 values it checks.
 */
using System;
using System.Security.Cryptography;

namespace A
{
	internal class FVA : OVA
	{
		private readonly KMA publicExponent;

		private readonly KMA p;

		private readonly KMA q;

		private readonly KMA dP;

		private readonly KMA dQ;

		private readonly KMA qInv;

		/// <summary>
		/// The base E holds the private exponent, so the public exponent is kept here separately.
		/// </summary>
		internal FVA(KMA modulus, KMA publicExponent, KMA privateExponent, KMA p, KMA q, KMA dP, KMA dQ, KMA qInv) : base(true, modulus, privateExponent)
		{
			this.publicExponent = publicExponent;
			this.p = p;
			this.q = q;
			this.dP = dP;
			this.dQ = dQ;
			this.qInv = qInv;
		}

		/// <summary>
		/// Convert to private key blob.
		/// </summary>
		/// <returns></returns>
		internal byte[] AC()
		{
			byte[] modulusBytes = S.KE();
			byte[] exponentBytes = E.KE();
			byte[] publicExponentBytes = publicExponent.KE();
			byte[] pBytes = p.KE();
			byte[] qBytes = q.KE();
			byte[] dPBytes = dP.KE();
			byte[] dQBytes = dQ.KE();
			byte[] qInvBytes = qInv.KE();
			// 19 bytes are the 3 header bytes plus a 2-byte length prefix for each of the 8
			// numbers, which are written in the order EC reads them.
			byte[] blob = new byte[19 + modulusBytes.Length + exponentBytes.Length + publicExponentBytes.Length + pBytes.Length + qBytes.Length + dPBytes.Length + dQBytes.Length + qInvBytes.Length];
			// Byte 0 set to 1 marks a private blob; NVA picks FVA.EC over OVA.EC by this byte.
			blob[0] = 1;
			byte[] length = BitConverter.GetBytes((short)q.LC);
			length.CopyTo(blob, 1);
			int offset = 3;
			offset = OVA.CC(modulusBytes, blob, offset);
			offset = OVA.CC(exponentBytes, blob, offset);
			offset = OVA.CC(publicExponentBytes, blob, offset);
			offset = OVA.CC(pBytes, blob, offset);
			offset = OVA.CC(qBytes, blob, offset);
			offset = OVA.CC(dPBytes, blob, offset);
			offset = OVA.CC(dQBytes, blob, offset);
			offset = OVA.CC(qInvBytes, blob, offset);
			return blob;
		}

		/// <summary>
		/// Convert to public key blob.
		/// </summary>
		/// <returns></returns>
		internal byte[] TC()
		{
			byte[] modulusBytes = S.KE();
			byte[] exponentBytes = publicExponent.KE();
			// 7 bytes are the 3 header bytes plus two 2-byte length prefixes; byte 0 set to 0
			// marks a public blob that OVA.EC can read.
			byte[] blob = new byte[7 + modulusBytes.Length + exponentBytes.Length];
			blob[0] = 0;
			byte[] length = BitConverter.GetBytes((short)q.LC);
			length.CopyTo(blob, 1);
			int offset = 3;
			offset = OVA.CC(modulusBytes, blob, offset);
			offset = OVA.CC(exponentBytes, blob, offset);
			return blob;
		}

		/// <summary>
		/// Hides OVA.EC. It starts at offset 3, skipping the header without checking it, and reads
		/// the private exponent before the public one, as AC writes them.
		/// </summary>
		internal static new FVA EC(byte[] blob)
		{
			int offset = 3;
			byte[] modulusBytes = OVA.SC(blob, ref offset);
			byte[] privateExponentBytes = OVA.SC(blob, ref offset);
			byte[] publicExponentBytes = OVA.SC(blob, ref offset);
			byte[] pBytes = OVA.SC(blob, ref offset);
			byte[] qBytes = OVA.SC(blob, ref offset);
			byte[] dPBytes = OVA.SC(blob, ref offset);
			byte[] dQBytes = OVA.SC(blob, ref offset);
			byte[] qInvBytes = OVA.SC(blob, ref offset);
			return new FVA(new KMA(1, modulusBytes), new KMA(1, publicExponentBytes), new KMA(1, privateExponentBytes), new KMA(1, pBytes), new KMA(1, qBytes), new KMA(1, dPBytes), new KMA(1, dQBytes), new KMA(1, qInvBytes));
		}

		/// <summary>
		/// Read little-endian encoded 4-byte integer
		/// </summary>
		private static int ReadInt32(byte[] data, int offset)
		{
			return data[offset + 3] << 24 | data[offset + 2] << 16 | data[offset + 1] << 8 | data[offset];
		}

		/// <summary>
		/// Read little-endian encoded 4-byte unsigned integer
		/// </summary>
		private static uint ReadUInt32(byte[] data, int offset)
		{
			return (uint)data[offset + 3] << 24 | (uint)data[offset + 2] << 16 | (uint)data[offset + 1] << 8 | data[offset];
		}

		/// <summary>
		/// Remove little-endian byte array padding
		/// </summary>
		private static byte[] TrimLeadingZeros(byte[] data)
		{
			for (int i = 0; i < data.Length; i++)
			{
				if (data[i] != 0)
				{
					byte[] piece = new byte[data.Length - i];
					Buffer.BlockCopy(data, i, piece, 0, piece.Length);
					return piece;
				}
			}
			return null;
		}

		internal static FVA VC(byte[] blob, int offset)
		{
			if (blob == null)
			{
				throw new ArgumentNullException("blob");
			}
			// Only the first byte is checked here; a blob cut short further on fails inside the
			// try and comes out as a CryptographicException.
			if (offset >= blob.Length)
			{
				throw new ArgumentException("blob is too small.");
			}

			try
			{
				// Bytes 4 to 7 after offset are not checked; the magic is read from offset + 8.
				if (blob[offset] != 0x07 || // PRIVATEKEYBLOB (0x07)
					blob[offset + 1] != 0x02 || // Version (0x02)
					blob[offset + 2] != 0x00 || // Reserved (word)
					blob[offset + 3] != 0x00 ||
					ReadUInt32(blob, offset + 8) != 0x32415352) // DWORD magic = RSA2
				{
					throw new CryptographicException("Invalid blob header");
				}

				int bitlen = ReadInt32(blob, offset + 12);

				// The 4-byte public exponent is stored little-endian; reversing it gives
				// big-endian order with any high zero bytes kept.
				byte[] exponent = new byte[4];
				Buffer.BlockCopy(blob, offset + 16, exponent, 0, 4); // public exponent (DWORD)
				Array.Reverse(exponent);
				int position = offset + 20;

				// Example: a bitlen of 2048 gives modulusLength 256 and halfLength 128, so the
				// fields run 20 + 256 + 5 × 128 + 256 = 1172 bytes from offset.
				int modulusLength = bitlen >> 3;
				var modulus = new byte[modulusLength];
				Buffer.BlockCopy(blob, position, modulus, 0, modulusLength); // modulus
				Array.Reverse(modulus);
				position += modulusLength;

				int halfLength = modulusLength >> 1;

				var prime1 = new byte[halfLength];
				Buffer.BlockCopy(blob, position, prime1, 0, halfLength); //p
				Array.Reverse(prime1);
				position += halfLength;

				var prime2 = new byte[halfLength];
				Buffer.BlockCopy(blob, position, prime2, 0, halfLength); // q
				Array.Reverse(prime2);
				position += halfLength;

				var exponent1 = new byte[halfLength];
				Buffer.BlockCopy(blob, position, exponent1, 0, halfLength); // dp
				Array.Reverse(exponent1);
				position += halfLength;

				var exponent2 = new byte[halfLength];
				Buffer.BlockCopy(blob, position, exponent2, 0, halfLength); //dq
				Array.Reverse(exponent2);
				position += halfLength;

				var coefficient = new byte[halfLength];
				Buffer.BlockCopy(blob, position, coefficient, 0, halfLength); //iq
				Array.Reverse(coefficient);
				position += halfLength;

				// The private exponent is copied only when all of it fits; otherwise the
				// zero-filled array is passed on.
				var privateExponent = new byte[modulusLength];
				if (position + modulusLength <= blob.Length)
				{
					Buffer.BlockCopy(blob, position, privateExponent, 0, modulusLength);
					Array.Reverse(privateExponent);
				}

				return new FVA(new KMA(1, modulus), new KMA(1, exponent), new KMA(1, privateExponent), new KMA(1, prime1), new KMA(1, prime2), new KMA(1, exponent1), new KMA(1, exponent2), new KMA(1, coefficient));
			}
			catch (Exception e)
			{
				// Wraps every failure, including the header exception thrown above, so callers see
				// only a CryptographicException.
				throw new CryptographicException("Invalid blob.", e);
			}
		}

		internal KMA IC
		{
			get
			{
				return publicExponent;
			}
		}

		internal KMA QC
		{
			get
			{
				return p;
			}
		}

		internal KMA DC
		{
			get
			{
				return q;
			}
		}

		internal KMA GC
		{
			get
			{
				return dP;
			}
		}

		internal KMA YC
		{
			get
			{
				return dQ;
			}
		}

		internal KMA XC
		{
			get
			{
				return qInv;
			}
		}
	}
}
