/*
 * Key object deriving from VBJ that adds only a flag saying whether the key is private; KeyPair
 * reads this flag to validate its two halves.
 */
using System.Numerics;

namespace A
{
    internal class KeyParameters : VBJ
    {

        private readonly bool isPrivate;

        internal KeyParameters(bool isPrivate)
        {
            this.isPrivate = isPrivate;
        }

        internal bool IsPrivate
        {
            get
            {
                return this.isPrivate;
            }
        }
    }
}
