/*
 * Declares the sealed internal class ACQ, whose only member is a static readonly ACQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class ACQ
	{
		internal static readonly ACQ Instance;
	}
}
