using System;

namespace A
{
    /// <summary>
    /// Subclasses an exception to be able to tell the difference between a layer and others
    /// </summary>
    internal class SVA : Exception
    {
        /// <summary>
        /// Catching SVA lets callers tell these failures apart from other exceptions. The message
        /// goes to the Exception base.
        /// </summary>
        internal SVA(string message)
            : base(message)
        {}
    }
}
