/*
 * Holds a pair of XVA keys, one public and one private, checked by the IsPrivate flag. The
 * constructor throws ArgumentException if the first key is private or the second is not. Because
 * the fields are readonly and set only there, Public and Private return keys with the expected
 * flags.
 */
namespace A
{
    internal class GVA
    {
        private readonly XVA publicKey;
        private readonly XVA privateKey;

        internal GVA(
            XVA publicParameter,
            XVA privateParameter)
        {
            if (publicParameter.IsPrivate)
            {
                throw new System.ArgumentException("Expected a public key", nameof(publicParameter));
            }

            if (!privateParameter.IsPrivate)
            {
                throw new System.ArgumentException("Expected a private key", nameof(privateParameter));
            }

            this.publicKey = publicParameter;
            this.privateKey = privateParameter;
        }

        internal XVA Public => publicKey;

        internal XVA Private => privateKey;
    }
}
