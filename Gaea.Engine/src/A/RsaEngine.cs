/*
 * Performs RSA on byte arrays. A key blob is parsed into public or private CRT parameters
 * according to its first byte, and the engine is initialised with it. The data is then pushed
 * through the core block by block: each block's bytes are converted in, processed and converted
 * out. Init must run before ProcessBlock or the block-size getters.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

namespace A
{
	internal class RsaEngine
	{
		private RsaCoreEngine core;

		public RsaEngine() { }

		internal string AlgorithmName
		{ get { return "RSA"; } }

		/// <summary>
		/// Creates the core on first use only, so later calls re-key the same core instead of
		/// replacing it.
		/// </summary>
		internal void Init(bool forEncryption, VBJ parameters)
		{
			if (this.core == null)
			{
				this.core = new RsaCoreEngine();
			}

			this.core.Init(forEncryption, parameters);
		}

		internal int GetInputBlockSize()
		{
			return core.GetInputBlockSize();
		}

		internal int GetOutputBlockSize()
		{
			return core.GetOutputBlockSize();
		}

		internal byte[] ProcessBlock(byte[] input, int inOff, int inLen)
		{
			if (this.core == null)
			{
				throw new InvalidOperationException("RSA engine not initialised");
			}

			return this.core.ConvertOutput(this.core.ProcessBlock(
					this.core.ConvertInput(input, inOff, inLen)));
		}

		internal static PBJ GenerateKeyPair(int strength)
		{
			ABJ generator = new ABJ();
			generator.O(new KeyGenerationParameters(new RNGCryptoServiceProvider(), strength));
			PBJ result = generator.S();
			return result;
		}

		internal static byte[] Encrypt(byte[] data, byte[] keyBlob)
		{
			RsaEngine engine = new RsaEngine();
			VBJ key;

			// A first byte of zero selects the public blob reader and any other value the private
			// CRT reader, matching the tags the blob writers set.
			if (keyBlob[0] == 0)
			{
				key = RsaKeyParameters.FromBlob(keyBlob);
			}
			else
			{
				key = RsaPrivateCrtKeyParameters.FromBlob(keyBlob);
			}

			engine.Init(true, key);

			int blockSize = engine.GetInputBlockSize();
			ArrayList output = new ArrayList();
			int offset = 0;

			// Data is cut into input-block-size chunks and the outputs are concatenated; with a
			// block size of 10 and 25 bytes of data, chunks of 10, 10 and 5 are processed.
			while (offset < data.Length)
			{
				int length = System.Math.Min(blockSize, (data.Length - offset));
				output.AddRange(engine.ProcessBlock(data, offset, length));
				offset += blockSize;
			}

			return (byte[])output.ToArray(typeof(byte));
		}

		internal static byte[] Decrypt(byte[] data, byte[] keyBlob)
		{
			RsaEngine engine = new RsaEngine();
			VBJ key;

			if (keyBlob[0] == 0)
			{
				key = RsaKeyParameters.FromBlob(keyBlob);
			}
			else
			{
				key = RsaPrivateCrtKeyParameters.FromBlob(keyBlob);
			}

			engine.Init(false, key);

			int blockSize = engine.GetInputBlockSize();
			ArrayList output = new ArrayList();
			int offset = 0;

			// Only a block with more data after it is padded back to the output block size, so a
			// final block, even a full one, keeps whatever length the core returns.
			while (offset < data.Length)
			{
				int length = Math.Min(blockSize, (data.Length - offset));
				byte[] block = engine.ProcessBlock(data, offset, length);
				// Each block but the last held a whole block of plain data, so the zeros it began
				// with are put back.
				if (offset + blockSize < data.Length && block.Length < engine.GetOutputBlockSize())
				{
					output.AddRange(new byte[engine.GetOutputBlockSize() - block.Length]);
				}
				output.AddRange(block);
				offset += blockSize;
			}

			return (byte[])output.ToArray(typeof(byte));
		}
	}
}
