/*
 * Viewport configuration, with Embedded at 0, Floating at 1 and FoatingTopMost at 2.
 */
using System;

namespace Gaea
{
	[Serializable]
	public enum ViewportConfig
	{
		Embedded,
		Floating,
		FoatingTopMost
	}
}
