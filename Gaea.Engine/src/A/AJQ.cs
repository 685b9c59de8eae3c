/*
 * Declares the sealed internal class AJQ, whose only member is a static readonly AJQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AJQ
	{
		internal static readonly AJQ Instance;
	}
}
