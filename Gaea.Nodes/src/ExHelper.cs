/* The exceptions nodes throw when an input is missing, a build fails or is cancelled. */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes;

internal static class ExHelper
{
    internal static NodeFailedException NodeFailed(string message) => new(message);

    internal static NodeValidationException RequiredNotConnected(string port) => new($"Required input '{port}' is not connected.");

    internal static OperationCanceledException NodeCancelled(string message) => new(message);
}
