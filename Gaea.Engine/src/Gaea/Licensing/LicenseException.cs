/*
 * Sealed internal exception that carries only a message.
 */
using System;

namespace Gaea.Licensing
{
    internal sealed class LicenseException : Exception
    {
        internal LicenseException(string message)
          : base(message)
        {
        }
    }
}
