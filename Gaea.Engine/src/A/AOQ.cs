/*
 * Declares the sealed internal class AOQ, whose only member is a static readonly AOQ field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AOQ
	{
		internal static readonly AOQ Instance;
	}
}
