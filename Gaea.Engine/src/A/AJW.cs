/*
 * Declares the sealed internal class AJW, whose only member is a static readonly AJW field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AJW
	{
		internal static readonly AJW Instance;
	}
}
