/*
 * Holds the data for console commands. Command keeps a command's text, its description, whether it
 * needs arguments and whether it is private. CommandExecutionArgs pairs a command with the
 * arguments it was run with.
 */
using Gaea.Internals;
using Gaea.UI.Controls.Ookii;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;


namespace Gaea.UI.Controls.wpfConsole
{
    public class Command
    {
        public Command()
        {

        }

        private string _CommandString;
        public string CommandString
        {
            get { return _CommandString; }
            set { _CommandString = value; }
        }
        string _CommandDescription;
        public string CommandDescription
        {
            get { return _CommandDescription; }
            set { _CommandDescription = value; }
        }
        bool _ArgumentsRequired;
        public bool ArgumentsRequired
        {
            get { return _ArgumentsRequired; }
            set { _ArgumentsRequired = value; }
        }
        bool _IsPrivate;
        public bool IsPrivate
        {
            get { return _IsPrivate; }
            set { _IsPrivate = value; }
        }
    }
    public class CommandExecutionArgs
    {
        private readonly Command _command;
        private readonly string[] _args;


        /// <summary>
        /// Neither value is checked for null, and the array reference is kept rather than copied,
        /// so later changes the caller makes to it show through Arguments.
        /// </summary>
        public CommandExecutionArgs(Command command, string[] args)
        {
            _command = command;
            _args = args;
        }

        public string[] Arguments
        {
            get { return _args; }
        }

        public Command ExecutedCommand
        {
            get { return _command; }
        }
    }
}
