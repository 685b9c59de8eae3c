using System;
using System.Numerics;
using System.Security.Cryptography;

namespace A
{
    internal class RsaKeyPairGenerator
    {
        private FBJ parameters;
        private static readonly AFJ DefaultPublicExponent = AFJ.MJ(65537L);

        internal void Init(TBJ keyGenerationParameters)
        {
            if (keyGenerationParameters is FBJ)
            {
                this.parameters = (FBJ)keyGenerationParameters;
                return;
            }
            this.parameters = new FBJ(RsaKeyPairGenerator.DefaultPublicExponent, keyGenerationParameters.S, keyGenerationParameters.I, 12);
        }

        internal KeyPair GenerateKeyPair()
        {
            AFJ p;
            AFJ q;
            AFJ n;
            AFJ d;
            AFJ e;
            AFJ pSub1;
            AFJ qSub1;
            AFJ phi;
            // The two lengths add up to parameters.I, and an odd total gives p the extra bit.
            // Example: 1025 gives 513 for p and 512 for q.
            int pBitLength = (this.parameters.I + 1) / 2;
            int qBitLength = this.parameters.I - pBitLength;
            e = this.parameters.U;
            do
            {
                p = new AFJ(pBitLength, 1, this.parameters.S);
            }
            while (p.BZ(e).Equals(AFJ.D) || !p.PZ(this.parameters.M) || !e.WZ(p.TJ(AFJ.D)).Equals(AFJ.D));
            // Repeats until a q passes every test and n has the required size. When only the size
            // check fails, p is replaced by p.FZ(q) and a new q is drawn.
            for (; ; )
            {
                q = new AFJ(qBitLength, 1, this.parameters.S);
                if (!q.Equals(p))
                {
                    if (!q.BZ(e).Equals(AFJ.D))
                    {
                        if (q.PZ(this.parameters.M))
                        {
                            if (e.WZ(q.TJ(AFJ.D)).Equals(AFJ.D))
                            {
                                n = p.DZ(q);
                                if (n.CY == this.parameters.I)
                                {
                                    break;
                                }
                                p = p.FZ(q);
                            }
                        }
                    }
                }
            }
            // When p.ZZ(q) is negative, the two are swapped before anything below is derived from
            // them, so dP, dQ and qInv all use the final order.
            if (p.ZZ(q) < 0)
            {
                AFJ temp = p;
                p = q;
                q = temp;
            }
            pSub1 = p.TJ(AFJ.D);
            qSub1 = q.TJ(AFJ.D);
            phi = pSub1.DZ(qSub1);
            d = e.SZ(phi);
            AFJ dP = d.RJ(pSub1);
            AFJ dQ = d.RJ(qSub1);
            AFJ qInv = q.SZ(p);
            return new KeyPair(new LBJ(false, n, e), new BBJ(n, e, d, p, q, dP, dQ, qInv));
        }
    }
}
