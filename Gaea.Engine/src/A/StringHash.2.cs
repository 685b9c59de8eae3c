/*
 * Computes a 32-bit FNV-1a hash over a string's UTF-16 code units. A null string returns 0. Any
 * exception is passed with the text and the current loop state to Log.O, then rethrown.
 */
using System;

namespace A
{
	internal sealed class StringHash
	{
		internal static uint Fnv1a(string text)
		{
			uint hash = default(uint);
			int i = default(int);
			try 
			{
				if (text != null)
				{
					hash = 2166136261u;
					for (i = 0; i < text.Length; i++)
					{
						// Each char is XORed into the hash, and the hash is then multiplied by the
						// FNV prime. In an unchecked context the product wraps modulo 2^32. An
						// empty string skips the loop and returns 2166136261 unchanged.
						hash = (text[i] ^ hash) * 16777619;
					}
				}
				return hash;
			}
			catch (Exception e) {
				Log.O(e, text, hash, i);
				throw;
			}
		}
	}
}
