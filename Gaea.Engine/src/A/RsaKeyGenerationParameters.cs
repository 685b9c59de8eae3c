/*
 * Adds a public exponent and a certainty value to the base key-generation settings. The random
 * generator and strength still go through the base constructor's checks, so a null generator or a
 * strength below 1 throws.
 */
using System.Security.Cryptography;

namespace A
{
	internal class RsaKeyGenerationParameters : KeyGenerationParameters
	{
		private readonly AFJ publicExponent;
		private readonly int certainty;

		internal RsaKeyGenerationParameters(AFJ publicExponent, RNGCryptoServiceProvider random, int strength, int certainty) : base(random, strength) { this.publicExponent = publicExponent; this.certainty = certainty; }

		internal AFJ PublicExponent
		{ get { return publicExponent; } }
		internal int Certainty
		{ get { return certainty; } }
	}
}
