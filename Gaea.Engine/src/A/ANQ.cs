/*
 * Declares the sealed class ANQ with two static readonly self-typed fields: an internal Instance
 * and a protected internal Shared.
 */
using System.Diagnostics.CodeAnalysis;

namespace A
{
	internal sealed class ANQ
	{
		internal static readonly ANQ Instance;

		protected internal static readonly ANQ Shared;
	}
}
