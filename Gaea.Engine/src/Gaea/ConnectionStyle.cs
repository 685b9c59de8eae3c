/*
 * Four serializable connection styles, from Efficient at 0 to Circuit at 3.
 */
using System;
using System.Windows;

namespace Gaea
{
	[Serializable]
	public enum ConnectionStyle
	{
		Efficient,
		Straight,
		Bezier,
		Circuit,
	}
}
