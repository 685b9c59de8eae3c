/*
 * Carries a modulus and an exponent for RsaCoreEngine and reads keys from length-prefixed byte
 * blocks. WriteBlock and ReadBlock share one framing, a two-byte BitConverter length followed by
 * the data, so a block written by one is read back by the other.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace A
{
	internal class RsaKeyParameters : KBJ
	{
		internal readonly AFJ modulus;
		internal readonly AFJ exponent;

		internal RsaKeyParameters(bool isPrivate, AFJ modulus, AFJ exponent) : base(isPrivate)
		{
			this.modulus = modulus;
			this.exponent = exponent;
		}

		internal AFJ Modulus
		{ get { return modulus; } }
		internal AFJ Exponent
		{ get { return exponent; } }

		/// <summary>
		/// Returns the offset just past the written block, so calls can be chained. BitConverter
		/// uses machine byte order, so writer and reader must agree on endianness.
		/// </summary>
		internal static int WriteBlock(byte[] data, byte[] buffer, int offset)
		{
			byte[] bytes = new byte[2];
			bytes = BitConverter.GetBytes((short)data.Length);
			bytes.CopyTo(buffer, offset);
			offset += 2;
			data.CopyTo(buffer, offset);
			offset += data.Length;
			return offset;
		}

		/// <summary>
		/// Advances offset past the block, ready for the next ReadBlock.
		/// </summary>
		internal static byte[] ReadBlock(byte[] buffer, ref int offset)
		{
			int length = BitConverter.ToInt16(buffer, offset);
			offset = offset + 2;
			byte[] block = new byte[length];
			Array.Copy(buffer, offset, block, 0, length);
			offset = offset + length;
			return block;
		}

		/// <summary>
		/// Skips the first three bytes, then reads the modulus block and the exponent block in that
		/// order, and passes false to the base.
		/// </summary>
		internal static RsaKeyParameters FromBlob(byte[] blob){int index = 3;byte[] modulus = ReadBlock(blob, ref index);byte[] exponent = ReadBlock(blob, ref index);return new RsaKeyParameters(false, new AFJ(1, modulus), new AFJ(1, exponent));}
	}
}
