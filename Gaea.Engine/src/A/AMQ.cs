/*
 * Declares the sealed internal class AMQ, whose only member is a static readonly AMQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AMQ
	{
		internal static readonly AMQ Instance;
	}
}
