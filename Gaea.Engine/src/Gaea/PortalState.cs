/*
 * Portal state, with None at 0, Consuming at 1 and Publishing at 2.
 */
using System;

namespace Gaea
{
	[Serializable]
	public enum PortalState
	{
		None,
		Consuming,
		Publishing
	}
}
