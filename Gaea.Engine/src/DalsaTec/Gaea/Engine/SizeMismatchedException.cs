/*
 * Exception type with no members of its own; each of its three standard constructors forwards
 * directly to Exception.
 */
using System;

namespace DalsaTec.Gaea.Engine;

public class SizeMismatchedException : Exception
{
    public SizeMismatchedException()
    {
    }

    public SizeMismatchedException(string message)
    : base(message)
    {
    }

    public SizeMismatchedException(string message, Exception innerException)
    : base(message, innerException)
    {
    }
}
