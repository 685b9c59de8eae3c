using DalsaTec.Gaea.Nodes;
using System;

namespace DalsaTec.Gaea.Controls
{
    /// <summary>
    /// A single command available in the Gaea in-app console.
    /// </summary>
    public sealed record ConsoleCommand(
        string Name,
        string Description,
        Func<string[], System.Threading.Tasks.Task<string>> Handler,
        bool IsAsync,
        bool IsHidden
    );

    /// <summary>
    /// Event args passed when a command is executed.
    /// </summary>
    public sealed class ConsoleCommandEventArgs : System.EventArgs
    {
        /// <summary>
        /// The command the console resolved for this execution.
        /// </summary>
        public ConsoleCommand Command { get; }
        /// <summary>
        /// The arguments that go with this execution of the command.
        /// </summary>
        public string[] Arguments { get; }

        /// <summary>
        /// Both values are stored exactly as passed in, with no null check.
        /// </summary>
        public ConsoleCommandEventArgs(ConsoleCommand command, string[] arguments)
        {
            Command = command;
            Arguments = arguments;
        }
    }
}
