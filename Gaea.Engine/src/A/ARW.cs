/*
 * Declares the sealed internal class ARW, whose only member is a static readonly ARW field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class ARW
	{
		internal static readonly ARW Instance;
	}
}
