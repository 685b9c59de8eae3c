using System.Collections;
using System.Security.Cryptography;
using System;

namespace A
{
	internal class NVA
	{
		private BVA engine;

		internal string S
		{
			get
			{
				return "RSA";
			}
		}

		internal void E(bool forEncryption, YVA key)
		{
			if (engine == null)
			{
				engine = new BVA();
			}
			engine.M(forEncryption, key);
		}

		internal int M()
		{
			return engine.I();
		}

		internal int I()
		{
			return engine.D();
		}

		internal byte[] D(byte[] input, int offset, int length)
		{
			if (engine == null)
			{
				throw new System.InvalidOperationException("RSA engine not initialised");
			}
			return engine.O(engine.N(engine.U(input, offset, length)));
		}

		internal static GVA U(int strength)
		{
			HVA generator = new HVA();
			generator.M(new KVA(new RNGCryptoServiceProvider(), strength));
			GVA keyPair = generator.I();
			return keyPair;
		}

		internal static byte[] O(byte[] data, byte[] keyBlob)
		{
			NVA cipher = new NVA();

			YVA key;
			// FVA.TC writes byte 0 as 0 for a public blob, and FVA.AC writes it as 1 for a private
			// blob.
			if (keyBlob[0] == 0)
			{
				key = OVA.EC(keyBlob);
			}
			else
			{
				key = FVA.EC(keyBlob);
			}
			cipher.E(true, key);
			int blockSize = cipher.M();
			System.Collections.ArrayList output = new System.Collections.ArrayList();
			int position = 0;
			while (position < data.Length)
			{
				// Example: a 1024-bit key gives 127-byte chunks, so 300 bytes become chunks of
				// 127, 127 and 46 and an output of 3 × 128 = 384 bytes.
				int length = System.Math.Min(blockSize, data.Length - position);
				output.AddRange(cipher.D(data, position, length));
				position += blockSize;
			}
			return (byte[])output.ToArray(typeof(byte));
		}

		internal static byte[] N(byte[] data, byte[] keyBlob)
		{
			NVA cipher = new NVA();
			YVA key;
			if (keyBlob[0] == 0)
			{
				key = OVA.EC(keyBlob);
			}
			else
			{
				key = FVA.EC(keyBlob);
			}
			cipher.E(false, key);
			// When decrypting, M returns the full ciphertext block length, so each chunk is one
			// encrypted block.
			int blockSize = cipher.M();
			System.Collections.ArrayList output = new System.Collections.ArrayList();
			int position = 0;

			while (position < data.Length)
			{
				int length = System.Math.Min(blockSize, data.Length - position);
				byte[] block = cipher.D(data, position, length);
				// Each block but the last held a whole block of plain data, so the zeros it began
				// with are put back.
				if (position + blockSize < data.Length && block.Length < cipher.I())
				{
					output.AddRange(new byte[cipher.I() - block.Length]);
				}
				output.AddRange(block);
				position += blockSize;
			}
			return (byte[])output.ToArray(typeof(byte));
		}
	}
}
