/*
 * Holds a static array of Type objects shared program-wide, null until some code assigns it.
 */
using System;

namespace A;

internal sealed class TypeCache
{
	internal static Type[] Types;
}
