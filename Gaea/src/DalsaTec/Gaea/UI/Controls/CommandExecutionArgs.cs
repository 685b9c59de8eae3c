namespace DalsaTec.Gaea.UI.Controls
{
    /// <summary>
    /// Command Execution Argument object.
    /// </summary>
    public class CommandExecutionArgs
    {
        /// <summary>
        /// The array is held by reference, not copied, so later changes by the caller show through
        /// Arguments despite readonly.
        /// </summary>
        private readonly string[] arguments;
        private readonly Command executedCommand;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutionArgs" /> class.
        /// </summary>
        /// <param name="command">The executed command.</param>
        /// <param name="args">The command arguments.</param>
        public CommandExecutionArgs(Command command, string[] args)
        {
            // Neither value is checked, so a null command or null args array is stored as given
            // and returned unchanged.
            executedCommand = command;
            arguments = args;
        }

        /// <summary>
        /// Gets the command arguments.
        /// </summary>
        public string[] Arguments
        {
            get { return arguments; }
        }

        /// <summary>
        /// Gets the executed command.
        /// </summary>
        public Command ExecutedCommand
        {
            get { return executedCommand; }
        }
    }
}
