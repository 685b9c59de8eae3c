/*
 * Runs one RSA block operation on AFJ values. Init stores the key, the direction and the modulus's
 * CY as bitSize, and every other method depends on that state, so Init must come first. Callers
 * turn bytes into an AFJ with ConvertInput, pass it through ProcessBlock, and turn the result back
 * into bytes with ConvertOutput, sizing buffers from the block-size methods.
 */
using System;
using System.Security.Cryptography;

namespace A
{
	internal class RsaCoreEngine
	{
		private RsaKeyParameters key;
		private bool forEncryption;
		private int bitSize;

		public RsaCoreEngine() { }

		internal void Init(bool forEncryption, VBJ parameters)
		{
			// The cast throws InvalidCastException if the parameters are not RsaKeyParameters.
			this.key = (RsaKeyParameters)parameters;
			this.forEncryption = forEncryption;
			this.bitSize = this.key.Modulus.CY;
		}

		/// <summary>
		/// With bitSize 2048, encryption takes 255 input bytes and emits 256; decryption reverses
		/// the two.
		/// </summary>
		internal int GetInputBlockSize()
		{
			if (forEncryption)
			{
				return (bitSize - 1) / 8;
			}
			else
			{
				return (bitSize + 7) / 8;
			}
		}

		internal int GetOutputBlockSize()
		{
			if (forEncryption)
			{
				return (bitSize + 7) / 8;
			}
			else
			{
				return (bitSize - 1) / 8;
			}
		}

		internal AFJ ConvertInput(byte[] input, int inOff, int inLen)
		{
			// The caller's array is used as is when the whole of it is requested; a sub-range is
			// copied out first.
			byte[] res = inOff != 0 || inLen != input.Length ? new byte[inLen] : input;
			if (inOff != 0 || inLen != input.Length)
			{
				Array.Copy(input, inOff, res, 0, inLen);
			}
			AFJ rs = new AFJ(1, res);
			return rs;
		}

		internal byte[] ConvertOutput(AFJ result)
		{
			byte[] output = result.BJ();

			if (forEncryption)
			{
				// Short encrypted output is left-padded with zeros to a full block, so a 250-byte
				// result becomes 256 bytes with 6 leading zeros.
				int outputSize = GetOutputBlockSize();
				if (output.Length < outputSize)
				{
					byte[] padded = new byte[outputSize];
					output.CopyTo(padded, padded.Length - output.Length);
					output = padded;
				}
			}

			return output;
		}

		internal AFJ ProcessBlock(AFJ input)
		{
			// A CRT private key takes the path built from P, Q, DP, DQ and QInv; any other key
			// makes one MZ call with Exponent and Modulus.
			if (this.key is RsaPrivateCrtKeyParameters)
			{
				RsaPrivateCrtKeyParameters crtKey = (RsaPrivateCrtKeyParameters)this.key;
				AFJ p = crtKey.P;
				AFJ q = crtKey.Q;
				AFJ dP = crtKey.DP;
				AFJ dQ = crtKey.DQ;
				AFJ qInv = crtKey.QInv;

				AFJ mP = input.RJ(p).MZ(dP, p);
				AFJ mQ = input.RJ(q).MZ(dQ, q);
				AFJ h = mP.TJ(mQ);
				h = h.DZ(qInv);
				h = h.BZ(p);
				AFJ m = h.DZ(q);
				m = m.IY(mQ);

				return m;
			}
			else
			{
				return input.MZ(this.key.Exponent, this.key.Modulus);
			}
		}
	}
}
