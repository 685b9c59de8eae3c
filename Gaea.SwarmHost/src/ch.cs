using System;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;

internal sealed class StreamUtility
{
	public static void CopyStream(Stream input, Stream output)
	{
		byte[] buffer = new byte[81920];
		StreamUtility.Inflater inflater = new StreamUtility.Inflater(input);
		for (int count = inflater.Read(buffer, 0, buffer.Length); count > 0; count = inflater.Read(buffer, 0, buffer.Length))
		{
			output.Write(buffer, 0, count);
		}
	}

	public sealed class Inflater
	{
		private BitReader reader;
		private HuffmanTablePair tables = null;
		private int blockType = -1;
		private int copyDistance = -1;
		private bool isLastBlock = false;
		private int storedBytesLeft = 0;
		private long blockStartPosition = 0L;
		private long position = 0L;
		private bool isFinished = false;
		private int copyLength = 0;
		private SlidingWindow window = new SlidingWindow(32769);
		private bool blockEnded;

		public Inflater(Stream input)
		{
			reader = new BitReader(input);
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			if (count == 0 || isFinished)
			{
				return 0;
			}
			int total = 0;
			while (total < count)
			{
				if (blockType < 0)
				{
					do
					{
						isFinished = !ReadBlockHeader();
					}
					while (blockType < 0 && !isFinished);
				}
				if (isFinished)
				{
					break;
				}
				int read = ReadBlockData(buffer, offset + total, count - total);
				if (read <= 0)
				{
					blockType = -1;
					continue;
				}
				total += read;
			}
			return total;
		}

		private bool ReadBlockHeader()
		{
			if (!isLastBlock)
			{
				blockStartPosition = reader.Position;
				isLastBlock = reader.ReadBits(1) > 0;
				blockType = reader.ReadBits(3);
				switch (blockType)
				{
				case 5:
					reader.AlignToByte();
					storedBytesLeft = reader.ReadBits(16) ^ 25541;
					tables = null;
					blockEnded = true;
					break;
				case 1:
					storedBytesLeft = 0;
					tables = DeflateTables.ws;
					blockEnded = false;
					break;
				case 3:
					ReadDynamicTables(reader, out var literalLengths, out var distances);
					tables = DeflateTables.xc(literalLengths, distances);
					storedBytesLeft = 0;
					blockEnded = false;
					break;
				}
				position = reader.Position;
				return true;
			}
			return false;
		}

		private int ReadBlockData(byte[] buffer, int offset, int count)
		{
			int start = offset;
			if (blockType == 5)
			{
				if (storedBytesLeft > 0)
				{
					int chunk = Math.Min(count, storedBytesLeft);
					reader.ReadStoredBytes(buffer, offset, chunk);
					window.AppendBytes(buffer, offset, chunk);
					storedBytesLeft -= chunk;
					count -= chunk;
					offset += chunk;
				}
			}
			else if (!blockEnded)
			{
				if (copyLength > 0)
				{
					CopyMatch(buffer, ref offset, ref count);
				}
				while (count > 0)
				{
					int symbol = DecodeSymbol(reader, tables.yd);
					blockEnded = symbol == 256;
					if (blockEnded)
					{
						break;
					}
					if (symbol < 256)
					{
						buffer[offset++] = (byte)symbol;
						window.WriteByte((byte)symbol);
						count--;
						continue;
					}
					if (symbol <= 285)
					{
						int length = DecodeLength(reader, symbol);
						int distance = DecodeDistance(reader, tables.ye);
						copyLength = length;
						copyDistance = distance;
						CopyMatch(buffer, ref offset, ref count);
					}
				}
			}
			position = reader.Position;
			return offset - start;
		}

		private void CopyMatch(byte[] buffer, ref int offset, ref int count)
		{
			int length = Math.Min(copyLength, count);
			while (length > 0)
			{
				byte[] history = window.CopyFromHistory(copyDistance, Math.Min(length, copyDistance));
				count -= length;
				copyLength -= length;
				while (length > history.Length)
				{
					Array.Copy(history, 0, buffer, offset, history.Length);
					offset += history.Length;
					length -= history.Length;
					window.AppendBytes(history, 0, history.Length);
				}
				Array.Copy(history, 0, buffer, offset, length);
				window.AppendBytes(history, 0, length);
				offset += length;
				length = Math.Min(copyLength, count);
			}
		}

