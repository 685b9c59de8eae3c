/*
 * Computes a 32-bit FNV-1a hash over a string's UTF-16 characters. A null string hashes to 0, and
 * an empty string returns the offset basis unchanged.
 */
namespace A
{
	internal sealed class StringHash
	{
		internal static uint Fnv1a32(string text)
		{
			unchecked
			{
				uint hash = 0U;
				if (text != null)
				{
					hash = 2166136261U;
					for (int i = 0; i < text.Length; i++)
					{
						// The whole 16-bit char is XORed in before the multiply, which wraps
						// modulo 2^32 under unchecked. For "a" (0x61), 0x811C9DC5 ^ 0x61 =
						// 0x811C9DA4, and multiplying that by the prime gives 0xE40C292C.
						hash = (text[i] ^ hash) * 16777619U;
					}
				}
				return hash;
			}
		}
	}
}
