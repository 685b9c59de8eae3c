/*
 * Lets derived operations raise progress and message events. Report sends a stage name with an
 * optional percent. Write tags each message as a command or a normal line before raising it.
 */
namespace Gaea.Diagnostics;

public sealed class OperationProgressEventArgs : EventArgs
{
    public OperationProgressEventArgs(string stage, double? percent = null)
    {
        Stage = stage;
        Percent = percent;
    }

    public string     Stage   { get; }
    public double?    Percent { get; }
}

public sealed class OperationMessageEventArgs : EventArgs
{
    public OperationMessageEventArgs(string message, MessageKind kind)
    {
        Message = message;
        Kind    = kind;
    }

    public string      Message { get; }
    public MessageKind Kind    { get; }
}

public abstract class OperationService
{
    public event EventHandler<OperationProgressEventArgs>? ProgressChanged;

    public event EventHandler<OperationMessageEventArgs>? MessageReceived;

    /// <summary>
    /// A null percent means the stage has no measurable progress. Handlers run synchronously on the
    /// caller's thread, and nothing happens when no handler is attached.
    /// </summary>
    protected void Report(string stage, double? percent = null)
    {
        ProgressChanged?.Invoke(this, new OperationProgressEventArgs(stage, percent));
    }

    protected void Write(string message)
    {
        // Only text starting with "### " (three hashes and a space) counts as a command, so "###
        // run" is Command and "##run" is Normal.
        MessageReceived?.Invoke(this,
            new OperationMessageEventArgs(message,
                message.StartsWith("### ") ? MessageKind.Command : MessageKind.Normal));
    }
}
