/*
 * Holds a static byte array shared program-wide; it is null until some code assigns it.
 */
namespace A;

internal sealed class DataHolder
{
	internal static byte[] Data;
}
