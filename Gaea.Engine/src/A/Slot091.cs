/*
 * Sealed class with one static readonly field of its own type; nothing assigns it, so it reads
 * null.
 */
namespace A;


internal sealed class Slot091
{
	internal static readonly Slot091 Instance;
}
