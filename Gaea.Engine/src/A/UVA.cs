/*
 * Adds a public exponent and a certainty value to the random source and strength kept by KVA; both
 * are set once and read back through U and O.
 */
using System.Security.Cryptography;

namespace A
{
	internal class UVA : KVA
	{
		private readonly KMA publicExponent;

		private readonly int certainty;

		internal UVA(KMA publicExponent, RNGCryptoServiceProvider random, int strength, int certainty) : base(random, strength)
		{
			this.publicExponent = publicExponent;
			this.certainty = certainty;
		}

		internal KMA U
		{
			get
			{
				return publicExponent;
			}
		}

		internal int O
		{
			get
			{
				return certainty;
			}
		}
	}
}
