/*
 * Defines the event payloads and a base class through which derived services raise progress and
 * message events. Subscribers attach to ProgressChanged and MessageReceived, and derived code
 * calls Report and Write to raise them.
 */
using System;

namespace Weltevel.Diagnostics;

/// Generic progress event payload.
public sealed class OperationProgressEventArgs : EventArgs
{
    public OperationProgressEventArgs(string stage, double? percent = null)
    {
        Stage = stage;
        Percent = percent;
    }

    public string Stage { get; }
    public double? Percent { get; }
}

/// Generic message event payload.
public sealed class OperationMessageEventArgs : EventArgs
{
    public OperationMessageEventArgs(string message, MessageKind kind)
    {
        Message = message;
        Kind = kind;
    }

    public string Message { get; }
    public MessageKind Kind { get; }
}

/// Shared service base exposing progress and message events.
public abstract class OperationService
{
    public event EventHandler<OperationProgressEventArgs>? ProgressChanged;
    public event EventHandler<OperationMessageEventArgs>? MessageReceived;

    /// <summary>
    /// Raises nothing when no handler is attached; a null percent means the stage carries no
    /// percentage.
    /// </summary>
    protected void Report(string stage, double? percent = null) => ProgressChanged?.Invoke(this, new OperationProgressEventArgs(stage, percent));
    /// <summary>
    /// Messages starting with "[G" are tagged Subheading, and all others are tagged Standard.
    /// </summary>
    protected void Write(string message) => MessageReceived?.Invoke(this, new OperationMessageEventArgs(message, message.StartsWith("[G") ? MessageKind.Subheading : MessageKind.Standard));
}