		public bool SkipBytes(int count)
		{
			byte[] buffer = new byte[1024];
			int read;
			while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
			{
				count -= read;
			}
			return count <= 0;
		}

		public void Drain()
		{
			byte[] buffer = new byte[1024];
			while (Read(buffer, 0, 1024) > 0)
			{
			}
		}

		private static int DecodeSymbol(BitReader reader, HuffmanNode node)
		{
			while (node != null && !node.xz)
			{
				node = ((reader.ReadBits(1) > 0) ? node.yc : node.yb);
			}
			return node.ya;
		}

		private static int DecodeLength(BitReader reader, int symbol)
		{
			int baseLength = 0;
			int extraBits = 0;
			DeflateTables.xf(symbol, out baseLength, out extraBits);
			if (extraBits > 0)
			{
				return baseLength + reader.ReadBits(extraBits);
			}
			return baseLength;
		}

		private static int DecodeDistance(BitReader reader, HuffmanNode node)
		{
			int symbol = DecodeSymbol(reader, node);
			int baseDistance = DeflateTables.ww[symbol];
			int extraBits = DeflateTables.wx[symbol];
			if (extraBits > 0)
			{
				int extra = reader.ReadBits(extraBits);
				return baseDistance + extra;
			}
			return baseDistance;
		}

		private void ReadDynamicTables(BitReader reader, out GridPoint[] literalLengths, out GridPoint[] distances)
		{
			int literalCount = reader.ReadBits(5) + 257;
			int distanceCount = reader.ReadBits(5) + 1;
			int codeLengthCount = reader.ReadBits(4) + 4;
			int[] codeLengthLengths = new int[19];
			int index = 0;
			while (index < codeLengthCount)
			{
				codeLengthLengths[DeflateTables.wt[index]] = reader.ReadBits(3);
				index++;
			}
			HuffmanNode codeLengthTree = DeflateTables.xd(DeflateTables.xa(codeLengthLengths));
			int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
			literalLengths = new GridPoint[literalCount];
			for (int i = 0; i < literalCount; i++)
			{
				literalLengths[i].Y = lengths[i];
			}
			DeflateTables.xb(literalLengths);
			distances = new GridPoint[distanceCount];
			int j;
			for (j = 0; j < distanceCount; j++)
			{
				distances[j].Y = lengths[j + literalCount];
			}
			DeflateTables.xb(distances);
		}

