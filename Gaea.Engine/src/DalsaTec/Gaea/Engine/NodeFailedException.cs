/*
 * Exception type that adds no members; its three standard constructors forward the message and
 * inner exception unchanged to Exception.
 */
using System;

namespace DalsaTec.Gaea.Engine;

public class NodeFailedException : Exception
{
    public NodeFailedException()
    {
    }

    public NodeFailedException(string message)
    : base(message)
    {
    }

    public NodeFailedException(string message, Exception innerException)
    : base(message, innerException)
    {
    }
}
