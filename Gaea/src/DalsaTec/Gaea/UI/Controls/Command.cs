/*
 * Holds one command's text, its description and two flags as plain settable data, storing any
 * assigned value unchanged.
 */
namespace DalsaTec.Gaea.UI.Controls
{
    public class Command
    {
        private string commandString;
        private string commandDescription;
        private bool argumentsRequired;
        private bool isPrivate;

        /// <summary>
        /// CommandString and CommandDescription stay null until set, and both flags stay false,
        /// because no constructor assigns them.
        /// </summary>
        public string CommandString
        {
            get { return commandString; }
            set { commandString = value; }
        }

        public string CommandDescription
        {
            get { return commandDescription; }
            set { commandDescription = value; }
        }

        public bool ArgumentsRequired
        {
            get { return argumentsRequired; }
            set { argumentsRequired = value; }
        }

        public bool IsPrivate
        {
            get { return isPrivate; }
            set { isPrivate = value; }
        }
    }
}
