/*
 * Defines three exception types that add nothing to Exception beyond their type, each with the
 * usual three constructors. Catch clauses can therefore tell a failed node validation, a failed
 * node operation and a heightmap size mismatch apart by type, and the cause of each can be kept as
 * an inner exception.
 */
using System;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Exception thrown when node validation fails
/// </summary>
public class NodeValidationException : Exception
{
	public NodeValidationException() { }
	public NodeValidationException(string message) : base(message) { }
	public NodeValidationException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Exception thrown when a node operation fails
/// </summary>
public class NodeFailedException : Exception
{
	public NodeFailedException() { }
	public NodeFailedException(string message) : base(message) { }
	public NodeFailedException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Exception thrown when heightmap size mismatches
/// </summary>
public class SizeMismatchedException : Exception
{
	public SizeMismatchedException() { }
	public SizeMismatchedException(string message) : base(message) { }
	public SizeMismatchedException(string message, Exception innerException) : base(message, innerException) { }
}
