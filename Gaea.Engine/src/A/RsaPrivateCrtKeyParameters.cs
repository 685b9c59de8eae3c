/*
 * Holds an RSA private key in CRT form and moves it to and from byte blobs. ToPrivateBlob and
 * ToPublicBlob write a tag byte, then a 16-bit value taken from q's CY, then the numbers as blocks
 * through the base class writer. FromBlob reads the private layout back from offset 3 with the
 * matching reader. FromCapiBlob instead parses a little-endian key layout with a fixed header,
 * reversing each number's bytes before building the key.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace A
{
	internal class RsaPrivateCrtKeyParameters : RsaKeyParameters
	{
		private readonly AFJ publicExponent;
		private readonly AFJ p;
		private readonly AFJ q;
		private readonly AFJ dP;
		private readonly AFJ dQ;
		private readonly AFJ qInv;

		/// <summary>
		/// The base class keeps the private exponent as its exponent, flagged private by true; the
		/// public exponent and CRT values are kept here.
		/// </summary>
		internal RsaPrivateCrtKeyParameters(AFJ modulus, AFJ publicExponent, AFJ privateExponent, AFJ p, AFJ q, AFJ dP, AFJ dQ, AFJ qInv) : base(true, modulus, privateExponent)
		{
			this.publicExponent = publicExponent;
			this.p = p;
			this.q = q;
			this.dP = dP;
			this.dQ = dQ;
			this.qInv = qInv;
		}

		internal byte[] ToPrivateBlob()
		{
			byte[] modulusBytes = modulus.BJ();
			byte[] exponentBytes = exponent.BJ();
			byte[] publicExponentBytes = publicExponent.BJ();
			byte[] pBytes = p.BJ();
			byte[] qBytes = q.BJ();
			byte[] dPBytes = dP.BJ();
			byte[] dQBytes = dQ.BJ();
			byte[] qInvBytes = qInv.BJ();

			// Size is the 3-byte header plus two bytes for each of the eight blocks plus the
			// number bytes; tag 1 marks a private blob.
			byte[] blob = new byte[3 + 2 * 8 + modulusBytes.Length + exponentBytes.Length + publicExponentBytes.Length + pBytes.Length + qBytes.Length + dPBytes.Length + dQBytes.Length + qInvBytes.Length];
			blob[0] = 1;
			// BitConverter writes the short in machine byte order into bytes 1 and 2.
			byte[] l = BitConverter.GetBytes((short)q.CY);
			l.CopyTo(blob, 1);
			int startoffset = 3;
			startoffset = RsaKeyParameters.WriteBlock(modulusBytes, blob, startoffset);
			startoffset = RsaKeyParameters.WriteBlock(exponentBytes, blob, startoffset);
			startoffset = RsaKeyParameters.WriteBlock(publicExponentBytes, blob, startoffset);
			startoffset = RsaKeyParameters.WriteBlock(pBytes, blob, startoffset);
			startoffset = RsaKeyParameters.WriteBlock(qBytes, blob, startoffset);
			startoffset = RsaKeyParameters.WriteBlock(dPBytes, blob, startoffset);
			startoffset = RsaKeyParameters.WriteBlock(dQBytes, blob, startoffset);
			startoffset = RsaKeyParameters.WriteBlock(qInvBytes, blob, startoffset);
			return blob;
		}

		internal byte[] ToPublicBlob()
		{
			byte[] modulusBytes = modulus.BJ();
			byte[] exponentBytes = publicExponent.BJ();

			// Same header as the private blob but with tag 0 and only the modulus and public
			// exponent, so RsaEngine routes it to RsaKeyParameters.FromBlob.
			byte[] blob = new byte[3 + 2 + 2 + modulusBytes.Length + exponentBytes.Length];
			blob[0] = 0;
			byte[] l = BitConverter.GetBytes((short)q.CY);
			l.CopyTo(blob, 1);
			int startoffset = 3;
			startoffset = RsaKeyParameters.WriteBlock(modulusBytes, blob, startoffset);
			startoffset = RsaKeyParameters.WriteBlock(exponentBytes, blob, startoffset);
			return blob;
		}

		internal static new RsaPrivateCrtKeyParameters FromBlob(byte[] blob)
		{
			// Skips the tag and 16-bit header; blocks are read in the order ToPrivateBlob writes
			// them, the second being the private exponent, which the constructor call places
			// accordingly.
			int index = 3;
			byte[] modulus = RsaKeyParameters.ReadBlock(blob, ref index);
			byte[] d = RsaKeyParameters.ReadBlock(blob, ref index);
			byte[] exponent = RsaKeyParameters.ReadBlock(blob, ref index);
			byte[] p = RsaKeyParameters.ReadBlock(blob, ref index);
			byte[] q = RsaKeyParameters.ReadBlock(blob, ref index);
			byte[] pExponent = RsaKeyParameters.ReadBlock(blob, ref index);
			byte[] qExponent = RsaKeyParameters.ReadBlock(blob, ref index);
			byte[] inverseQ = RsaKeyParameters.ReadBlock(blob, ref index);
			return new RsaPrivateCrtKeyParameters(new AFJ(1, modulus), new AFJ(1, exponent), new AFJ(1, d), new AFJ(1, p), new AFJ(1, q), new AFJ(1, pExponent), new AFJ(1, qExponent), new AFJ(1, inverseQ));
		}

		/// <summary>
		/// Reads four bytes as little-endian, lowest byte first.
		/// </summary>
		private static int ToInt32(byte[] buffer, int offset)
		{
			return (((int)buffer[offset + 3]) << 24) |
				(((int)buffer[offset + 2]) << 16) | (((int)buffer[offset + 1]) << 8) | (int)buffer[offset];
		}

		private static uint ToUInt32(byte[] buffer, int offset)
		{
			return (((uint)buffer[offset + 3]) << 24) |
				(((uint)buffer[offset + 2]) << 16) | (((uint)buffer[offset + 1]) << 8) | (uint)buffer[offset];
		}

		/// <summary>
		/// Returns a copy starting at the first nonzero byte, or null when the array is empty or
		/// all zeros.
		/// </summary>
		private static byte[] TrimLeadingZeros(byte[] data)
		{
			for (int i = 0; i < data.Length; i++)
			{
				if (data[i] != (byte)0)
				{
					byte[] temp = new byte[data.Length - i];

					Buffer.BlockCopy(data, i, temp, 0, temp.Length);
					return temp;
				}
			}

			return null;
		}

		internal static RsaPrivateCrtKeyParameters FromCapiBlob(byte[] blob, int offset)
		{
			if (blob == null)
			{
				throw new ArgumentNullException("blob");
			}
			if (offset >= blob.Length)
			{
				throw new ArgumentException("blob is too small.");
			}

			try
			{
				// The first four bytes and a 32-bit value at offset 8 must match fixed header
				// constants; any exception raised inside the try, including this one, is rethrown
				// as Invalid blob.
				if (blob[offset] != (byte)0x07 ||
				blob[offset + 1] != (byte)0x02 ||
				blob[offset + 2] != (byte)0x00 ||
				blob[offset + 3] != (byte)0x00 ||
				ToUInt32(blob, offset + 8) != 0x32415352/*843141970*/)
				{
					throw new CryptographicException("Invalid blob header");
				}
				// Fields are stored least significant byte first, so each is reversed to
				// big-endian before being passed to AFJ.
				int bitLength = ToInt32(blob, offset + 0xc);
				byte[] exponent = new byte[4];
				Buffer.BlockCopy(blob, offset + 0x10, exponent, 0, 4);
				Array.Reverse(exponent);

				int position = offset + 0x14;
				// A bit length of 1024 gives a 128-byte modulus and 64-byte primes, exponents and
				// coefficient, read back to back.
				int byteLength = bitLength >> 3;
				byte[] modulus = new byte[byteLength];
				Buffer.BlockCopy(blob, position, modulus, 0, byteLength);
				Array.Reverse(modulus);
				position += byteLength;

				int halfLength = byteLength >> 1;
				byte[] prime1 = new byte[halfLength];
				Buffer.BlockCopy(blob, position, prime1, 0, halfLength);
				Array.Reverse(prime1);
				position += halfLength;

				byte[] prime2 = new byte[halfLength];
				Buffer.BlockCopy(blob, position, prime2, 0, halfLength);
				Array.Reverse(prime2);
				position += halfLength;

				byte[] exponent1 = new byte[halfLength];
				Buffer.BlockCopy(blob, position, exponent1, 0, halfLength);
				Array.Reverse(exponent1);
				position += halfLength;

				byte[] exponent2 = new byte[halfLength];
				Buffer.BlockCopy(blob, position, exponent2, 0, halfLength);
				Array.Reverse(exponent2);
				position += halfLength;

				byte[] coefficient = new byte[halfLength];
				Buffer.BlockCopy(blob, position, coefficient, 0, halfLength);
				Array.Reverse(coefficient);
				position += halfLength;

				byte[] privateExponent = new byte[byteLength];
				// The private exponent is copied only if the blob holds all of it; otherwise it
				// stays zero bytes.
				if ((position + byteLength) <= blob.Length)
				{
					Buffer.BlockCopy(blob, position, privateExponent, 0, byteLength);
					Array.Reverse(privateExponent);
				}
				return new RsaPrivateCrtKeyParameters(new AFJ(1, modulus), new AFJ(1, exponent), new AFJ(1, privateExponent), new AFJ(1, prime1), new AFJ(1, prime2), new AFJ(1, exponent1), new AFJ(1, exponent2), new AFJ(1, coefficient));
			}
			catch (Exception ex)
			{
				throw new CryptographicException("Invalid blob.", ex);
			}
		}

		internal AFJ PublicExponent
		{ get { return publicExponent; } }

		internal AFJ P
		{ get { return p; } }

		internal AFJ Q
		{ get { return q; } }

		internal AFJ DP
		{ get { return dP; } }

		internal AFJ DQ
		{ get { return dQ; } }

		internal AFJ QInv
		{ get { return qInv; } }
	}
}