		private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count)
		{
			int[] lengths = new int[count];
			int i = 0;
			while (i < count)
			{
				int symbol = DecodeSymbol(reader, tree);
				if (symbol < 16)
				{
					lengths[i] = symbol;
					i++;
					continue;
				}
				if (symbol == 16)
				{
					int repeat = reader.ReadBits(2) + 3;
					for (int j = 0; j < repeat; j++)
					{
						lengths[i + j] = lengths[i - 1];
					}
					i += repeat - 1;
				}
				else
				{
					if (symbol == 17)
					{
						int zeros = reader.ReadBits(3) + 3;
						i += zeros - 1;
					}
					else if (symbol == 18)
					{
						int zeros = reader.ReadBits(7) + 11;
						i += zeros - 1;
					}
				}
				i++;
			}
			return lengths;
		}
	}

	private sealed class BitReader
	{
		private uint bitBuffer = 0u;
		private int bitsConsumed = 0;
		private int bitsBuffered = 0;
		private Stream stream;
		internal long Position = 0L;

		internal BitReader(Stream input)
		{
			stream = input;
		}

		internal int ReadBits(int count)
		{
			Position += count;
			for (int missing = count - (bitsBuffered - bitsConsumed); missing > 0; missing -= 8)
			{
				bitBuffer |= checked((uint)stream.ReadByte()) << bitsBuffered;
				bitsBuffered += 8;
			}
			int result = (int)((bitBuffer >> bitsConsumed) & ((1 << count) - 1));
			bitsConsumed += count;
			if (bitsBuffered == bitsConsumed)
			{
				bitsBuffered = (bitsConsumed = 0);
				bitBuffer = 0u;
				return result;
			}
			if (bitsConsumed >= 8)
			{
				bitBuffer >>= bitsConsumed;
				bitsBuffered -= bitsConsumed;
				bitsConsumed = 0;
			}
			return result;
		}

		internal void AlignToByte()
		{
			if (bitsBuffered != bitsConsumed)
			{
				Position += bitsBuffered - bitsConsumed;
			}
			bitsBuffered = (bitsConsumed = 0);
			bitBuffer = 0u;
		}

		internal void ReadStoredBytes(byte[] buffer, int offset, int count)
		{
			int read = stream.Read(buffer, offset, count);
			Position += read * 8;
		}
	}

	private sealed class SlidingWindow
	{
		private byte[] buffer;
		private int writeIndex = 0;
		internal int WindowSize;
		internal long TotalWritten = 0L;

		internal SlidingWindow(int size)
		{
			WindowSize = size;
			buffer = new byte[size];
		}

		internal void WriteByte(byte value)
		{
			buffer[writeIndex++] = value;
			if (writeIndex >= WindowSize)
			{
				writeIndex = 0;
			}
			TotalWritten++;
		}

		internal void AppendBytes(byte[] source, int offset, int count)
		{
			TotalWritten += count;
			if (count >= WindowSize)
			{
				Array.Copy(source, offset, buffer, 0, WindowSize);
				writeIndex = 0;
				return;
			}
			if (writeIndex + count > WindowSize)
			{
				int firstPart = WindowSize - writeIndex;
				Array.Copy(source, offset, buffer, writeIndex, firstPart);
				Array.Copy(source, offset + firstPart, buffer, 0, writeIndex + count - WindowSize);
				writeIndex = writeIndex + count - WindowSize;
			}
			else
			{
				Array.Copy(source, offset, buffer, writeIndex, count);
				writeIndex += count;
				if (writeIndex == WindowSize)
				{
					writeIndex = 0;
				}
			}
		}

		internal byte[] CopyFromHistory(int distance, int count)
		{
			byte[] result = new byte[count];
			if (writeIndex >= distance)
			{
				Array.Copy(buffer, writeIndex - distance, result, 0, count);
			}
			else
			{
				int wrapped = distance - writeIndex;
				if (wrapped < count)
				{
					Array.Copy(buffer, WindowSize - wrapped, result, 0, wrapped);
					Array.Copy(buffer, 0, result, wrapped, count - wrapped);
				}
				else
				{
					Array.Copy(buffer, WindowSize - wrapped, result, 0, count);
				}
			}
			return result;
		}
	}
}

internal sealed class XorCipher : SymmetricAlgorithm, ICryptoTransform, IDisposable
{
	public XorCipher()
	{
		LegalKeySizesValue = new KeySizes[1] {
			new KeySizes(128, 128, 0)
		};
		KeySize = 128;
		LegalBlockSizesValue = new KeySizes[1] {
			new KeySizes(128, 128, 0)
		};
		BlockSize = 128;
	}

	public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
	{
		key.CopyTo(Key, 0);
		iv.CopyTo(IV, 0);
		return this;
	}

	public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
	{
		key.CopyTo(Key, 0);
		iv.CopyTo(IV, 0);
		return this;
	}

	public override void GenerateIV()
	{
		byte[] array = new byte[16];
		RandomNumberGenerator.Fill(array);
		IV = array;
	}

	public override void GenerateKey()
	{
		byte[] array = new byte[16];
		RandomNumberGenerator.Fill(array);
		Key = array;
	}

	public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
	{
		int keyLength = Key.Length;
		for (int i = 0; i < inputCount; i++)
		{
			int ivByte = IV[i % IV.Length];
			outputBuffer[i + outputOffset] = (byte)(inputBuffer[i + inputOffset] ^ Key[ivByte % keyLength]);
		}
		return inputCount;
	}

