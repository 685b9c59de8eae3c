/*
 * Exception type with only the three standard constructors, each passing its message and inner
 * exception straight to Exception.
 */
using System;

namespace DalsaTec.Gaea.Engine;

public class NodeValidationException : Exception
{
    public NodeValidationException()
    {
    }

    public NodeValidationException(string message)
    : base(message)
    {
    }

    public NodeValidationException(string message, Exception innerException)
    : base(message, innerException)
    {
    }
}
