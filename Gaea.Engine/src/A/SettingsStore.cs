/*
 * Keeps a string-keyed Hashtable of settings, persisted as one byte blob through the GLF store.
 * Load reads the blob with store.VD, splits it into alternating key and value fields and refills
 * values. Save writes every pair with FieldWriter and passes the bytes to store.XD. Prepare loads
 * once, and Commit, Flush and Persist all just save. Save does not load first, so saving before
 * loading replaces the stored blob with whatever values holds.
 */
using System;
using System.Collections;
using System.Text;

namespace A
{
	internal sealed class SettingsStore
	{
		internal GLF store;
		internal Hashtable values = new Hashtable();

		private bool loaded = false;

		public SettingsStore(GLF store)
		{
			this.store = store;
		}

		private void EnsureLoaded()
		{
			try
			{
				if (!this.loaded)
				{
					this.Load();
					this.loaded = true;
				}
			}
			catch (Exception ex)
			{
				IDU.D(ex, this);
				throw;
			}
		}

		public void Commit()
		{
			try
			{
				this.Save();
			}
			catch (Exception ex)
			{
				IDU.D(ex, this);
				throw;
			}
		}

		internal bool Save()
		{
			byte[] array = default(byte[]);
			try
			{
				array = this.Serialize();
				// With no entries, FieldWriter returns null, so an empty array is stored instead,
				// and Load later skips it.
				if (array == null)
				{
					array = new byte[0];
				}
				if (array != null)
				{
					this.store.XD(array);
				}
				return false;
			}
			catch (Exception ex)
			{
				IDU.J(ex, this, array);
				throw;
			}
		}

		internal void Load()
		{
			byte[] array = default(byte[]);
			try
			{
				array = this.store.VD();
				// A missing or empty blob leaves values untouched but still marks the store as
				// loaded.
				if (array != null && array.Length > 0)
				{
					this.Deserialize(array);
				}
				this.loaded = true;
			}
			catch (Exception ex)
			{
				IDU.J(ex, this, array);
				throw;
			}
		}

		internal void Flush()
		{
			try
			{
				this.Save();
			}
			catch (Exception ex)
			{
				IDU.D(ex, this);
				throw;
			}
		}

		internal void Prepare()
		{
			try
			{
				this.EnsureLoaded();
			}
			catch (Exception ex)
			{
				IDU.D(ex, this);
				throw;
			}
		}

		internal void Persist()
		{
			try
			{
				this.Save();
			}
			catch (Exception ex)
			{
				IDU.D(ex, this);
				throw;
			}
		}

		private byte[] Serialize()
		{
			FieldWriter writer = default(FieldWriter);
			string key = default(string);
			object value = default(object);
			IEnumerator enumerator = default(IEnumerator);
			IDisposable disposable = default(IDisposable);
			try
			{
				writer = new FieldWriter();
				enumerator = this.values.Keys.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						// Keys must be strings or this cast throws. Values are stored through
						// ToString, so they reload as strings. A null value becomes a null field
						// and reloads as null. Hashtable order is unspecified; only the pairing
						// matters.
						key = (string)enumerator.Current;
						writer.Write(key.ToString());
						value = this.values[key];
						writer.Write(value == null ? null : value.ToString());
					}
				}
				finally
				{
					disposable = enumerator as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
				return writer.GetData();
			}
			catch (Exception ex)
			{
				IDU.M(ex, this, writer, key, value, enumerator, disposable);
				throw;
			}
		}

		private void Deserialize(byte[] data)
		{
			string @string = default(string);
			ArrayList list = default(ArrayList);
			int num = default(int);
			try
			{
				// Existing entries are dropped before the stored pairs are added. Fields must come
				// in key, value pairs; an odd count makes list[num + 1] go out of range.
				this.values.Clear();
				if (data != null)
				{
					@string = Encoding.UTF8.GetString(data, 0, data.Length);
					list = Split(@string);
					num = 0;
					for (; num < list.Count; num += 2)
					{
						this.values[list[num]] = list[num + 1];
					}
				}
			}
			catch (Exception ex)
			{
				IDU.U(ex, this, data, @string, list, num);
				throw;
			}
		}

		/// <summary>
		/// Scans for '`' separators. A '`' directly after '~' does not end the field, so "a~`b`c"
		/// gives "a~`b" (passed through OGF.E) and then "c". Text after the last separator becomes
		/// a final field, while a trailing separator adds nothing.
		/// </summary>
		internal static ArrayList Split(string text)
		{
			ArrayList result = default(ArrayList);
			int position = default(int);
			int start = default(int);
			int separator = default(int);
			string value = default(string);
			string field = default(string);
			try
			{
				result = new ArrayList();
				if (text == null || text.Length == 0)
				{
					return result;
				}
				position = 0;
				start = position;
				while (position < text.Length)
				{
					separator = text.IndexOf('`', position);
					if (separator == -1)
					{
						value = text.Substring(start, text.Length - start);
						value = OGF.E(value);
						result.Add(value);
						break;
					}
					if (separator > 0 && text[separator - 1] == '~')
					{
						position = separator + 1;
					}
					else
					{
						// Two adjacent separators, or one at the very start, produce an empty
						// field, which is read as null, matching how FieldWriter writes null.
						if (separator == start)
						{
							result.Add(null);
						}
						else
						{
							field = text.Substring(start, separator - start);
							field = OGF.E(field);
							// Mirrors FieldWriter.Write: the empty marker becomes an empty string,
							// and its substitute becomes the marker again.
							if (field == LYU.D(44287))
							{
								field = string.Empty;
							}
							else if (field == LYU.D(44290))
							{
								field = LYU.D(44287);
							}
							result.Add(field);
						}
						position = separator + 1;
						start = position;
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				IDU.N(ex, text, result, position, start, separator, value, field);
				throw;
			}
		}
	}
}
