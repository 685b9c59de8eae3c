/*
 * Reads a named manifest resource of the executing assembly into one static byte array at type
 * initialization. Numbers and length-prefixed byte blocks are then served from that array by byte
 * offset.
 */
using System;
using System.IO;
using System.Reflection;

namespace A
{
	internal class ResourceData
	{
		internal static readonly Byte[] Data;

		static ResourceData()
		{
			if (Data == null)
			{
				// The resource name is stored as Base64 and turned into UTF-8 text before the
				// lookup.
				String ns2 = "R2FlYS5FbmdpbmUl";

				Byte[] buffer2 = Convert.FromBase64String(ns2);
				String ns = System.Text.Encoding.UTF8.GetString(buffer2, 0, buffer2.Length);
				Stream manifestResourceStream =
					Assembly.GetExecutingAssembly().GetManifestResourceStream(ns);
				Data =
					CGA.W(97L, manifestResourceStream);
			}
		}

		internal readonly Int32 Slot;

		/// <summary>
		/// Offsets are byte positions into Data, and BitConverter reads them in the machine's byte
		/// order.
		/// </summary>
		internal static
		Int32  ReadInt32(Int32 q) { return BitConverter.ToInt32(Data, q); }

		internal static
		Int64  ReadInt64(Int32 q) { return BitConverter.ToInt64(Data, q); }

		internal static
		Single  ReadSingle(Int32 q) { return BitConverter.ToSingle(Data, q); }

		internal static
		Double  ReadDouble(Int32 q) { return BitConverter.ToDouble(Data, q); }

		internal static
		void CopyArray(Array u, Int32 q)
		{
			Int32 num = 0;

			// Length prefix: if the high bit is clear, the count is one byte (0x05 gives 5). If
			// the top bits are 10, it is two bytes (0x81 0x02 gives 258). If they are 11, it is
			// four bytes with those two bits masked off.
			if ((Data[q] & 128) == 0)
			{
				num = Data[q];
				q++;
			}
			else
			{
				if ((Data[q] & 64) == 0)
				{
					num  =  (Data[q] & -129)<<8;
					num |=  Data[q + 1];
					q   +=  2;
				}
				else
				{
					num  =  (Data[q] & -193)<<24;
					num |=  Data[q + 1]<<16;
					num |=  Data[q + 2]<<8;
					num |=  Data[q + 3];
					q   +=  4;
				}
			}

			// A zero count leaves the target array untouched; otherwise the bytes go to its start.
			if (num < 1)
			{
				return;
			}

			Buffer.BlockCopy(Data, q, u, 0, num);
		}
	}
}
