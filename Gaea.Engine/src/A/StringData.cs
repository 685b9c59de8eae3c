/*
 * Loads its own named resource the same way as the byte-block reader. It then returns strings
 * stored at byte offsets behind the same one-, two- or four-byte length prefix.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace A
{
	internal class StringData
	{
		internal static readonly Byte[] Data;

		static StringData()
		{
			if (Data == null)
			{
				String ns = "R2FlYS5FbmdpbmUk";

				Byte[] buffer2 = Convert.FromBase64String(ns);
				String ns2 = Encoding.UTF8.GetString(buffer2, 0, buffer2.Length);
				Stream manifestResourceStream =
					Assembly.GetExecutingAssembly().GetManifestResourceStream(ns2);
				Data =
					CGA.W(97L, manifestResourceStream);
			}
		}

		internal static
		String  GetString(Int32 q)
		{
			Int32 num = 0;

			if ((Data[q] & 128) == 0)
			{
				num =  Data[q];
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

			// The count is in bytes of UTF-16 text, so 6 yields three characters; zero yields the
			// empty string.
			if (num < 1)
			{
				return String.Empty;
			}

			// Interning means repeated reads of one offset return the same string instance.
			return String.Intern(Encoding.Unicode.GetString(Data, q, num));
		}
	}
}
