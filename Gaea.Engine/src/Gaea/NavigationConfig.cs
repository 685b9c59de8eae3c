/*
 * Each Alt_ member is 3 above its plain pair, so MouseL 0 maps to Alt_MouseL 3.
 */
using System;

namespace Gaea
{
	[Serializable]
	public enum NavigationConfig
	{
		MouseL = 0,
		MouseR = 1,
		MouseM = 2,

		Alt_MouseL = 3,
		Alt_MouseR = 4,
		Alt_MouseM = 5
	}
}
