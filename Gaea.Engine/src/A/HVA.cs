namespace A;

internal class HVA
{
    #region Fields/Properties
    private static int counter;
    private UVA parameters;
    private static readonly KMA DefaultPublicExponent = KMA.NE(65537L);
    #endregion

    public HVA()
    {

    }

    #region Initialization
    internal void M(KVA C)
    {
        if (C is UVA)
        {
            parameters = (UVA)C;
        }
        else
        {
            parameters = new UVA(DefaultPublicExponent, C.I, C.D, 12);
        }
    }
    #endregion

    #region Rendering/Calculating

    /// <summary>Generate an RSA key pair from the current parameters.</summary>
    internal GVA I()
    {
        // The two sizes differ by at most one, the larger first: D = 2048 gives 1024 and 1024,
        // while D = 2047 gives 1024 and 1023.
        int bitLength = (parameters.D + 1) / 2;
        int bitLength2 = parameters.D - bitLength;
        KMA exponent = parameters.U;
        KMA p;
        do
        {
            p = new KMA(bitLength, 1, parameters.I);
        }
        while (p.HS(exponent).Equals(KMA.N) || (!p.PS(parameters.O) || !exponent.AS(p.YE(KMA.N)).Equals(KMA.N)));

        KMA q;
        KMA modulus;
        while (true)
        {
            q = new KMA(bitLength2, 1, parameters.I);
            if (q.Equals(p) || q.HS(exponent).Equals(KMA.N)
                            || !q.PS(parameters.O)
                            || !exponent.AS(q.YE(KMA.N)).Equals(KMA.N))
            {
                continue;
            }
            modulus = p.WS(q);
            // Only an LC equal to D ends the loop; otherwise p becomes p.YS(q) and a new q is
            // drawn, so p is never redrawn from scratch here.
            if (modulus.LC == parameters.D)
            {
                break;
            }
            p = p.YS(q);
        }
        if (p.RS(q) < 0)
        {
            KMA swap = p;
            p = q;
            q = swap;
        }
        KMA pSub1 = p.YE(KMA.N);
        KMA qSub1 = q.YE(KMA.N);
        KMA phi = pSub1.WS(qSub1);
        KMA d = exponent.KS(phi);
        KMA dP = d.PE(pSub1);
        KMA dQ = d.PE(qSub1);
        KMA qInv = q.KS(p);
        return new GVA(
            new OVA(false, modulus, exponent),
            new FVA(modulus, exponent, d, p, q, dP, dQ, qInv));
    }
    #endregion
}
