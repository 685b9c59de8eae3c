/*
 * An immutable value that pairs a status with a display message and a numeric type. All three are
 * fixed by the constructor; a default instance holds a null message and type 0.
 */
namespace Gaea.Script
{
    internal struct HttpAddress
    {
        private readonly ELF status;

        private readonly string displayMessage;

        private readonly int type;

        /// <summary>
        /// Callers that omit type get 0.
        /// </summary>
        internal HttpAddress(ELF status, string displayMessage, int type=0)
        {
            this.status = status;
            this.displayMessage = displayMessage;
            this.type = type;
        }

        public ELF Status => this.status;

        public string DisplayMessage => this.displayMessage;

        public int Type => this.type;
    }
}
