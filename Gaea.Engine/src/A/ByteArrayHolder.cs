/*
 * Holds a reference to the byte array passed in, not a copy, in a field that can be read or
 * replaced.
 */
namespace A;

internal sealed class ByteArrayHolder
{
    internal byte[] Data;

    internal ByteArrayHolder(byte[] e)
	{
		Data = e;
	}
}
