/*
 * Declares the sealed internal class ACJ, whose only member is a static readonly ACJ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class ACJ
	{
		internal static readonly ACJ Instance;
	}
}
