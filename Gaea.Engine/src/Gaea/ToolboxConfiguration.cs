/*
 * Toolbox configuration, with On at 0, OnWithLabels at 1 and Expert at 2.
 */
using System;

namespace Gaea
{
	[Serializable]
	public enum ToolboxConfiguration
	{
		On,
		OnWithLabels,
		Expert
	}
}
