// The states and kinds the window, the services and the comment validator name.
namespace Gaea.Diagnostics;

/// <summary>Shown as the status text when an operation starts.</summary>
public enum OperationState { Idle, Collecting, Uploading, Benchmarking, Ready, Submitted, Cancelled, Failed }

/// <summary>Command marks a "### " line; every other line is Normal.</summary>
public enum MessageKind { Normal, Command }

public enum CommentVerdict { Accept, Warn, Reject }
