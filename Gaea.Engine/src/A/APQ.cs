/*
 * Declares the sealed internal class APQ, whose only member is a static readonly APQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class APQ
	{
		internal static readonly APQ Instance;
	}
}
