/*
 * An exception carrying only a message, and an attribute that discards its string argument.
 */
using System;

namespace A
{
	internal class InternalException : Exception
	{
		public InternalException(String msg) : base(msg)
		{
		}
	}

	internal class AssemblyInfoAttribute : Attribute
	{
		public AssemblyInfoAttribute(String str)
		{
		}
	}
}
