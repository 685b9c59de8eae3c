/*
 * Performs the raw RSA step on one block: M stores the key, the direction and bitSize, then U
 * wraps a byte slice as a KMA, N applies the key and O returns bytes. M must run first, because
 * its state sets both block sizes and the path N takes.
 */
using System;

namespace A
{
	internal class BVA
	{
		private OVA key;

		private bool forEncryption;

		private int bitSize;

		internal void M(bool forEncryption, YVA key)
		{
			this.key = (OVA)key;

			this.forEncryption = forEncryption;
			bitSize = this.key.J.LC;
		}

		internal int I()
		{
			// Example: a bitSize of 1024 gives 127-byte input blocks and 128-byte output blocks
			// when encrypting; decryption swaps the two.
			if (forEncryption)
			{
				return (bitSize - 1) / 8;
			}
			return (bitSize + 7) / 8;
		}

		internal int D()
		{
			if (forEncryption)
			{
				return (bitSize + 7) / 8;
			}
			return (bitSize - 1) / 8;
		}

		internal KMA U(byte[] input, int offset, int length)
		{
			byte[] block;
			if (offset != 0 || length != input.Length)
			{
				block = new byte[length];
				System.Array.Copy(input, offset, block, 0, length);
			}
			else
			{
				block = input;
			}
			KMA value = new KMA(1, block);
			return value;
		}

		internal byte[] O(KMA result)
		{
			byte[] output = result.KE();
			if (forEncryption)
			{
				int outputSize = D();
				// Encrypted output is left-padded with zeros to the full block; decrypted output
				// keeps its shorter length.
				if (output.Length < outputSize)
				{
					byte[] padded = new byte[outputSize];
					output.CopyTo(padded, padded.Length - output.Length);
					output = padded;
				}
			}
			return output;
		}

		internal KMA N(KMA input)
		{
			if (key is FVA)
			{
				FVA crtKey = (FVA)key;
				KMA p = crtKey.QC;
				KMA q = crtKey.DC;
				KMA dP = crtKey.GC;
				KMA dQ = crtKey.YC;
				KMA qInv = crtKey.XC;
				KMA mP = input.PE(p).NS(dP, p);
				KMA mQ = input.PE(q).NS(dQ, q);
				KMA h = mP.YE(mQ);
				h = h.WS(qInv);
				h = h.HS(p);
				KMA m = h.WS(q);
				m = m.UC(mQ);
				return m;
			}
			return input.NS(key.RC, key.J);

		}
	}
}
