/*
 * Holds a matched public and private KeyParameters. The constructor checks each argument's
 * IsPrivate flag against its role, so a swapped pair fails with ArgumentException before anything
 * is stored.
 */
using System;

namespace A
{
    internal class KeyPair
    {
        private readonly KeyParameters publicParameter;
        private readonly KeyParameters privateParameter;

        internal KeyPair(KeyParameters publicParameter, KeyParameters privateParameter)
        {
            // Both checks read IsPrivate, so a null argument throws NullReferenceException rather
            // than ArgumentException.
            if (publicParameter.IsPrivate)
            {
                throw new ArgumentException("Expected a public key", "publicParameter");
            }
            if (!privateParameter.IsPrivate)
            {
                throw new ArgumentException("Expected a private key", "privateParameter");
            }
            this.publicParameter = publicParameter;
            this.privateParameter = privateParameter;
        }

        internal KeyParameters Public
        {
            get
            {
                return this.publicParameter;
            }
        }

        internal KeyParameters Private
        {
            get
            {
                return this.privateParameter;
            }
        }
    }
}
