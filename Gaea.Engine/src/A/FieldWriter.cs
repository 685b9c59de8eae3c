/*
 * Encodes strings as separator-terminated UTF-8 fields in a growing memory stream. A null value is
 * written as the separator alone, and an empty value as a marker followed by the separator.
 * SettingsStore.Split reads the same layout back. GetData takes one snapshot of the stream and
 * keeps returning it.
 */
using System;
using System.IO;
using System.Text;

namespace A
{
	internal sealed class FieldWriter
	{
		internal MemoryStream stream;
		internal byte[] data;
		/// <summary>
		/// Reused encode buffer that grows on demand: with 200 bytes, a 300-byte value grows it to
		/// 400 and a 500-byte value grows it to 500.
		/// </summary>
		internal byte[] buffer = new byte[200];
		private static byte[] separator = Encoding.UTF8.GetBytes(OGF.mq);
		private static byte[] emptyMarker = Encoding.UTF8.GetBytes(LYU.D(44287));

		internal FieldWriter()
		{
			this.stream = new MemoryStream();
		}

		internal void Write(string value)
		{
			int byteCount = default(int);
			int bytes = default(int);
			try
			{
				if (value == null)
				{
					this.stream.Write(FieldWriter.separator, 0, FieldWriter.separator.Length);
					return;
				}
				if (value.Length == 0)
				{
					this.stream.Write(FieldWriter.emptyMarker, 0, FieldWriter.emptyMarker.Length);
					this.stream.Write(FieldWriter.separator, 0, FieldWriter.separator.Length);
					return;
				}
				// A one-character value equal to the empty marker is swapped for LYU.D(44290), so
				// it is not read back as an empty string; Split maps it back.
				if (value.Length == 1 && value == LYU.D(44287))
				{
					value = LYU.D(44290);
				}
				value = OGF.I(value);
				byteCount = Encoding.UTF8.GetByteCount(value);
				if (byteCount > this.buffer.Length)
				{
					this.buffer = new byte[Math.Max(byteCount, this.buffer.Length * 2)];
				}
				bytes = Encoding.UTF8.GetBytes(value, 0, value.Length, this.buffer, 0);
				this.stream.Write(this.buffer, 0, bytes);
				this.stream.Write(FieldWriter.separator, 0, FieldWriter.separator.Length);
			}
			catch (Exception ex)
			{
				IDU.C(ex, this, value, byteCount, bytes);
				throw;
			}
		}

		internal byte[] GetData()
		{
			try
			{
				// Cached after the first call or after SetData, so writes made afterwards do not
				// appear. Returns null when nothing was written.
				if (this.data != null)
				{
					return this.data;
				}
				if (this.stream.Position == 0)
				{
					return null;
				}
				this.data = this.stream.ToArray();
				return this.data;
			}
			catch (Exception ex)
			{
				IDU.D(ex, this);
				throw;
			}
		}

		internal void SetData(byte[] data)
		{
			try
			{
				this.data = data;
			}
			catch (Exception ex)
			{
				IDU.J(ex, this, data);
				throw;
			}
		}
	}
}
