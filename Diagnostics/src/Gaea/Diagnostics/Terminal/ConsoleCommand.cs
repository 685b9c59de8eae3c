/*
 * Describes a terminal command as an immutable record holding its name, help text and a handler
 * that maps argument strings to an output string. It also defines event args that pair a command
 * with the arguments it was invoked with.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Gaea.Diagnostics.Terminal
{
    /// <summary>
    /// Record equality compares all five properties, so two commands with the same name but
    /// different handlers are unequal.
    /// </summary>
    public sealed record ConsoleCommand
    {
        public string Name { get; init; }
        public string Description { get; init; }
        /// <summary>
        /// The handler returns Task&lt;string&gt; even when IsAsync is false.
        /// </summary>
        public Func<string[], Task<string>> Handler { get; init; }
        public bool IsAsync { get; init; }
        public bool IsHidden { get; init; }
        
        public ConsoleCommand(string Name, string Description, Func<string[], Task<string>> Handler, bool IsAsync, bool IsHidden)
        {
            this.Name = Name;
            this.Description = Description;
            this.Handler = Handler;
            this.IsAsync = IsAsync;
            this.IsHidden = IsHidden;
        }
    }
    public sealed class ConsoleCommandEventArgs : EventArgs
    {
        public ConsoleCommand Command { get; }
        public string[] Arguments { get; }

        public ConsoleCommandEventArgs(ConsoleCommand command, string[] arguments)
        {
            Command = command;
            Arguments = arguments;
        }
    }
}