	public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
	{
		byte[] array = new byte[inputCount];
		TransformBlock(inputBuffer, inputOffset, inputCount, array, 0);
		return array;
	}

	public bool CanReuseTransform
	{
		get
		{
			return true;
		}
	}

	public bool CanTransformMultipleBlocks
	{
		get
		{
			return true;
		}
	}

	public int InputBlockSize
	{
		get
		{
			return 16;
		}
	}

	public int OutputBlockSize
	{
		get
		{
			return 16;
		}
	}
}

internal class PayloadDecoder
{
	static PayloadDecoder()
	{
	}

	public static Stream DecodeStream(Stream input)
	{
		input = WrapInput(input);
		BinaryReader binaryReader = new BinaryReader(input);
		int headerLength = binaryReader.ReadUInt16();
		byte[] header = new byte[headerLength];
		binaryReader.Read(header, 0, headerLength);
		int ivLength = binaryReader.ReadByte();
		byte[] iv = new byte[ivLength];
		binaryReader.Read(iv, 0, iv.Length);
		for (int i = 0; i < headerLength; i++)
		{
			header[i] ^= iv[i % ivLength];
		}
		byte flags = 0;
		SymmetricAlgorithm symmetricAlgorithm = null;
		using (BinaryReader headerReader = new BinaryReader(new MemoryStream(header, false)))
		{
			headerReader.ReadString();
			flags = headerReader.ReadByte();
			byte algorithmCode = headerReader.ReadByte();
			byte keyOffset = headerReader.ReadByte();
			int keyLength = headerReader.ReadByte();
			byte[] key = new byte[keyLength];
			headerReader.Read(key, 0, keyLength);
			if (keyOffset < 64)
			{
				headerReader.Read(key, 0, keyLength);
			}
			else
			{
				byte[] publicKey = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
				if (publicKey == null)
				{
					throw new InvalidOperationException();
				}
				Buffer.BlockCopy(publicKey, keyOffset + 12, key, 0, keyLength);
			}
			symmetricAlgorithm = CreateAlgorithm(algorithmCode);
			symmetricAlgorithm.IV = iv;
			symmetricAlgorithm.Key = key;
		}
		MemoryStream memoryStream = new MemoryStream();
		if ((flags & 2) != 0)
		{
			using (CryptoStream cryptoStream = new CryptoStream(binaryReader.BaseStream, symmetricAlgorithm.CreateDecryptor(), CryptoStreamMode.Read))
			{
				CopyAllBytes(cryptoStream, memoryStream);
			}
			if ((flags & 1) != 0)
			{
				memoryStream.Position = 0L;
				MemoryStream inflatedStream = new MemoryStream();
				StreamUtility.CopyStream(memoryStream, inflatedStream);
				memoryStream = inflatedStream;
			}
		}
		else if (flags == 1)
		{
			StreamUtility.CopyStream(binaryReader.BaseStream, memoryStream);
		}
		else
		{
			CopyAllBytes(binaryReader.BaseStream, memoryStream);
		}
		memoryStream.Position = 0L;
		return memoryStream;
	}

	public static Stream WrapInput(Stream input)
	{
		return ResourceDecryptor.OpenProtectedStream(input);
	}

	public static SymmetricAlgorithm CreateAlgorithm(byte code)
	{
		switch (code)
		{
		case 1:
			return System.Security.Cryptography.DES.Create();
		case 2:
			return System.Security.Cryptography.Aes.Create();
		case 3:
			return System.Security.Cryptography.TripleDES.Create();
		case 4:
			return System.Security.Cryptography.Rijndael.Create();
		case 5:
			return System.Security.Cryptography.RC2.Create();
		case 6:
			return new XorCipher();
		case 7:
			return new CustomAlgorithm();
		default:
			throw new NotSupportedException(string.Format("Not supported encryption code {0}", code));
		}
	}

	public static void CopyAllBytes(Stream input, Stream output)
	{
		byte[] buffer = new byte[4096];
		while (true)
		{
			int read = input.Read(buffer, 0, buffer.Length);
			if (read <= 0)
			{
				break;
			}
			output.Write(buffer, 0, read);
		}
	}
}
