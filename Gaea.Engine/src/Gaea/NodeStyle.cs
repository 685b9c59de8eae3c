/*
 * Four node styles, with Compact at 0 and Filament at 3.
 */
using System;

namespace Gaea
{
	[Serializable]
	public enum NodeStyle
	{
		Compact,
		Expanded,
		Extended,
		Filament
	}
}
