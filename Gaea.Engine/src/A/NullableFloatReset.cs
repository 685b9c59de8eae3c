/*
 * Clears the referenced nullable float in place, so HasValue becomes false.
 */
namespace A
{
	internal sealed class NullableFloatReset
	{
		internal static void Clear(ref float? value)
		{
			value = null;
		}
	}
}
