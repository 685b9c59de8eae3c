/*
 * Holds a cryptographic random generator and a key strength for key generation. The constructor
 * throws on a null generator or a strength below 1, and nothing else sets the fields, so both
 * properties return checked values.
 */
using System;
using System.Security.Cryptography;

namespace A
{
	internal class KeyGenerationParameters
	{
		private RNGCryptoServiceProvider random;
		private int strength;

		internal KeyGenerationParameters(RNGCryptoServiceProvider random, int strength)
		{
			if (random == null)
			{
				throw new ArgumentNullException("random");
			}
			if (strength < 1)
			{
				throw new ArgumentException("strength must be a positive value", "strength");
			}
			this.random = random;
			this.strength = strength;
		}

		internal RNGCryptoServiceProvider Random
		{ get { return random; } }
		internal int Strength
		{ get { return strength; } }
	}
}
