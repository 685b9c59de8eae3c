using System;
using System.Security.Cryptography;

namespace A;
/// <summary>
/// Key generation parameters: a source of randomness and a strength
/// </summary>
internal class KVA
{
    private RNGCryptoServiceProvider random;
    private int strength;
    /// <summary>
    /// Construct a source of randomness.
    /// </summary>
    /// <param name="random">Random source.</param>
    /// <param name="strength">Strength (23, 64, 128 or other positive value (input dependent).</param>
    internal KVA(RNGCryptoServiceProvider C, int S)
    {
        // The random source is required, and strength must be at least 1.
        if (C == null)
        {
            throw new ArgumentNullException("random");
        }
        if (S < 1)
        {
            throw new ArgumentException("strength must be a positive value", "strength");
        }
        this.random = C;
        this.strength = S;
    }
    internal RNGCryptoServiceProvider I
    {
        get
        {
            return random;
        }
    }
    internal int D
    {
        get
        {
            return strength;
        }
    }
}
