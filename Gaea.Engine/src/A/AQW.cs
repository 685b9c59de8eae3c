/*
 * Declares the sealed internal class AQW, whose only member is a static readonly AQW field.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class AQW
	{
		internal static readonly AQW Instance;
	}
}
